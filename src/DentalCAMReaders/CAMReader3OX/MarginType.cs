namespace DentalNesting.DentalCAMReaders.CAMReader3OX
{
    /// <summary>
    /// The tag in the name of a .pts margin file of a 3OX order, e.g. "Order1_AbutmentBase_11".
    /// A file without a tag holds the plain margin (Default); Undefined is a tag that names none
    /// of these.
    /// </summary>
    public enum MarginType
    {
        Undefined = -1,
        Default = 0,
        Outer,
        ContactAreas,
        AbutmentBase,
        BottomScrewHole,
        TopScrewHole
    }
}
