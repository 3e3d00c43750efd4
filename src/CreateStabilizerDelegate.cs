/*
 * Factory signature building a Stabilizer for a reconstruction in a nesting from a side toggle and
 * direction and centre vectors.
 */
using DentalBaseDotNet;

namespace DentalNesting
{
    public delegate Stabilizer CreateStabilizerDelegate(Reconstruction recForStabilizer, Nesting Nesting, bool toggleBuccalSide, Vec3 StabilizerNextDirectionIfKnown, Vec3 StabilizerPedestalDirIfKnown, Vec3 StabilizerPedestalCenterIfKnown);
}
