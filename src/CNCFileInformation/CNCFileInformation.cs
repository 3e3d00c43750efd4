/*
 * Holds the data classes that describe a CNC job for XML serialization: parts, constructions,
 * reported problems and a file stamp. The read-only bool properties ending in "Specified" follow
 * the XmlSerializer convention, where a false value leaves the matching element out of the XML.
 * Those properties carry [XmlIgnore] so they are not written themselves. Construction is filled
 * through SetByConstruction. The overload that takes a Reconstruction first runs the simpler
 * overload and then overwrites several of its values with data from the reconstruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;

namespace DentalNesting.CNCFileInformation {
    [System.Serializable]
    public class Part {
        public int MaterialLibraryBlockFile_NID = 0;
        public string NestingConstructionGUID = null;
        [XmlElement("customer")]
        public string PracticeName = null;
        public string PracticeId = null;
        [XmlElement("patient")]
        public string Patient = null;
        public string PatientId = null;
        public string PatientName = null;
        public string PatientNameFirst = null;
        public string Technician = null;
        public string TechnicianId = null;
        public string TechnicianName = null;
        public string TechnicianNameFirst = null;
        [XmlElement("indication")]
        public string Indication = null;
        public string ToothColor = null;
        public string ToothColorSelection = null;
        [XmlArray("ToothNumbers")]
        [XmlArrayItem("ToothNumber")]
        public List<int> ToothNumbers = null;
        public int? RecoIDInCalculation = null;
        public int? PreformBlankNumber = null;

        /// <summary>
        /// Writes the ToothNumbers element only when the list exists and has at least one entry, so
        /// both null and empty lists are omitted.
        /// </summary>
        [XmlIgnore]
        public bool ToothNumbersSpecified {
            get {
                return this.ToothNumbers != null && this.ToothNumbers.Count > 0;
            }
        }
        [XmlIgnore]
        public bool RecoIDInCalculationSpecified {
            get {
                return this.RecoIDInCalculation.HasValue;
            }
        }
        /// <summary>
        /// Negative blank numbers are treated as unset: -1 is omitted, while 0 is written.
        /// </summary>
        [XmlIgnore]
        public bool PreformBlankNumberSpecified {
            get {
                return this.PreformBlankNumber.HasValue && this.PreformBlankNumber.Value >= 0;
            }
        }

        #region Fields not Data Listener Related
        /// <summary>
        /// These fields default to empty strings rather than null and carry no Specified property,
        /// so they are always serialized.
        /// </summary>
        public string filename = "";
        public string filefolder = "";
        public string filenameTimeStamp = "";
        public string name = "";
        public string elementtype = "";
        public string constructiontype = "";
        public string reconstructiontype = "";
        #endregion
    }

    [System.Serializable]
    public class Construction {
        public string NestingMergePartsEngineBuild;
        public int? NestingMergePartsEngineBuildAsInteger;

        public int MaterialLibraryBlockFile_NID = 0;
        public string NestingConstructionGUID = null;
        public int CalculationID = default;// Zero by default
        [XmlArray("ToothNumbers")]
        [XmlArrayItem("ToothNumber")]
        public List<int> ToothNumbers = null;
        public int? RecoIDInCalculation = null;
        public List<DentalBaseDotNet.Vec3> CalculatedContainmentCurve;

        [XmlIgnore]
        public bool NestingMergePartsEngineBuildSpecified {
            get {
                return !string.IsNullOrWhiteSpace(this.NestingMergePartsEngineBuild);
            }
        }
        /// <summary>
        /// Null, zero and negative values all count as unset through GetValueOrDefault: null gives
        /// 0, which fails the &gt; 0 test and leaves the element out.
        /// </summary>
        [XmlIgnore]
        public bool NestingMergePartsEngineBuildAsIntegerSpecified
        {
            get
            {
                return this.NestingMergePartsEngineBuildAsInteger.GetValueOrDefault()>0;
            }
        }
        [XmlIgnore]
        public bool ToothNumbersSpecified {
            get {
                return this.ToothNumbers != null && this.ToothNumbers.Count > 0;
            }
        }
        [XmlIgnore]
        public bool RecoIDInCalculationSpecified {
            get {
                return this.RecoIDInCalculation.HasValue;
            }
        }

        #region Fields not Data Listener Related
        public string NestingQueueFileName = "";
        public string StrategyName = "";
        [XmlArrayItem("Parameter")]
        public List<StrategyParameterSelected> StrategyParameters = new List<StrategyParameterSelected>();
        /// <summary>
        /// Zero and NaN are the initial values until SetByConstruction copies real values from a
        /// non-null RunCNCConstruction or Reconstruction.
        /// </summary>
        public DentalBaseDotNet.Matrix4 NestingMatrix = DentalBaseDotNet.Matrix4.Zero;
        public double MaterialStampOutDistance = double.NaN;

        public List<ImplantInfo> ImplantInfos = new List<ImplantInfo>();
       
#endregion

        /// <summary>
        /// Takes the strategy name and chosen parameters from the construction's selected CAM
        /// strategy, or uses defaultStrategyName when there is none. Parameters are added to
        /// whatever the list already holds; the list is not cleared first. RecoIDInCalculation is
        /// set from CalculationID.
        /// </summary>
        public void SetByConstruction(RunCNCConstruction RunCNCConstruction, MachineDescriptor CurrentMachineDescriptor, string defaultStrategyName, int CalculationID) {
            if (RunCNCConstruction != null && RunCNCConstruction.CNCStrategyDescriptorCurrentlySelectedForCAM != null) {
                this.StrategyName = RunCNCConstruction.CNCStrategyDescriptorCurrentlySelectedForCAM.StrategyName;
                foreach (var pars in RunCNCConstruction.CNCStrategyDescriptorCurrentlySelectedForCAM.StrategyParameterSelections) {
                    // Drops a parameter whose selected collet type does not fit the machine. When
                    // no machine descriptor is given, no parameter is filtered here.
                    if (CurrentMachineDescriptor != null && !pars.IsCNCStrategyParameterColletTypeValidForMachine(CurrentMachineDescriptor, pars.LastSelection))
                        continue;

                    // Parameters with no selection are skipped, so only chosen values become
                    // StrategyParameterSelected entries.
                    if (pars.LastSelection != null) {
                        this.StrategyParameters.Add(new StrategyParameterSelected(pars.Name, pars.LastSelection.Name));
                    }
                }
                this.MaterialLibraryBlockFile_NID = RunCNCConstruction._NID;
            }
            else {
                // In this branch MaterialLibraryBlockFile_NID keeps its previous value.
                this.StrategyName = defaultStrategyName;
            }

            if (RunCNCConstruction != null) {
                this.MaterialStampOutDistance = RunCNCConstruction.MaterialStampOutDistance;
                this.NestingConstructionGUID = RunCNCConstruction.NestingConstructionGUID;

                this.NestingMatrix = RunCNCConstruction.NestingMatrix;
                // This assigns the list reference, so this object and RunCNCConstruction share one
                // tooth-number list.
                this.ToothNumbers = RunCNCConstruction.ToothNumbers;
            }

            // Cleared here; the Reconstruction overload sets it to a real file name afterwards.
            this.NestingQueueFileName = null;
            this.CalculationID = CalculationID;

            // Derived as one more than the calculation ID, so ID 0 gives 1. Because it is always
            // given a value here, RecoIDInCalculationSpecified is true after this call.
            this.RecoIDInCalculation = CalculationID + 1;
        }

        public void SetByConstruction(Reconstruction rec, RunCNCConstruction RunCNCConstruction, MachineDescriptor currentMachine, string defaultStrategyName, int NID, int CalculationID) {

            // Runs first so the assignments below take precedence for the nesting matrix, GUID and
            // NID.
            this.SetByConstruction(RunCNCConstruction, currentMachine, defaultStrategyName, CalculationID);

            // Define NestingQueueFileName:
            string newFileName = rec.FileName;
            // The first part with a non-empty queue file name wins. If no part has one, the
            // reconstruction's own FileName is used.
            foreach (var p in rec.PartsInGlobalCS) {
                if (p.NestingQueueFileName != null && p.NestingQueueFileName != "") {
                    newFileName = p.NestingQueueFileName;
                    break;
                }
            }

            this.NestingMatrix = rec.NestingMatrix;
            this.NestingQueueFileName = newFileName;
            this.NestingConstructionGUID = rec.NestingConstructionGUID;
            this.MaterialLibraryBlockFile_NID = NID;
            this.NestingMergePartsEngineBuild = rec.MergePartsEngineBuild;
            this.NestingMergePartsEngineBuildAsInteger = rec.MergePartsEngineBuildAsInteger;

            // Reconstruction tooth numbers are used only as a fallback when none came from
            // RunCNCConstruction. ToList makes a separate list, so later edits to rec.ToothNumbers
            // do not change this one.
            if ((this.ToothNumbers == null || this.ToothNumbers.Count == 0) && rec.ToothNumbers != null) {
                this.ToothNumbers = rec.ToothNumbers.ToList();
            }
        }

    }

    [System.Serializable]
    public class Problem {
        public ProblemType Type;

        /// <summary>
        /// The calculation ID. Can be used to match this problem to a specific construction.
        /// </summary>
        public int CalculationID = default;

        public int MaterialLibraryBlockFile_NID = 0;
        public string NestingConstructionGUID = null;

        public double X = Double.NaN;
        public double Y = Double.NaN;
        public double Z = Double.NaN;

        public double Zmin = double.NaN;
        public double Zmax = double.NaN;

        /// <summary>
        /// A missing Z is replaced by 0, so a 2D position stays usable: X=1, Y=2, Z=NaN gives (1,
        /// 2, 0). A NaN or infinite X or Y, or an infinite Z, gives Vec3.NaN instead.
        /// </summary>
        public DentalBaseDotNet.Vec3 CollisionPoint {
            get {
                var pos = new DentalBaseDotNet.Vec3(this.X, this.Y, double.IsNaN(this.Z) ? 0 : this.Z);
                if (pos.isNaN_Or_Infinity) {
                    return DentalBaseDotNet.Vec3.NaN;
                }
                return pos;
            }
        }

        public string TypeTranslated {
            get {
                // The lookup key combines a fixed prefix with the enum member name, so each
                // ProblemType needs a matching "CNCProblem.<Name>" entry in the translation table.
                return DentalConfig.ConfigBase.Translation["CNCProblem." + this.Type.ToString()];
            }
        }

        public DentalBaseDotNet.Matrix4 NestingMatrix = DentalBaseDotNet.Matrix4.Zero;

        public override string ToString() {
            return ToString(false);
        }
        /// <summary>
        /// Without details only the translated type is returned. With details the coordinates are
        /// appended using the current culture's number format, and NaN values appear as that
        /// culture's NaN text.
        /// </summary>
        public string ToString(bool includeDetails) {
            string result = this.TypeTranslated;
            if (includeDetails) {
                result += " X=" + this.X.ToString() + " Y=" + this.Y.ToString() + " Z=" + this.Z.ToString() + " Zmin=" + this.Zmin.ToString() + " Zmax=" + this.Zmax.ToString();
            }
            return result;
        }
    }

    [System.Serializable]
    public class File {

        /// <summary>
        /// StartTime: when Nesting is called, best time is an output from OuterMachineInterface
        /// </summary>
        public void SetFile(DateTime StartTime) {
            // The escaped separators and the invariant culture give a slash-separated
            // year/month/day on every system, and the time below always uses a colon on a 24-hour
            // clock.
            this.date = StartTime.ToString(@"yyyy\/MM\/dd", System.Globalization.CultureInfo.InvariantCulture);
            // Records the account name of the process that builds the file, not a value taken from
            // StartTime.
            this.user = Environment.UserName;
            this.time = StartTime.ToString(@"HH\:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string user = "";
        public string date = "";
        public string time = "";
    }
}
