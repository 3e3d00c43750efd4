/*
 * Holds the nesting state of a dental reconstruction mesh placed in a viewer: support permissions,
 * CNC-file membership, fixed-position and connectability flags, merged attachments, distance
 * markers and a construction GUID. Several flags are derived rather than stored. IsPositionFixed,
 * IsConnectable and AllowSupportToPreparationArea each combine a raw field with the object's
 * subtype, its CNC state and nesting or application settings, so a setter does not decide what the
 * getter returns. Identity comes from mesh metadata: ParseProjectInfosFromFile groups SubObject_
 * keys by numeric suffix, and NestingConstructionGUID reads, computes and writes the GUID back
 * across that collection and the mesh data. Changing CNC or fixed state refreshes the distance
 * marker and the nesting colors. Removal from the viewer and Dispose both stop the pending marker
 * timer and dispose the markers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Threading;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using DentalHelperLib;

namespace DentalNesting
{
    [Serializable]
    public partial class Reconstruction : DentalBaseDotNet.ViewerObject
    {
        [NonSerialized]
        public int TemporaryIgnoreMeshChangedEvent = 0;

        /// <summary>
        /// Raw permission flag. It is only returned unchanged when the override below is exactly
        /// true; otherwise the getter also gates it by settings.
        /// </summary>
        private bool _AllowSupportToPreparationArea = false;

        private bool? _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = null;
        public bool? AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType
        {
            get { return _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType; }
            set { _AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = value; }
        }
        /// <summary>
        /// A false or null override means both gates apply. Example: raw flag true, application
        /// setting off, nesting parameter NaN gives false; the same with a parameter of 0 gives
        /// true. A raw flag of false always yields false.
        /// </summary>
        public bool AllowSupportToPreparationArea
        {
            get
            {
                if (_AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType == true)
                    return _AllowSupportToPreparationArea;
                double dbl = Nesting.GetNestingParameterOrDefault(NestingParam.AllowSupportToPreparationAreaByDefault);
                return _AllowSupportToPreparationArea && (Config.ApplicationSettings.NestingAllowSupportToPreparationArea || (!double.IsNaN(dbl) && dbl >= 0));
            }
            set { _AllowSupportToPreparationArea = value; }
        }

        /// <summary>
        /// Builds the ray-query accelerators first, then the point-search accelerators.
        /// </summary>
        public void InitMeshAccelerators()
        {
            InitMeshAcceleratorsForRays();
            InitMeshAcceleratorsForPointSearch();
        }

        /// <summary>
        /// This prevents that this object could end up in a CNC execution
        /// </summary>
        [NonSerialized]
        private bool? _IsInCNCFile;
        public virtual bool? IsInCNCFile
        {
            get { return _IsInCNCFile; }
            set
            {
                // The old state is captured before the field changes, so the branches below can
                // tell a transition out of the CNC file from a transition into it.
                bool oldIsInCNCFile = IsInCNCFile == true;
                if (_IsInCNCFile != value)
                {
                    _IsInCNCFile = value;
                    // Becoming true extracts the sub-object parts. Leaving true, whether to false
                    // or to null, deletes the nesting's CNC simulation objects instead; null to
                    // false does neither.
                    if (_IsInCNCFile == true)
                        Reco_ExtractSubObjectParts(true);
                    else if (oldIsInCNCFile)
                        Nesting.CNCFileSimulationObjectsDeleteAndCleanup();
                    // Stored-curve distance markers are removed only when the object was in a CNC
                    // file before the change.
                    if (oldIsInCNCFile)
                        _DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
                    // The marker update receives the previous CNC state, and a disposed marker is
                    // skipped.
                    if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject)
                        this.UpdateDistanceMarkerState(oldIsInCNCFile);
                    this.UpdateNestingColors();
                }
            }
        }
        /// <summary>
        /// This contains the filename of the CNC file in which this reco was found during the refresh-status-in-cnc-file routine.
        /// </summary>
        [NonSerialized]
        private string _IsInCNCFileLastFoundFileDuringRefresh;
        public virtual string IsInCNCFileLastFoundFileDuringRefresh { get { return _IsInCNCFileLastFoundFileDuringRefresh; } set { _IsInCNCFileLastFoundFileDuringRefresh = value; } }
        /// <summary>
        /// Tri-state: null while CNC membership is unknown, false when not in a CNC file or when
        /// the recorded CNC file or its simulation file is missing on disk, and true only when both
        /// files exist.
        /// </summary>
        public bool? IsInCNCFileAndHasSimulationFileAvailable
        {
            get
            {
                if (IsInCNCFile == null)
                    return null;
                if (IsInCNCFile != true)
                    return false;
                if (string.IsNullOrWhiteSpace(IsInCNCFileLastFoundFileDuringRefresh) || !File.Exists(IsInCNCFileLastFoundFileDuringRefresh))
                    return false;
                var sfn = RunCNCProcess.FindSimulationFileForCNCFile(IsInCNCFileLastFoundFileDuringRefresh);
                if (string.IsNullOrWhiteSpace(sfn) || !File.Exists(sfn))
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Returns null unless the availability check above is true, so a non-null result names a
        /// file that existed at the time of the check.
        /// </summary>
        public string IsInCNCFileAndHasSimulationFileName
        {
            get
            {
                if (IsInCNCFileAndHasSimulationFileAvailable != true)
                    return null;
                return RunCNCProcess.FindSimulationFileForCNCFile(IsInCNCFileLastFoundFileDuringRefresh);
            }
        }

        /// <summary>
        /// if CNCFile is incompatible to the current reconstruction, the creation of the code file will produce a warning.
        /// Moreover, if this is set to true, the code generator will not export this reconstruction to the NC file anymore.
        /// </summary>
        [NonSerialized]
        public List<CNCFileInformation.Problem> CNCFileInformationProblems = new List<CNCFileInformation.Problem>();

        /// <summary>
        /// Nullable so that "never set" differs from an explicit false, but the getter treats null
        /// and false alike.
        /// </summary>
        private bool? _IsPositionFixed = null;
        /// <summary>
        /// if true, this Reconstruction will not be moved at all by the automated placement on the material block. 
        /// It's designed this way to debug placement problems.
        /// </summary>
        public virtual bool IsPositionFixed
        {
            get
            {
                // FixedReconstructions are always fixed, and CNC membership forces a fixed
                // position regardless of the stored flag.
                if (this is FixedReconstructions)
                    return true;
                if ((_IsPositionFixed == true) || (_IsInCNCFile == true))
                    return true;
                return false;
            }
            set
            {
                // The setter stores only the raw flag, so setting false on an object in a CNC file
                // still reads back as true.
                if (_IsPositionFixed != value)
                {
                    _IsPositionFixed = value;
                    if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject)
                        this.UpdateDistanceMarkerState(false);
                    this.UpdateNestingColors();
                }
            }
        }
        /// <summary>
        /// Checks run in order: preform placement that needs no support disables connections for
        /// every reconstruction, then FixedReconstructions never connect, then an explicit
        /// prohibition or CNC membership blocks it.
        /// </summary>
        public virtual bool IsConnectable
        {
            get
            {
                if (Nesting != null && Nesting.PreformPlacementUsed && !Nesting.PreformPlacementRequiresSupport)
                    return false;
                if (this is FixedReconstructions)
                    return false;
                return !(_IsConnectionForbidden == true || _IsInCNCFile == true);
            }
            // Setting true only clears the prohibition; the getter can still return false for the
            // other reasons above.
            set { _IsConnectionForbidden = !value; }
        }

        /// <summary>
        /// Subtype code: Stabilizer gives 2, MaterialBlock gives -1 and every other reconstruction
        /// gives 0. The Stabilizer test comes first.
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

        /// <summary>
        /// Returns the first list entry that matches by metadata, in list order. If the list
        /// contains this object, it matches itself through the reference check.
        /// </summary>
        public Reconstruction FindIdenticalReconstructionByMetaData(List<Reconstruction> recList)
        {
            if (recList == null)
                return null;
            foreach (Reconstruction r in recList)
            {
                if (IsIdenticalByMetaData(r))
                    return r;
            }
            return null;
        }

        public void DeleteSupports()
        {
            // Iterates over a copy so the support collection can change while each support is
            // removed through the nesting.
            foreach (Support s in new List<Support>(Supports))
            {
                Nesting.RemoveSupport(s);
                // Consistency check: a support still in the local list after removal is reported
                // without rethrowing and then dropped directly, so the list is empty afterwards.
                if (m_Supports.Contains(s))
                {
                    ErrorReporting.HandleException(new Exception("Nesting.RemoveSupport did not correctly cleanup support, probably inconsistency of changed Support part"), true);
                    m_Supports.Remove(s);
                }
            }
        }

        /// <summary>
        /// Cheap comparisons run first: triangle and vertex counts, then the construction GUID.
        /// Stabilizers match only other stabilizers and compare their wrapped reconstructions
        /// recursively; two null wrapped reconstructions count as equal.
        /// </summary>
        public bool IsIdenticalByMetaData(Reconstruction rec)
        {
            if (ReferenceEquals(this, rec))
                return true;
            if (rec == null)
                return false;
            if (rec.TriangleCount != TriangleCount || rec.VertexCount != VertexCount)
                return false;
            if (rec.NestingConstructionGUID != NestingConstructionGUID)
                return false;
            if (this is Stabilizer)
            {
                if (!(rec is Stabilizer))
                    return false;
                Reconstruction own = (this as Stabilizer).Reconstruction;
                Reconstruction other = (rec as Stabilizer).Reconstruction;
                if (own == null)
                    return other == null;
                return own.IsIdenticalByMetaData(other);
            }
            if (rec is Stabilizer)
                return false;

            // Parts are compared pairwise by index, so the same parts in a different order do not
            // match.
            int count = m_Parts == null ? 0 : m_Parts.Count;
            int otherCount = rec.m_Parts == null ? 0 : rec.m_Parts.Count;
            if (count != otherCount)
                return false;

            // A match needs both a source and a time. A save file name or a project dir and name
            // supply both, a queue file name supplies only the source, and a processor date/time
            // supplies only the time. Example: parts whose only metadata is an equal queue file
            // name give sourceMatched true and timeMatched false, so the result is false.
            bool sourceMatched = false;
            bool timeMatched = false;
            for (int i = 0; i < count; i++)
            {
                Part p = m_Parts[i];
                Part q = rec.m_Parts[i];
                if (p.surfaceType != q.surfaceType || p.SubObjectID != q.SubObjectID)
                    return false;
                // Each field is compared only when this object's part has it set. A value present
                // on the other part alone does not cause a mismatch.
                if (p.saveFileName != null)
                {
                    if (p.saveFileName != q.saveFileName)
                        return false;
                    sourceMatched = true;
                    timeMatched = true;
                }
                if (p.projectDir != null && p.projectName != null)
                {
                    if (p.projectDir != q.projectDir || p.projectName != q.projectName)
                        return false;
                    sourceMatched = true;
                    timeMatched = true;
                }
                if (p.NestingQueueFileName != null)
                {
                    if (p.NestingQueueFileName != q.NestingQueueFileName)
                        return false;
                    sourceMatched = true;
                }
                if (p.NestingProcessorDateTime != null)
                {
                    if (p.NestingProcessorDateTime != q.NestingProcessorDateTime)
                        return false;
                    timeMatched = true;
                }
            }
            return timeMatched && sourceMatched;
        }

        /// <summary>
        /// Returns the first non-blank processor date/time across the parts in part order, or null
        /// when no part has one.
        /// </summary>
        public string NestingProcessorDateTime
        {
            get
            {
                if (m_Parts != null)
                {
                    foreach (Part p in m_Parts)
                    {
                        if (!string.IsNullOrWhiteSpace(p.NestingProcessorDateTime))
                            return p.NestingProcessorDateTime;
                    }
                }
                return null;
            }
        }

        protected PartOfProjectInfoCollection _ProjectInfosOnFileLoad;
        public PartOfProjectInfoCollection ProjectInfosOnFileLoad { get { return _ProjectInfosOnFileLoad; } set { _ProjectInfosOnFileLoad = value; } }
        /// <summary>
        /// Replaces the stored collection with one freshly parsed from this object's own mesh
        /// metadata.
        /// </summary>
        public void ParseProjectInfosFromFile()
        {
            _ProjectInfosOnFileLoad = ParseProjectInfosFromFile(this);
        }

        public bool NestingMatrixEquals(Matrix4 mat)
        {
            return NestingMatrixEquals(NestingMatrix, mat);
        }

        /// <summary>
        /// Matrices containing NaN or infinity never compare equal, not even to themselves.
        /// Otherwise elements are compared with a tolerance of 0.001.
        /// </summary>
        public static bool NestingMatrixEquals(Matrix4 m, Matrix4 n)
        {
            if (m.isNaN_Or_Infinity || n.isNaN_Or_Infinity)
                return false;
            return m.Equals(n, 0.001);
        }


        /// <summary>
        /// A null object gives an empty collection rather than null.
        /// </summary>
        public static PartOfProjectInfoCollection ParseProjectInfosFromFile(ViewerObject o)
        {
            if (o == null)
                return new PartOfProjectInfoCollection();
            Dictionary<int, PartOfProjectInfo> res = new Dictionary<int, PartOfProjectInfo>();
            foreach (KeyValuePair<string, string> pr in o.GetMeshDataAsStrings())
            {
                string name = pr.Key;
                if (name == "")
                    continue;
                int pos = name.IndexOf("SubObject_", StringComparison.OrdinalIgnoreCase);
                if (pos < 0)
                    continue; //skip meta data which doesn't start with "SubObject_"
                string value = pr.Value;
                // Keeps the text after the first "SubObject_" (10 characters) and trims it.
                name = name.Substring(pos + 10).Trim();
                if (value == "" || name == "")
                    continue;
                // Keys without a numeric suffix are all grouped under ID -1.
                int id = -1;
                // A suffix of up to three characters after the last underscore is read as the part
                // ID. Example: "SubObject_ToothColor_12" gives the name "ToothColor_12"; the
                // underscore sits at index 10 of 13, 10 >= 9 holds, so the key is stored as
                // "ToothColor" under ID 12.
                int idx = name.LastIndexOf('_');
                if (idx >= name.Length - 4)
                {
                    if (int.TryParse(name.Substring(idx + 1), out id))
                    {
                        name = name.Substring(0, idx);
                    }
                }
                if (value != "")
                {
                    PartOfProjectInfo po;
                    // One PartOfProjectInfo exists per ID. A repeated name for the same ID
                    // overwrites the earlier value.
                    if (res.ContainsKey(id))
                        po = res[id];
                    else
                    {
                        po = new PartOfProjectInfo();
                        res[id] = po;
                        po._Id = id;
                    }
                    po[name] = value;
                }
            }
            return new PartOfProjectInfoCollection(res);
        }
        protected List<MergedAttachment> m_MergedAttachmentsInLocalCS = null;
        /// <summary>
        /// Always returns a new list, empty when nothing is stored. With an identity world matrix
        /// the stored attachments are added as they are; otherwise each one is replaced by its
        /// transformed result.
        /// </summary>
        public List<MergedAttachment> MergedAttachmentsInGlobalCS
        {
            get
            {
                List<MergedAttachment> res = new List<MergedAttachment>();
                if (m_MergedAttachmentsInLocalCS == null)
                    return res;
                Matrix4 m = MatrixToWorld;
                if (m.isIdentity)
                    res.AddRange(m_MergedAttachmentsInLocalCS);
                else
                    foreach (MergedAttachment ma in m_MergedAttachmentsInLocalCS)
                        res.Add(ma.GetTransformed(m));
                return res;
            }
        }

        /// <summary>
        /// Returns an empty string unless the documentation setting is on and at least one text
        /// attachment has non-blank text.
        /// </summary>
        public string MergedAttachmentsGlobalAdditionalText
        {
            get
            {
                string ret = "";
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
                                // A text already contained anywhere in the joined string is not
                                // appended again, and entries are separated by "; ".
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
                            // The joined text is inserted into the translated preview format as
                            // its argument.
                            attTextList = DentalConfig.ConfigBase.Translation.StringFormat("Nesting.PreviewTextAttachmentText", attTextList);

                            ret += attTextList;
                        }

                    }
                }
                return ret;
            }

        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list through it. The result is empty
        /// rather than null when nothing is stored.
        /// </summary>
        public List<MergedAttachment> MergedAttachmentsInLocalCS
        {
            get
            {
                List<MergedAttachment> res = new List<MergedAttachment>();
                if (m_MergedAttachmentsInLocalCS == null)
                    return res;
                res.AddRange(m_MergedAttachmentsInLocalCS);
                return res;
            }
        }

        [NonSerialized]
        ViewerObject m_DistanceMarker = null;
        /// <summary>
        /// Not marked NonSerialized, unlike the marker object it describes.
        /// </summary>
        bool? m_DistanceMarkerIsGeneratedFromStoredCurves = null;
        /// <summary>
        /// True only when a marker exists, has at least one vertex and was built from stored
        /// curves.
        /// </summary>
        public bool IsDistanceMarkerIsGeneratedFromStoredCurves
        {
            get
            {
                return m_DistanceMarker != null && m_DistanceMarker.VertexCount > 0 && m_DistanceMarkerIsGeneratedFromStoredCurves == true;
            }
        }

        public ViewerObject DistanceMarker { get { return m_DistanceMarker; } }

        /// <summary>
        /// With an empty oriented box the base location is used. Otherwise the oriented box center
        /// is projected onto the plane built from the nesting's machine Z axis and the axis-aligned
        /// box center, which needs Nesting to be set.
        /// </summary>
        public override Vec3 Location
        {
            get
            {
                OBox3 ob = BoundingBoxO;
                if (ob.IsEmpty)
                    return base.Location;
                Vec3 v = ob.Center;
                //now modify it so it's on the machine axis.
                ABox3 b = BoundingBox;
                CPlane machineAxisCPlane = new CPlane(Nesting.MachineAxisZ, b.Center);
                v = machineAxisCPlane.projectPoint(v);
                return v;
            }
        }
        string _NestingConstructionGUID = null;
        public virtual string NestingConstructionGUID
        {
            // A stabilizer derives its GUID from its wrapped reconstruction on every read, as
            // "Stabilizer_" plus that GUID, and overwrites the cached value.
            get
            {
                if (this is Stabilizer)
                {
                    Reconstruction r = (this as Stabilizer).Reconstruction;
                    if (r != null)
                        _NestingConstructionGUID = "Stabilizer_" + r.NestingConstructionGUID;
                }
                if (_NestingConstructionGUID == null)
                {
                    // With sub-objects the first non-null indexed key wins; without them the
                    // single unindexed key is read.
                    int subObjectCount = GetMeshData_Int("SubObject_Count") ?? 0;
                    if (subObjectCount > 0)
                    {
                        for (int i = 0; i < subObjectCount; i++)
                        {
                            string rn = GetMeshData_String("SubObject_NestingConstructionGUID_" + i.ToString());
                            if (rn != null)
                            {
                                _NestingConstructionGUID = rn;
                                break;
                            }
                        }
                    }
                    else
                    {
                        string rn = GetMeshData_String("SubObject_NestingConstructionGUID");
                        if (rn != null)
                            _NestingConstructionGUID = rn;
                    }
                    // As a last resort the GUID is computed and assigned through the setter, which
                    // writes it back into the project infos and the mesh data so later reads find
                    // it there.
                    if (_NestingConstructionGUID == null)
                    {
                        string rn = Reconstruction.CalculateNestingConstructionGUID(_ProjectInfosOnFileLoad, FileName, false);
                        if (rn != null)
                            NestingConstructionGUID = rn;
                    }
                }
                return _NestingConstructionGUID;
            }
            // The setter propagates the value to every part in the loaded project infos and to the
            // indexed or unindexed mesh key, matching the layout the getter reads.
            set
            {
                _NestingConstructionGUID = value;
                if (_ProjectInfosOnFileLoad != null)
                {
                    foreach (int id in _ProjectInfosOnFileLoad.PartIDs)
                        _ProjectInfosOnFileLoad[id]["NestingConstructionGUID"] = value;
                }
                int subObjectCount = GetMeshData_Int("SubObject_Count") ?? 0;
                if (subObjectCount > 0)
                {
                    for (int i = 0; i < subObjectCount; i++)
                        SetMeshData_String("SubObject_NestingConstructionGUID_" + i.ToString(), value);
                }
                else
                    SetMeshData_String("SubObject_NestingConstructionGUID", value);
            }
        }

        /// <summary>
        /// Returns the first non-empty GUID in PartIDs order, or null when there is none or the
        /// collection is null.
        /// </summary>
        public static string GetExistingNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos)
        {
            if (_ProjectInfos == null)
                return null;

            foreach (int id in _ProjectInfos.PartIDs)
            {
                PartOfProjectInfo po = _ProjectInfos[id];
                string rn = null;
                if (po.TryGetValue("NestingConstructionGUID", ref rn) && rn != null && rn != "")
                    return rn;
            }
            return null;
        }


        public static string CalculateNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos, string fname, bool ignoreExisting)
        {
            return CalculateNestingConstructionGUID(_ProjectInfos, fname, ignoreExisting, null);
        }
        /// <summary>
        /// Unless ignoreExisting is set, a GUID already in the project infos is reused. Otherwise
        /// the result is the file name plus "_" plus a timestamp formatted as yyyy-MM-dd_HH-mm-ss.
        /// The timestamp is the explicit time if given, otherwise the last write time, and the
        /// current time when the file is missing or its time cannot be read.
        /// </summary>
        public static string CalculateNestingConstructionGUID(PartOfProjectInfoCollection _ProjectInfos, string fname, bool ignoreExisting, DateTime? timeInsteadOfFileTime)
        {
            string s = null;
            if (!ignoreExisting)
            {
                s = GetExistingNestingConstructionGUID(_ProjectInfos);
                if (s != null)
                    return s;
            }
            s = "";
            if (fname != null)
            {
                s = Path.GetFileName(fname);
                if (timeInsteadOfFileTime == null && !File.Exists(fname))
                    timeInsteadOfFileTime = DateTime.Now;

                if (timeInsteadOfFileTime == null)
                {
                    try
                    {
                        timeInsteadOfFileTime = File.GetLastWriteTime(fname);
                    }
                    catch (Exception )
                    {
                        timeInsteadOfFileTime = DateTime.Now;
                    }
                }
                //if the file time is not available, take current time, because we don't know what the correct switch time of the project file is.
                //this should not happen, because if the file doesnt exist, it should still be in a cache.

                s += "_" + timeInsteadOfFileTime.Value.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            }
            // A null file name leaves the string empty, so a new random GUID is used instead.
            if (s == null || s == "")
                s += Guid.NewGuid().ToString();
            return s;
        }

        public virtual void UpdateNameShort()
        {
            // Material block objects and their border dummies keep their own names and are left
            // unchanged.
            if (this is MaterialBlock || this is MaterialBlockBorderDummy || this is MaterialBlockBorderDummyTop)//name will be set to "Safety border" or "Safety border(top)" for dummy objects, so don't modify them with this routine!
                return;
            string s = Config.Translation["Nesting.Reconstruction"];
            List<string> dum = new List<string>();
            if (m_Parts != null && m_Parts.Count > 0)
            {

                List<ToothPartType> dnt = new List<ToothPartType>();
                foreach (Part p in m_Parts)
                {
                    // Bottom mill parts, BackFixed and UpDownFixed parts, and parts without a
                    // tooth part type are skipped, both for the type suffix and for the CAD
                    // display names.
                    if (p.IsBottomMillPart || p.surfaceType == DentalBaseDotNet.SurfaceType.BackFixed || p.surfaceType == DentalBaseDotNet.SurfaceType.UpDownFixed || p.ToothPartType == null)
                        continue;
                    ToothPartType t = p.ToothPartType.Value;
                    if (t != DentalData.ToothPartType.None && !dnt.Contains(t))
                        dnt.Add(t);

                    string s2 = GetMeshData_String("SubObject_MergedPartDisplayName_" + p.SubObjectID.ToString());
                    if (!string.IsNullOrWhiteSpace(s2) && !dum.Contains(s2))
                        dum.Add(s2);
                }
                // The suffix is added only when exactly one distinct tooth part type remains and
                // it has a translation. Two different types leave the bare name.
                if (dnt.Count == 1)
                {
                    string x = null;
                    if (ConfigBase.Translation.TryTranslate(dnt[0].ToString(), ref x))
                        s = s + " (" + x + ")";
                }
            }
            // When enabled, exactly one distinct CAD display name replaces the whole name,
            // including any tooth-type suffix added above.
            if (Config.ApplicationSettings.NestingReconstructionUseDisplayNameFromCAD && dum.Count == 1)
                s = Config.Translation["Nesting.Reconstruction"] + " (" + dum[0] + ")";
            NameShort = s;
        }
        public override string ToString()
        {
            return NameShort + " (Supports: " + Supports.Count.ToString() + "): " + base.ToString();
        }
        /// <summary>
        /// The marker timer and the distance marker are cleared for any removal event.
        /// Near-to-object markers are disposed only when this object itself is removed, and their
        /// dictionary is cleared rather than set to null.
        /// </summary>
        void Reconstruction_OnRemoveObjectFromViewer(ViewerObject obj)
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
            if (obj == this)
            {
                if (m_NearToObjectMarkers != null)
                {
                    foreach (NearToObjectMarker nm in m_NearToObjectMarkers.Values)
                        nm.Dispose();
                    m_NearToObjectMarkers.Clear();
                }
            }
            ClearFeatureLineVisualizer();
            HolderClampOpenArea_HideUIElements();
        }
        /// <summary>
        /// Releases the same UI helpers as viewer removal and also turns off part visualization.
        /// The near-object marker and original-object references are set to null, and the supports
        /// list is emptied before the base dispose.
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
                foreach (NearToObjectMarker nm in m_NearToObjectMarkers.Values)
                    nm.Dispose();
                m_NearToObjectMarkers = null;
            }
            if (m_Supports != null)
                m_Supports.Clear();
            base.Dispose(disposing);
            m_OriginalObjects = null;
        }

        List<string> _MaterialTypesFromProjectFile = null;
        List<ConstructionMaterial> _ConstructionMaterialTypesFromProjectFile = null;

        /// <summary>
        /// Sums the unit B axes of all parts, skipping zero and NaN/infinite axes, and normalizes
        /// the sum. Example: axes (0,0,2) and (0,3,0) give (0,0,1)+(0,1,0), normalized to about
        /// (0,0.707,0.707). No parts give the zero vector.
        /// </summary>
        public Vec3 EstimateMaterialBlockCenterDirectionForPlacementRoutines()
        {
            if (this.m_Parts == null || m_Parts.Count == 0)
                return Vec3.Zero;
            Vec3 pos = Vec3.Zero;

            foreach (Part p in m_Parts)
            {
                Vec3 v;
                v = p.axisB; if (v.isZeroVector) continue;
                v = p.axisB; if (v.isNaN_Or_Infinity) continue;
                v = p.axisB; pos += v.GetNormalized();
            }
            return pos.GetNormalized();
        }

        private WeakReference m_StabilizerRef = null;

        private List<AbrasiveProtectionCollider> _AbrasiveProtectionCollider = null;

        /// <summary>
        /// Minimum block distance is never below 0.3.
        /// </summary>
        private double m_BlockMinmumDistance = Math.Max(0.3, _VisibleSpacingTick);

        protected double m_BlockMaterialSpaceAngle = 10;

        private double m_ReconstructionMinimumDistance = 0.05;

        [NonSerialized]
        private DispatcherTimer _VisualizeMissingMaterial_TimeOff = null;

        [NonSerialized]
        private SortedDictionary<Reconstruction, NearToObjectMarker> m_NearToObjectMarkers = null;


        Nesting m_Nesting = null;
        public Nesting Nesting { get { return m_Nesting; } set { m_Nesting = value; } }


        /// <summary>
        /// Null when the hosting viewer is not a DentalData.Scene.
        /// </summary>
        public DentalData.Scene Scene
        {
            get
            {
                return Viewer as DentalData.Scene;
            }
        }


        /// <summary>
        /// A null move matrix is treated as identity. The error and best-fit arguments are not
        /// used.
        /// </summary>
        public void OnRegistrationEvent(Matrix4? currentMoveMatrix, double? error, bool? isBestFit)
        {
            catchApplyTransformationToMesh(this, currentMoveMatrix ?? Matrix4.Identity);
        }


        private Vec3? m_BridgeSplitterDirectionLocal = null;

        private string _ToothColorSelection = null;
        private string _ToothColor = null;

        [NonSerialized] //forgetting the screw channel should be no problem. it's just a visualization help, and the screw channel generatio routine will open again, without that feedback
        private Dictionary<int, KeyValuePair<int, bool>> _ToothIndexToImplantScrewChannel = null;

        [NonSerialized]
        private Dictionary<string, ViewerObject> m_FeatureLineVisualizer = null;

        [NonSerialized]
        private bool? _ShowFeatureLineVisualizer = null;

        /// <summary>
        /// This ensures that RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone will be executed
        /// directly after loading a reconstruction.
        /// 
        /// It's done separately from openmeshvisu-side of RecoverReconstructionMetaDataAfterLoadingFromSubObjects, because 
        /// Reconstruction objects may be gained from OpenMeshVisu::RecoverReconstructionMetaDataAndCombineReconstructions,
        /// where the sub objects are loaded with dedicated routines. 
        /// </summary>
        private bool? _RecoverReconstructionMetaDataAfterLoadingFromSubObjectsDone = null;
        /// <summary>
        /// Both metadata keys carry the "SubObject_" prefix that ParseProjectInfosFromFile filters
        /// on.
        /// </summary>
        protected const string MetaDataBeforeWriting_strNestingID = "SubObject_NID";
        private const string MetaDataBeforeWriting_strReco = "SubObject_ToothElement";

        [NonSerialized]
        private List<AngleObject> _AngleObjects = null;

        /// <summary>
        /// This indicates that for a specific type of reconstruction, the main axis orientation may not be corrected. Probably this is because it was very carefully
        /// matched to some milling material (i.e. block deposits).
        /// This was placed here for a fast reactivation for debugging intentions
        /// </summary>
        private bool? _ShowMainAxisPropertyException = null;

        private string _NestingDataImportWarningString = null;
        private string _NestingDataImportInfo = null;
        private string _NestingDataImportType = null;

        [NonSerialized]
        private DentalBaseDotNet.ObjectPropertyVisualizationObject m_ObjectPropertyVisualizer;
        /// <summary>
        /// This is used to make fixed-position, high-precision, highly confident cutback/distance indication for certain types of inlay/preparations
        /// </summary>
        private bool? _SupportDisableSnapToBorder = null;

        [NonSerialized]
        private ulong _NestingHeightCache_LastChangedTIMEVALUE = 0;

        [NonSerialized]
        private bool? _UpdateDistanceMarkerForceUpdateSoon = null;
        [NonSerialized]
        private bool? _UpdateDistanceMarkerForceUpdateSoon_IncludeVisualizationUpdate = null;
        [NonSerialized]
        private DispatcherTimer _UpdateDistanceMarkerStateForceUpdateSoonTimer = null;
        private bool? _ShowDistanceMarker = null;
        [NonSerialized]
        protected List<ViewerObject> m_PartVisualizers = null;
        [NonSerialized]
        private List<HolderClampOpenAreaUIElement> m_HolderClampOpenArea_UIElements = null;
    }
}
