using System;
using DentalBaseDotNet;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        /// <summary>
        /// Adds the reconstruction where it is, its axes not clamped.
        /// </summary>
        public void AddReconstruction(Reconstruction rec)
        {
            AddReconstruction(rec, false);
        }

        /// <summary>
        /// Adds the reconstruction without clamping its axes; reposition moves it into the blank.
        /// </summary>
        public void AddReconstruction(Reconstruction rec, bool reposition)
        {
            AddReconstruction(rec, reposition, ClampMachineAxisLimits.None);
        }

        /// <summary>
        /// Applies the half-space rule of XYOnly, YMinusZPlus and YMinusZOrYPlus in the frame
        /// where MachineAxisZ is +Z: a forbidden component is set to 0. Other types, and invalid
        /// axes, come back unchanged. The result is normalised; it is the zero vector when nothing
        /// of the axis is left.
        /// </summary>
        internal Vec3 RestrictAxisToHalfSpaces(Vec3 axis, ClampMachineAxisLimits clampType)
        {
            if (axis.isNaN_Or_Infinity || axis.isZeroVector)
                return axis;
            if (clampType != ClampMachineAxisLimits.XYOnly && clampType != ClampMachineAxisLimits.YMinusZPlus && clampType != ClampMachineAxisLimits.YMinusZOrYPlus)
                return axis;

            bool rotated = !MachineAxisZ.Equals(Vec3.AxisZ);
            Matrix4 toMachineFrame = rotated ? Matrix4.Rotation(MachineAxisZ, Vec3.AxisZ) : Matrix4.Identity;
            Vec3 v = toMachineFrame.MultDirMatrix(axis).GetNormalized();

            switch (clampType)
            {
                case ClampMachineAxisLimits.XYOnly:
                    v.z = Math.Max(v.z, 0);
                    break;
                case ClampMachineAxisLimits.YMinusZPlus:
                    v.y = Math.Min(v.y, 0);
                    v.z = Math.Max(v.z, 0);
                    break;
                case ClampMachineAxisLimits.YMinusZOrYPlus:
                    if (v.y < 0 && v.z < 0)
                        v.z = 0;
                    break;
            }
            if (v.isZeroVector)
                return v;
            v = v.GetNormalized();
            return rotated ? toMachineFrame.Inverse().MultDirMatrix(v).GetNormalized() : v;
        }
    }
}
