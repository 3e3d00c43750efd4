namespace DentalNesting
{
    /// <summary>
    /// None is value 0, so unset fields hold None.
    /// </summary>
    public enum ForbiddenStrategyType
    {
        None,
        IgnoreThisStrategy,
        ForbidToContinueIfThisStrategyMatchesWithAnyPriority,
        ForbidToContinueIfThisStrategyMatchesWithHighestPriority,

        /// <summary>
        /// Not set yet: another name of None.
        /// </summary>
        Unknown = None
    }
}
