/*
 * Signature passing a replaced queue entry and its successor, null meaning deletion.
 */
namespace DentalNesting
{
    public delegate void NestingQueueFileSystemWatcherReplacedEntryEventHandler(NestingQueueEntry eOld, NestingQueueEntry eNewOrNullForDelete);
}
