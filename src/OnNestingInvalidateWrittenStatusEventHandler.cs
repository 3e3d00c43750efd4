/*
 * Event signature for a nesting whose written status becomes invalid.
 */
namespace DentalNesting
{
    public delegate void OnNestingInvalidateWrittenStatusEventHandler(Nesting nesting);
}
