/*
 * Signature that reports a queue entry's status paired with an extra object.
 */
using System.Collections.Generic;

namespace DentalNesting
{
    public delegate KeyValuePair<NestingQueueEntryStatus , object> NestingQueueEntryStatusQueryHandler(NestingQueueEntry e);
}
