/*
 * Event signature after an unrevertable removal, with the prior written state.
 */
namespace DentalNesting
{
    public delegate void OnRemoveReconstructionFromBlockUnrevertableDoneEventHandler(Nesting Nesting, bool NestingWasWrittenStateBefore);
}
