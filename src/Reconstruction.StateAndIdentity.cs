/*
 * Holds the per-reconstruction state that the nesting code reads for placement and for matching
 * reconstructions to each other. Several flags combine a stored value with type checks and nesting
 * or application settings: a reconstruction in a CNC file reads as fixed and not connectable, and
 * changing the CNC flag triggers part extraction or simulation cleanup, a distance-marker refresh
 * and recoloring. The construction GUID is resolved lazily from mesh metadata, project infos or
 * file name and time, and written back to both stores. IsIdenticalByMetaData matches
 * reconstructions by counts, that GUID and per-part file and project data, while
 * ParseProjectInfosFromFile turns "SubObject_" mesh metadata into per-part infos.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows;
using DentalData;
using DentalBaseDotNet;
using System.IO;
using DentalHelperLib;
using System.Xml.Serialization;

namespace DentalNesting
{
    [Serializable]
    public partial class Reconstruction : ViewerObject
    {
        [NonSerialized]
        public int TemporaryIgnoreMeshChangedEvent = 0;
        private bool _AllowSupportToPreparationArea;

        /// <summary>
        /// may contain a bool that overrides default config settings for this reconstruction.
        /// 
        /// Main reason for this, is the case that this flag can be overriden in CAD Aextra only per tooth parts.
        /// So in order to read AllowSupportToPreparationArea per part, the information is passed here and depending of
        /// OverridePartTypeInteractionSettingsForAllReconstructionParts the setting is active/inactive for the entire
        /// reconstruction part. If we would not pass this here, AllowSupportToPreparationArea would only work
        /// per part and since this is a special routine, based on IsConnectable routine, this would not work.
        /// 
        /// Also independent of InConstructibleRanges, otherwise it would result in wrong nesting routines, which
        /// might instead make the parts unnested, so undeletable.
        /// </summary>
        private bool? _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = null;
        public bool? AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType
        {
            get { return _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType; }
            set { _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = value; }
        }

        public bool AllowSupportToPreparationArea
        {
            get
            {
                // Only an explicit true override returns the stored flag unchanged; a false
                // override behaves the same as no override and falls through to the setting checks
                // below.
                if (_AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true)
                    return _AllowSupportToPreparationArea;

                // The stored flag is still required here, but it also needs either the application
                // setting or a nesting parameter that is a number of zero or more; a NaN parameter
                // counts as not set.
                double param_value = Nesting.GetNestingParameterOrDefault(NestingParam.AllowSupportToPreparationAreaByDefault);

                return _AllowSupportToPreparationArea &&
                    (Config.ApplicationSettings.NestingAllowSupportToPreparationArea ||
                    (!double.IsNaN(param_value) && param_value >= 0.0));
            }
            set
            {
                _AllowSupportToPreparationArea = value;
            }
        }

        /// <summary>
        /// Builds both accelerator kinds, one for ray queries and one for point searches, in a
        /// single call.
        /// </summary>
        public void InitMeshAccelerators()
        {
            this.InitMeshAcceleratorsForRays();
            this.InitMeshAcceleratorsForPointSearch();
        }

        /// <summary>
        /// Returns the base location while the oriented box is empty; otherwise the oriented-box
        /// center is projected onto a plane built from the machine Z axis and the axis-aligned box
        /// center, so the result takes its height along that axis from the axis-aligned box.
        /// </summary>
        public override Vec3 Location
        {
            get
            {
                OBox3 objBox = this.BoundingBoxO;
                if (objBox.IsEmpty)
                    return base.Location;

                Vec3 center = objBox.Center;

                ABox3 plannedBox = BoundingBox;
                CPlane plane = new CPlane(Nesting.MachineAxisZ, plannedBox.Center);
                center = plane.projectPoint(center);

                return center;
            }
        }

        /// <summary>
        /// Fields marked NonSerialized hold runtime and viewer state that binary serialization
        /// skips, so after deserialization they are at their default, null or zero, and must be
        /// rebuilt.
        /// </summary>
        [NonSerialized]
        private bool? _IsInCNCFile;

        [NonSerialized]
        private string _IsInCNCFileLastFoundFileDuringRefresh;
        /// <summary>
        /// Tri-state: null means the CNC state is not known yet, which the availability property
        /// below reports as null rather than false.
        /// </summary>
        public virtual bool? IsInCNCFile
        {
            get
            {
                return _IsInCNCFile;
            }
            set
            {
                // The old state is captured before the field changes, because the cleanup and the
                // distance-marker update below depend on whether the object was in a CNC file
                // before.
                bool oldval = IsInCNCFile == true;

                if (_IsInCNCFile != value)
                {
                    _IsInCNCFile = value;

                    // Becoming true extracts the sub-object parts; leaving true, to false or to
                    // null, instead deletes and cleans up the nesting's CNC simulation objects. A
                    // change from null to false does neither and only refreshes the marker and
                    // colors.
                    if (_IsInCNCFile == true)
                    {
                        Reco_ExtractSubObjectParts(true);
                    }
                    else if (oldval)
                    {
                        this.Nesting.CNCFileSimulationObjectsDeleteAndCleanup();
                    }

                    // A marker built from stored curves is removed only when the object was in a
                    // CNC file before this change.
                    if (oldval == true)
                    {
                        _DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                    }

                    if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject)
                    {
                        this.UpdateDistanceMarkerState(oldval);
                    }
                    this.UpdateNestingColors();
                }
            }
        }
        public virtual string IsInCNCFileLastFoundFileDuringRefresh
        {
            get
            {
                return _IsInCNCFileLastFoundFileDuringRefresh;
            }
            set
            {
                _IsInCNCFileLastFoundFileDuringRefresh = value;
            }
        }

        /// <summary>
        /// Returns null while the CNC state is unknown and false unless the last CNC file found
        /// during refresh still exists on disk and a simulation file for it is found and also
        /// exists; the disk is checked again on each read.
        /// </summary>
        public bool? IsInCNCFileAndHasSimulationFileAvailable
        {
            get
            {
                if (this.IsInCNCFile == null)
                    return null;

                if (this.IsInCNCFile != true)
                    return false;

                if (string.IsNullOrWhiteSpace(this.IsInCNCFileLastFoundFileDuringRefresh) || !File.Exists(this.IsInCNCFileLastFoundFileDuringRefresh))
                    return false;

                string sim_file = RunCNCProcess.FindSimulationFileForCNCFile(this.IsInCNCFileLastFoundFileDuringRefresh);

                if (string.IsNullOrWhiteSpace(sim_file) || !File.Exists(sim_file))
                    return false;

                return true;
            }
        }
        public string IsInCNCFileAndHasSimulationFileName
        {
            get
            {
                // Reuses the availability check, so the simulation file lookup runs once there and
                // once more here to return the name.
                if (this.IsInCNCFileAndHasSimulationFileAvailable != true)
                    return null;

                return RunCNCProcess.FindSimulationFileForCNCFile(this.IsInCNCFileLastFoundFileDuringRefresh);
            }
        }

        [NonSerialized]
        public List<CNCFileInformation.Problem> CNCFileInformationProblems;

        private bool? _IsPositionFixed;

        /// <summary>
        /// Reads as fixed for FixedReconstructions instances and for anything in a CNC file,
        /// whatever the stored flag says, so setting false cannot unfix those.
        /// </summary>
        public virtual bool IsPositionFixed
        {
            get
            {
                return this is FixedReconstructions
                    || _IsPositionFixed == true
                    || _IsInCNCFile == true;
            }
            set
            {
                // An unset flag counts as not fixed, so only a change away from the stored flag
                // is stored and triggers an update.
                if ((_IsPositionFixed.GetValueOrDefault(false) != value))
                {
                    // The setter compares against the stored flag, not the computed getter, so
                    // setting false while the flag is unset stores nothing and leaves it null.
                    _IsPositionFixed = value;

                    if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject)
                    {
                        this.UpdateDistanceMarkerState(false);
                    }
                    this.UpdateNestingColors();
                }
            }
        }

        public virtual bool IsConnectable
        {
            get
            {
                // When preform placement is used without requiring support, nothing is
                // connectable, regardless of the stored flag or type.
                if (this.Nesting != null && this.Nesting.PreformPlacementUsed && !this.Nesting.PreformPlacementRequiresSupport)
                    return false;

                // A connectable object must not be a FixedReconstructions instance, must not be
                // marked forbidden and must not be in a CNC file; setting true only clears the
                // forbidden flag, so the getter can still return false afterwards.
                return
                    !(this is FixedReconstructions) &&
                    _IsConnectionForbidden != true &&
                    _IsInCNCFile != true;
            }
            set
            {
                // no null possible
                _IsConnectionForbidden = !value;
            }
        }

        /// <summary>
        /// Type code chosen by class: 2 for a Stabilizer, -1 for a MaterialBlock, 0 for every other
        /// reconstruction; the Stabilizer test runs first.
        /// </summary>
        public int RemoveMaterialProperties_TypeFlag
        {
            get
            {
                if (this is Stabilizer)
                    return 2;

                if (this is MaterialBlock)
                    return -1;

                return 0;
            }
        }

        protected PartOfProjectInfoCollection _ProjectInfosOnFileLoad;

        private List<MergedAttachment> m_MergedAttachmentsInLocalCS;

        [NonSerialized]
        private ViewerObject m_DistanceMarker;

        private bool? m_DistanceMarkerIsGeneratedFromStoredCurves;
        /// <summary>
        /// True only while a marker exists, still has vertices and was flagged as generated from
        /// stored curves.
        /// </summary>
        public bool IsDistanceMarkerIsGeneratedFromStoredCurves
        {
            get
            {
                return m_DistanceMarker != null && m_DistanceMarker.VertexCount > 0 && (m_DistanceMarkerIsGeneratedFromStoredCurves == true);
            }
        }

        public ViewerObject DistanceMarker
        {
            get { return m_DistanceMarker; }
        }

        private string _NestingConstructionGUID;
        /// <summary>
        /// A Stabilizer with a parent reconstruction rebuilds its GUID from the parent's GUID on
        /// every read, so it follows later changes to the parent.
        /// </summary>
        public virtual string NestingConstructionGUID
        {
            get
            {
                if (this is Stabilizer)
                {
                    Reconstruction parent = ((this as Stabilizer).Reconstruction);
                    if (parent != null)
                    {
                        _NestingConstructionGUID = "Stabilizer_" + parent.NestingConstructionGUID;
                    }
                }
                // Lazy lookup order: the indexed mesh-data keys when a sub-object count is stored,
                // taking the first non-null one; the single unindexed key otherwise; and finally a
                // value calculated from the project infos or file name.
                if (_NestingConstructionGUID == null)
                {
                    int nsubparts = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
                    if (nsubparts > 0)
                    {
                        for (int i = 0; i < nsubparts; ++i)
                        {
                            string sval = GetMeshData_String("SubObject_NestingConstructionGUID_" + i.ToString());
                            if (sval != null)
                            {
                                _NestingConstructionGUID = sval;
                                break;
                            }
                        }
                    }
                    else
                    {
                        string sval = GetMeshData_String("SubObject_NestingConstructionGUID");
                        if (sval != null)
                        {
                            _NestingConstructionGUID = sval;
                        }
                    }
                    if (_NestingConstructionGUID == null)
                    {
                        string guid = CalculateNestingConstructionGUID(_ProjectInfosOnFileLoad, FileName, false);
                        if (guid != null)
                        {
                            // Assigned through the setter rather than the field, so the calculated
                            // GUID is also written into the project infos and mesh data and is
                            // found directly on the next read.
                            NestingConstructionGUID = guid;
                        }
                    }
                }
                return _NestingConstructionGUID;
            }
            // Writes the value into every part info loaded with the file and into the mesh data,
            // either into each indexed sub-object key or into the single unindexed key, mirroring
            // the order the getter reads them.
            set
            {
                _NestingConstructionGUID = value;
                if (_ProjectInfosOnFileLoad != null)
                {
                    foreach (int id in _ProjectInfosOnFileLoad.PartIDs)
                    {
                        _ProjectInfosOnFileLoad[id]["NestingConstructionGUID"] = value;
                    }
                }
                int nsubparts = GetMeshData_Int("SubObject_Count").GetValueOrDefault(0);
                if (nsubparts > 0)
                {
                    for (int i = 0; i < nsubparts; ++i)
                    {
                        SetMeshData_String("SubObject_NestingConstructionGUID_" + i.ToString(), value);
                    }
                }
                else
                {
                    SetMeshData_String("SubObject_NestingConstructionGUID", value);
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty GUID in the order of the collection's part IDs, or null when
        /// no part info has one.
        /// </summary>
        public static string GetExistingNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos)
        {
            if (_ProjectInfos == null)
                return null;

            foreach (int id in _ProjectInfos.PartIDs)
            {
                PartOfProjectInfo pi = _ProjectInfos[id];
                string guid = null;
                if (pi.TryGetValue("NestingConstructionGUID", ref guid) && guid != null && guid != "")
                    return guid;
            }
            return null;
        }

        public static string CalculateNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos, string fname, bool ignoreExisting)
        {
            return CalculateNestingConstructionGUID(_ProjectInfos, fname, ignoreExisting, null);
        }

        /// <summary>
        /// Unless ignoreExisting is set, a GUID already stored in the project infos wins and
        /// nothing new is built.
        /// </summary>
        public static string CalculateNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos, string fname, bool ignoreExisting, DateTime? timeInsteadOfFileTime)
        {
            string guid = null;
            if (!ignoreExisting)
            {
                guid = GetExistingNestingConstructionGUID(_ProjectInfos);
                if (guid != null)
                    return guid;
            }

            guid = "";

            // With a file name the result is the file name, an underscore and a time in the
            // invariant pattern yyyy-MM-dd_HH-mm-ss: the passed time if given, else the file's
            // last write time, else the current time when the file is missing or its time cannot
            // be read.
            if (fname != null)
            {
                guid = System.IO.Path.GetFileName(fname);
                if (timeInsteadOfFileTime == null && !File.Exists(fname))
                {
                    timeInsteadOfFileTime = DateTime.Now;
                }
                if (timeInsteadOfFileTime == null)
                {
                    try
                    {
                        timeInsteadOfFileTime = System.IO.File.GetLastWriteTime(fname);
                    }
                    catch (System.Exception)
                    {
                        timeInsteadOfFileTime = DateTime.Now;
                    }
                }
                guid += "_" + string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd_HH-mm-ss}", timeInsteadOfFileTime.Value);
            }
            // Without a file name the string is still empty here, so a fresh random Guid string is
            // used instead.
            if (guid == null || guid == "")
            {
                guid += Guid.NewGuid().ToString();
            }
            return guid;
        }

        private List<string> _MaterialTypesFromProjectFile;
        private List<ConstructionMaterial> _ConstructionMaterialTypesFromProjectFile;

        /// <summary>
        /// The timer, the distance marker, the feature lines and the holder clamp elements are
        /// cleared whatever object is passed; the near-to-object markers are disposed only when the
        /// removed object is this reconstruction.
        /// </summary>
        private void Reconstruction_OnRemoveObjectFromViewer(ViewerObject obj)
        {
            if (_UpdateDistanceMarkerStateForceUpdateSoonTimer != null)
            {
                // The timer is stopped before the pending update flag is dropped, so no scheduled
                // marker update runs against a disposed marker.
                _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                _UpdateDistanceMarkerStateForceUpdateSoonTimer = null;
                _UpdateDistanceMarkerForceUpdateSoon = null;
            }
            if (m_DistanceMarker != null)
            {
                m_DistanceMarker.Dispose();
                m_DistanceMarker = null;
            }

            if (obj == this)
            {
                if (m_NearToObjectMarkers != null)
                {
                    foreach (var marker in m_NearToObjectMarkers.Values)
                    {
                        marker.Dispose();
                    }
                    m_NearToObjectMarkers.Clear();
                }
            }

            ClearFeatureLineVisualizer();

            HolderClampOpenArea_HideUIElements();
        }

        /// <summary>
        /// Releases the same viewer helpers as removal from the viewer and also turns off part
        /// visualization, drops the near markers and clears the support list before the base
        /// disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_UpdateDistanceMarkerStateForceUpdateSoonTimer != null)
            {
                _UpdateDistanceMarkerStateForceUpdateSoonTimer.Stop();
                _UpdateDistanceMarkerStateForceUpdateSoonTimer = null;
                _UpdateDistanceMarkerForceUpdateSoon = null;
            }
            if (m_DistanceMarker != null)
            {
                m_DistanceMarker.Dispose();
                m_DistanceMarker = null;
            }

            HolderClampOpenArea_HideUIElements();
            ClearFeatureLineVisualizer();
            VisualizeParts = false;

            if (m_NearToObjectMarkers != null)
            {
                foreach (var marker in m_NearToObjectMarkers.Values)
                {
                    marker.Dispose();
                }
                m_NearToObjectMarkers = null;
            }
            if (m_Supports != null)
            {
                m_Supports.Clear();
            }

            base.Dispose(disposing);

            // The original-object list is released only after the base disposal has run.
            m_OriginalObjects = null;
        }

        /// <summary>
        /// A weak reference does not keep the stabilizer alive, so it can be collected
        /// independently of this reconstruction.
        /// </summary>
        private WeakReference m_StabilizerRef;

        private List<AbrasiveProtectionCollider> _AbrasiveProtectionCollider;

        private double m_BlockMinmumDistance = 8.0;
        protected double m_BlockMaterialSpaceAngle = 0.3;

        private double m_ReconstructionMinimumDistance;

        [NonSerialized]
        private System.Windows.Threading.DispatcherTimer _VisualizeMissingMaterial_TimeOff;


        [NonSerialized]
        private SortedDictionary<Reconstruction, NearToObjectMarker> m_NearToObjectMarkers;

        private Nesting m_Nesting;
        public Nesting Nesting
        {
            get { return m_Nesting; }
            set { m_Nesting = value; }
        }

        public Scene Scene
        {
            get { return Viewer as Scene; }
        }

        /// <summary>
        /// Only the matrix is used, with identity when none is passed; the error and best-fit
        /// values are ignored.
        /// </summary>
        public void OnRegistrationEvent(Matrix4? currentMoveMatrix, double? error, bool? isBestFit)
        {
            catchApplyTransformationToMesh(this, currentMoveMatrix.GetValueOrDefault(Matrix4.Identity));
        }

        Vec3? m_BridgeSplitterDirectionLocal;

        private string _ToothColorSelection;
        private string _ToothColor;

        [NonSerialized]
        private Dictionary<int, KeyValuePair<int, bool>> _ToothIndexToImplantScrewChannel;


        [NonSerialized]
        private Dictionary<string, ViewerObject> m_FeatureLineVisualizer;

        [NonSerialized]
        private bool? _ShowFeatureLineVisualizer;

        private bool? _RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone;

        /// <summary>
        /// Both keys begin with the "SubObject_" prefix that ParseProjectInfosFromFile recognizes
        /// when reading mesh metadata.
        /// </summary>
        protected const string MetaDataBeforeWriting_strNestingID = "SubObject_NID";
        private const string MetaDataBeforeWriting_strReco = "SubObject_ToothElement";

        [NonSerialized]
        private List<AngleObject> _AngleObjects;

        private bool? _ShowMainAxisPropertyException;

        private string _NestingDataImportWarningString;

        private string _NestingDataImportInfo;

        private string _NestingDataImportType;

        [NonSerialized]
        private ObjectPropertyVisualizationObject m_ObjectPropertyVisualizer;

        private bool? _SupportDisableSnapToBorder;

        [NonSerialized]
        private ulong _NestingHeightCache_LastChangedTIMEVALUE;

        [NonSerialized]
        private bool? _UpdateDistanceMarkerForceUpdateSoon;

        [NonSerialized]
        private bool? _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate;

        [NonSerialized]
        private System.Windows.Threading.DispatcherTimer _UpdateDistanceMarkerStateForceUpdateSoonTimer;

        private bool? _ShowDistanceMarker;

        [NonSerialized]
        protected List<ViewerObject> m_PartVisualizers;

        [NonSerialized]
        private List<HolderClampOpenAreaUIElement> m_HolderClampOpenArea_UIElements;

        /// <summary>
        /// Shows the short name and the number of supports in front of the base text.
        /// </summary>
        public override string ToString()
        {
            return NameShort + " (Supports: " + Supports.Count.ToStringInvariant() + "): " + base.ToString();
        }

        /// <summary>
        /// used to set Reconstruction.Name and derived classes of reconstructions
        /// </summary>
        public virtual void UpdateNameShort()
        {
            // Material blocks and their border dummies keep their name unchanged.
            if (this is MaterialBlock || this is MaterialBlockBorderDummy || this is MaterialBlockBorderDummyTop)
                return;
            
            string nameShort = DentalConfig.ConfigBase.Translation["Nesting.Reconstruction"];

            // optionally append tooth property name
            List<string> displayNames= new List<string>();
            if (m_Parts != null && m_Parts.Count > 0)
            {
                List<ToothPartType> toothPartTypes = new List<ToothPartType>();
                foreach (Part prt in m_Parts)
                {
                    // Bottom mill parts and parts with either invisible merge surface type are
                    // left out; parts with no tooth part type are skipped before their display
                    // name is read.
                    if (prt.IsBottomMillPart || prt.surfaceType == SurfaceType.InvisibleMergeSuppressIfBuildJobPart || prt.surfaceType == SurfaceType.InvisibleMergeSuppressIfNotBuildJobPart)
                        continue;

                    if (prt.ToothPartType == null)
                        continue;

                    ToothPartType t = prt.ToothPartType.Value;
                    if (t != ToothPartType.None && !toothPartTypes.Contains(t))
                    {
                        toothPartTypes.Add(t);
                    }
                    string displayName = GetMeshData_String("SubObject_MergedPartDisplayName_" + prt.SubObjectID.ToString());
                    if (!string.IsNullOrWhiteSpace(displayName) && !displayNames.Contains(displayName))
                    {
                        displayNames.Add(displayName);
                    }
                }
                // A tooth type suffix is added only when exactly one distinct type other than None
                // was found and it translates; for example two parts of the same type give one
                // suffix, parts of two types give none.
                if (toothPartTypes.Count == 1)
                {
                    string tooth_name = null;
                    if (DentalConfig.ConfigBase.Translation.TryTranslate(toothPartTypes[0].ToString(), ref tooth_name))
                    {
                        nameShort += " (" + tooth_name + ")";
                    }
                }
            }
            // A single distinct display name from the CAD data replaces the whole name, including
            // any tooth type suffix, when the application setting asks for it.
            if (Config.ApplicationSettings.NestingReconstructionUseDisplayNameFromCAD && displayNames.Count == 1)
            {
                nameShort = DentalConfig.ConfigBase.Translation["Nesting.Reconstruction"] + " (" + displayNames[0] + ")";
            }

            NameShort = nameShort;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="recList"></param>
        /// <returns>returns the first identical Reconstruction within recList</returns>
        public Reconstruction FindIdenticalReconstructionByMetaData(List<Reconstruction> recList)
        {
            if (recList == null)
                return null;

            // Returns the first match in list order; the list may contain this object itself,
            // which always matches.
            foreach (var rec in recList)
            {
                if (IsIdenticalByMetaData(rec))
                    return rec;
            }
            return null;
        }

        public void DeleteSupports()
        {
            // Iterates over a copy because removing a support from the nesting may change the live
            // support list.
            foreach (Support support in new List<Support>(Supports))
            {
                Nesting.RemoveSupport(support);
                // A support still listed after removal is reported and then removed here, so the
                // list ends up empty either way.
                if (m_Supports.Contains(support))
                {
                    DentalConfig.ErrorReporting.HandleException(new Exception("Nesting.RemoveSupport did not correctly cleanup support, probably inconsistency of changed Support part"), true);
                    m_Supports.Remove(support);
                }
            }
        }
        /// <summary>
        /// Determines whether two reconstructions are identical by metadata
        /// 
        /// Is used to filter the list of reconstruction imports from construction hub table
        /// and determine if both reconstructions are part of the same nesting procedure. (e.g.
        /// abutment and coping, where abutments are imported first, then coping and then the
        /// abutments would be asked for importing again)
        /// </summary>
        /// <param name="rec"></param>
        /// <returns>
        /// true == recs are identical
        ///         inidcator that rec is just another reconstruction brick of the same spatial object, e.g.
        ///              collection of reconstructions, that belong together to one final nested reconstruction.
        /// false != are not identical and/or not belonging to the same nested reconstruction
        /// </returns>
        public bool IsIdenticalByMetaData(Reconstruction rec)
        {
            if (this == rec)
                return true;

            if (rec == null)
                return false;

            // Cheap mesh checks come first; reading the GUID next may calculate one and store it
            // on either object.
            if (rec.TriangleCount != this.TriangleCount)
                return false;


            if (rec.VertexCount != this.VertexCount)
                return false;


            if (rec.NestingConstructionGUID != this.NestingConstructionGUID)
                return false;

            // Stabilizers only match other stabilizers, and then by their parent reconstructions;
            // two stabilizers without parents match each other.
            if (this is Stabilizer)
            {
                if (!(rec is Stabilizer))
                    return false;

                Stabilizer thisstab = this as Stabilizer;
                Stabilizer recstab = rec as Stabilizer;

                if (thisstab.Reconstruction == null)
                {
                    if (recstab.Reconstruction == null)
                        return true;

                    return false;
                }

                return thisstab.Reconstruction
                    .IsIdenticalByMetaData(recstab.Reconstruction);
            }
            else if (rec is Stabilizer)
            {
                return false;
            }

            // Parts are compared pairwise by index, so the same parts in a different order do not
            // match, and two objects without parts never match here.
            int thisCnt = (m_Parts == null ? 0 : m_Parts.Count);
            int otherCnt = (rec.m_Parts == null ? 0 : rec.m_Parts.Count);
            if (thisCnt != otherCnt)
                return false;

            // A match needs both an identifier, from a save file name, project directory and name
            // or queue file, and an identity, from a save file name, project or processor time;
            // for example parts matching only by queue file give an identifier but no identity and
            // return false.
            bool anyIdentifierFound = false;
            bool anyIdentitiyFound = false;

            for (int i = 0; i < thisCnt; i++)
            {
                Reconstruction.Part part1 = m_Parts[i];
                Reconstruction.Part part2 = rec.m_Parts[i];

                if (part1.surfaceType != part2.surfaceType)
                    return false;

                if (part1.SubObjectID != part2.SubObjectID)
                    return false;

                // Each field is compared only when it is set on this object's part; a value
                // present only on the other part is not checked.
                if (part1.saveFileName != null)
                {
                    if (part1.saveFileName != part2.saveFileName)
                        return false;

                    anyIdentifierFound = true;
                    anyIdentitiyFound = true;
                }
                if (part1.projectDir != null && part1.projectName != null)
                {
                    if (part1.projectDir != part2.projectDir)
                        return false;

                    if (part1.projectName != part2.projectName)
                        return false;

                    anyIdentifierFound = true;
                    anyIdentitiyFound = true;
                }

                if (part1.NestingQueueFileName != null)
                {
                    if (part1.NestingQueueFileName != part2.NestingQueueFileName)
                        return false;

                    anyIdentifierFound = true;
                }
                if (part1.NestingProcessorDateTime != null)
                {
                    if (part1.NestingProcessorDateTime != part2.NestingProcessorDateTime)
                        return false;

                    anyIdentitiyFound = true;
                }
            }
            return anyIdentitiyFound && anyIdentifierFound;
        }

        /// <summary>
        /// Returns the first non-blank processor time among the parts, or null when no part has
        /// one.
        /// </summary>
        public string NestingProcessorDateTime
        {
            get
            {
                if (m_Parts != null)
                {
                    foreach (Part part in m_Parts)
                    {
                        if (!string.IsNullOrWhiteSpace(part.NestingProcessorDateTime))
                            return part.NestingProcessorDateTime;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// if this reconstruction is still an unparsed entity from file loading, this will contain
        /// all relevant parsed metadata information in order to recover parts and support structure.
        /// to get this information, you have to call ParseProjectInfosFromFile explicitly
        /// </summary>
        public PartOfProjectInfoCollection ProjectInfosOnFileLoad
        {
            get { return _ProjectInfosOnFileLoad; }
            set { _ProjectInfosOnFileLoad = value; }
        }
        /// <summary>
        /// util/convenience function
        /// </summary>
        public void ParseProjectInfosFromFile()
        {
            // Replaces any previously stored infos with a fresh parse of this object's mesh
            // metadata.
            _ProjectInfosOnFileLoad = ParseProjectInfosFromFile(this);
        }

        public bool NestingMatrixEquals(Matrix4 mat)
        {
            return NestingMatrixEquals(this.NestingMatrix, mat);
        }
        /// <summary>
        /// A matrix containing NaN or infinity never matches, not even itself; otherwise the two
        /// are compared with a tolerance of 0.001 passed to Matrix4.Equals.
        /// </summary>
        public static bool NestingMatrixEquals(Matrix4 m, Matrix4 n)
        {
            if (m.isNaN_Or_Infinity || n.isNaN_Or_Infinity)
                return false;

            return m.Equals(n, 0.001);
        }

        /// <summary>
        /// parses the attached metadata into Reconstruction surface parts and return a map helping in recovering errors
        /// </summary>
        /// <param name="o">reconstruction object</param>
        /// <returns>mapping of old reconstruction subobject indices to parsed part information</returns>
        public static PartOfProjectInfoCollection ParseProjectInfosFromFile(ViewerObject o)
        {
            // A null object gives an empty collection instead of null, so callers can iterate the
            // result directly.
            if (o == null)
            {
                // this should not happen
                return new PartOfProjectInfoCollection();
            }
            Dictionary<int, PartOfProjectInfo> _Result = new Dictionary<int, PartOfProjectInfo>();

            foreach (var kv in o.GetMeshDataAsStrings())
            {
                string key = kv.Key;
                if (key != "")
                {
                    // The prefix may sit anywhere in the key; the text after its ten characters,
                    // trimmed, becomes the info key, and entries with an empty key or value are
                    // skipped.
                    int idx = key.IndexOf("SubObject_");
                    if (idx >= 0)
                    {
                        string val = kv.Value;
                        key = key.Substring(idx + 10).Trim();

                        if (val == "" || key == "")
                            continue;

                        int val_Id = -1;
                        // A suffix of up to three characters after the last underscore that parses
                        // as a number becomes the part ID and is cut off; for example
                        // "SubObject_NestingConstructionGUID_12" gives ID 12 and key
                        // "NestingConstructionGUID", while keys without such a suffix go to ID -1.
                        int last = key.LastIndexOf("_");
                        if (last >= key.Length - 4 && int.TryParse(key.Substring(last + 1), out val_Id))
                            key = key.Substring(0, last);

                        if (val != "")
                        {
                            PartOfProjectInfo part;
                            // Keys with the same ID are gathered into one part info, and a later
                            // duplicate key overwrites the earlier value.
                            if (_Result.ContainsKey(val_Id))
                                part = _Result[val_Id];
                            else
                            {
                                part = new PartOfProjectInfo();
                                _Result[val_Id] = part;
                                part._Id = val_Id;
                            }
                            part[key] = val;
                        }
                    }
                }
            }
            return new PartOfProjectInfoCollection(_Result);
        }
        /// <summary>
        /// Always returns a new list, empty when no attachments exist; with an identity world
        /// matrix the stored attachments are added as they are, otherwise their transformed forms
        /// are added.
        /// </summary>
        public List<MergedAttachment> MergedAttachmentsInGlobalCS
        {
            get
            {
                List<MergedAttachment> attachments = new List<MergedAttachment>();
                if (m_MergedAttachmentsInLocalCS == null)
                    return attachments;

                Matrix4 mToWorld = MatrixToWorld;
                if (mToWorld.isIdentity)
                {
                    attachments.AddRange(m_MergedAttachmentsInLocalCS);
                }
                else
                {
                    foreach (MergedAttachment att in m_MergedAttachmentsInLocalCS)
                    {
                        attachments.Add(att.GetTransformed(mToWorld));
                    }
                }
                return attachments;
            }
        }

        public string MergedAttachmentsGlobalAdditionalText
        {
            get
            {
                string ret = "";
                // Empty unless the documentation setting includes attachment text.
                if (Config.ApplicationSettings.NestingContentDocumentationIncludeAttachmentText)
                {
                    var attl = MergedAttachmentsInGlobalCS;
                    if (attl != null)
                    {
                        string attTextList = "";
                        foreach (MergedAttachment ma in attl)
                        {
                            if (ma.IsTextAttachment == true && !string.IsNullOrWhiteSpace(ma.Text))
                            {
                                // A text already contained anywhere in the joined string, even as
                                // part of a longer text, is skipped; the kept texts are joined
                                // with "; " and then placed into a translated format.
                                if (!attTextList.Contains(ma.Text))
                                {
                                    if (!string.IsNullOrEmpty(attTextList))
                                        attTextList += "; ";
                                    attTextList += ma.Text;
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(attTextList))
                        {
                            attTextList = DentalConfig.ConfigBase.Translation.StringFormat("Nesting.PreviewTextAttachmentText", attTextList);

                            ret += attTextList;
                        }

                    }
                }
                return ret;
            }

        }

        /// <summary>
        /// Returns a new list, so callers can change the list without changing the stored one; the
        /// attachment objects themselves are shared.
        /// </summary>
        public List<MergedAttachment> MergedAttachmentsInLocalCS
        {
            get
            {
                List<MergedAttachment> attachments = new List<MergedAttachment>();
                if (m_MergedAttachmentsInLocalCS == null)
                    return attachments;

                attachments.AddRange(m_MergedAttachmentsInLocalCS);
                return attachments;
            }
        }
        /// <summary>
        /// Adds up the normalized B axes of all parts, skipping zero and NaN or infinite axes, and
        /// normalizes the sum; for example axes (0,0,2) and (0,2,0) add to (0,1,1) and give about
        /// (0,0.707,0.707). Without parts the zero vector is returned.
        /// </summary>
        public Vec3 EstimateMaterialBlockCenterDirectionForPlacementRoutines()
        {
            if (m_Parts == null || m_Parts.Count == 0)
                return Vec3.Zero;

            Vec3 sum_selected_up = Vec3.Zero;

            foreach (var prt in m_Parts)
            {
                if (!prt.axisB.isZeroVector && !prt.axisB.isNaN_Or_Infinity)
                {
                    sum_selected_up += prt.axisB.GetNormalized();
                }
            }
            return sum_selected_up.GetNormalized();
        }
    }
}
