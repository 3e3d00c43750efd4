namespace DentalNesting
{
    /// <summary>
    /// None is value 0 and therefore the default mode.
    /// </summary>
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
        DefineHolderClampOpenAreaDefinitionOnReconstructions
    }
}
