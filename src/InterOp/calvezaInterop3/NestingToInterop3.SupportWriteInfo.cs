/*
 * Declares the progress and text-message callback signatures for NestingToInterop3, plus a nested
 * key type with value equality, so support-write parameter sets with matching trim flag,
 * disconnect percentage, micron diameter and end points compare equal and hash alike.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using ExoNetBinarySerialization;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using System;


namespace DentalNesting.InterOp.calvezaInterop3
{
    public partial class NestingToInterop3 : IDisposable
    {
        public delegate void OnProgressEventHandler(NestingToInterop3 NestingToexocamInterop3, int NumberOfMainStepsToDo, int NumberOfMainStepsDone, string MainStepMessage, int CurrentPercentage, string progressMessage);
        public delegate void OnTextMessageEventHandler(NestingToInterop3 NestingToexocamInterop3, string line);

        /// <summary>
        /// Diameter is left out of both Equals and GetHashCode, so only DiameterMicrons decides
        /// whether two diameters match.
        /// </summary>
        public class SupportWriteSameParameterInfo
        {
            public bool trimToSurface;
            public int DisconectAfterMillingPercentage;
            public int DiameterMicrons;
            public double Diameter;

            public Vec3? StartPoint;
            public Vec3? EndPoint;
            public override int GetHashCode()
            {
                
                // Hashes are summed: trimToSurface true, 50 percent and 200 microns give 1 + 50 +
                // 200 = 251 before any points; an unset point adds nothing.
                int RC = trimToSurface.GetHashCode() + DisconectAfterMillingPercentage.GetHashCode() + DiameterMicrons.GetHashCode();
                if (StartPoint != null) RC += StartPoint.GetHashCode();
                if (EndPoint != null) RC += EndPoint.GetHashCode();
                return RC;
            }
            public override bool Equals(object obj)
            {
                SupportWriteSameParameterInfo? isObj = obj as SupportWriteSameParameterInfo;
                if (isObj == null) return false;
                if (isObj.trimToSurface != trimToSurface) return false;
                if (isObj.DisconectAfterMillingPercentage != DisconectAfterMillingPercentage) return false;
                if (isObj.DiameterMicrons != DiameterMicrons) return false;
                // A null point matches only another null point.
                if (isObj.StartPoint != StartPoint) return false;
                if (isObj.EndPoint != EndPoint) return false;
                return true;
            }

        }
    }
}
