/*
 * Signature notifying that a single queue entry should be refreshed.
 */
namespace DentalNesting
{
    public delegate void NestingQueueRefreshEntryEventHandler(NestingQueueEntry e);
}
