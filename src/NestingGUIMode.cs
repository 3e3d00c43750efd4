/*
 * Interaction modes of the nesting GUI, from arranging objects and editing supports to showing CNC
 * output; None is value zero, so an unset field holds it.
 */
namespace DentalNesting
{
    public enum NestingGUIMode
    {
        None,
        ArrangeObjects,
        CreateSupports,
        ModifySupports,
        DeleteSupports,
        ToggleDisconnectSupportsFlag,
        CreateModifyDeleteSupports,
        CreateSupportToTopOrBottom,
        DefineHolderClampOpenAreaDefinitionOnReconstructions,
        Edit,
        ModifyFileObjects,
        ShowCNC,

        /// <summary>
        /// Another name of None.
        /// </summary>
        Default = None
    }
}
