/*
 * Event signature for a height change of one reconstruction, null meaning all.
 */
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate void OnNestingReconstructionHeightMayHaveChangedEventHandler(Nesting nesting, Reconstruction reconstructionOrNullForAll);
}
