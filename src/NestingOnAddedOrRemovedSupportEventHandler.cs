using DentalBaseDotNet;

namespace DentalNesting
{
    /// <summary>
    /// One event for both directions: added is true for an addition and false for a removal.
    /// </summary>
    public delegate void NestingOnAddedOrRemovedSupportEvent(Nesting sender, Support s, bool added);
}
