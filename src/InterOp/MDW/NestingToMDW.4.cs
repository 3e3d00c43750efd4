/*
 * Declares the progress and text-message callback signatures for NestingToMDW, plus a nested
 * settings class whose instances compare equal by value.
 */
using System;
using DentalData;
using System.Xml.Serialization;
using System.Xml.Schema;
using DentalNesting.InterOp.MDW;
using DentalConfig.ApplicationCfg;
using System.Windows.Forms;

namespace DentalNesting.InterOp.MDW {
    public partial class NestingToMDW : IDisposable {

        #region events
        /// <summary>
        /// Reports overall progress as counts of main steps to do and done, alongside a percentage
        /// and message for the current step.
        /// </summary>
        public delegate void OnProgressEventHandler(NestingToMDW NestingToMDW, int NumberOfMainStepsToDo, int NumberOfMainStepsDone, string MainStepMessage, int CurrentPercentage , string progressMessage);

        public delegate void OnTextMessageEventHandler(NestingToMDW NestingToMDW, string line);

        #endregion events

        public class SupportWriteSameParameterInfo {

            public bool trimToSurface;
            public int DisconectAfterMillingPercentage;
            public int DiameterMicrons;

            public override bool Equals(object obj) {
                // The `as` cast yields null both for a null argument and for any other type, so
                // both return false.
                var o = obj as SupportWriteSameParameterInfo;
                if (o == null) {
                    return false;
                }

                // Equal only when all three fields match exactly.
                return (o.trimToSurface == trimToSurface &&
                        o.DisconectAfterMillingPercentage == DisconectAfterMillingPercentage &&
                        o.DiameterMicrons == DiameterMicrons);
            }
        }
    }
}
