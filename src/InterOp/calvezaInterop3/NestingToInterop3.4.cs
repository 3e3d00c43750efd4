/*
 * Declares the callback signatures NestingToInterop3 uses to report progress and text lines. It
 * also gives the nested SupportWriteSameParameterInfo value-style equality, so instances with the
 * same trim flag, disconnect percentage, diameter and points match and hash alike in hash-based
 * collections.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;
using DentalNesting.InterOp.calvezaInterop3;
using PresentationModel;
using System;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DentalNesting.InterOp.calvezaInterop3
{
    public partial class NestingToInterop3 : IDisposable
    {
        public delegate void OnProgressEventHandler(NestingToInterop3 NestingToexocamInterop3, int NumberOfMainStepsToDo, int NumberOfMainStepsDone, string MainStepMessage, int CurrentPercentage, string progressMessage);
        public delegate void OnTextMessageEventHandler(NestingToInterop3 NestingToexocamInterop3, string line);


        public partial class SupportWriteSameParameterInfo
        {
            public override int GetHashCode()
            {

                // The hash is the sum of the member hashes, so equal field values always yield
                // equal hashes.
                int retVal = trimToSurface.GetHashCode();
                retVal += DisconectAfterMillingPercentage.GetHashCode();
                retVal += DiameterMicrons.GetHashCode();
                // A null point adds nothing, so an instance with both points null hashes from the
                // three scalar fields alone.
                if (StartPoint != null)
                    retVal += StartPoint.GetHashCode();
                if (EndPoint != null)
                    retVal += EndPoint.GetHashCode();
                return retVal;
            }

            public override bool Equals(object obj)
            {
                // The as cast yields null for a null argument or any other type, so both return
                // false.
                SupportWriteSameParameterInfo other = obj as SupportWriteSameParameterInfo;
                if (other == null)
                    return false;
                if (other.trimToSurface == this.trimToSurface && other.DisconectAfterMillingPercentage == this.DisconectAfterMillingPercentage
                        && other.DiameterMicrons == this.DiameterMicrons)
                {

                    // Points are compared with their type's == operator.
                    if (other.StartPoint == this.StartPoint && other.EndPoint == this.EndPoint)
                        return true;
                }
                return false;
            }
        }
    }
}
