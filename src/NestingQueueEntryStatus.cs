/*
 * States of a queue entry, from not nested through produced or removed.
 */
using System;

namespace DentalNesting
{
    [Serializable]
    public enum NestingQueueEntryStatus
    {
        Unknown,
        NotNested,
        Nested,
        InCNCFile,
        Produced,
        RemovedFromQueue
    }
}
