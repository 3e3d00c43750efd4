namespace DentalNesting
{
    /// <summary>
    /// Marks the nesting for the host; the host reaches it through the class itself, so the
    /// interface declares no members.
    /// </summary>
    public interface INesting
    {
    }
}
