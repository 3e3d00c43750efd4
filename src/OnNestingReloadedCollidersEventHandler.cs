/*
 * Event signature raised with a nesting after its colliders reload.
 */
namespace DentalNesting
{
    public delegate void OnNestingReloadedCollidersEvent(Nesting nesting);
}
