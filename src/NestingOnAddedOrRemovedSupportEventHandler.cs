using DentalBaseDotNet;

namespace DentalNesting
{
    /// <summary>
    /// One event for both directions: wasRemoved is false for an addition and true for a removal.
    /// </summary>
    public delegate void NestingOnAddedOrRemovedSupportEvent(Nesting sender, Support s, bool wasRemoved);
}
