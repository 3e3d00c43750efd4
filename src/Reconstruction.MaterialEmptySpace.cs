/*
 * Keeps a nesting reconstruction's scale factor, material empty space, attached helper objects and
 * per-part metadata consistent with the mesh metadata it writes alongside them. The scale factor
 * is stored both in a field and as "SubObject_*" mesh metadata, and SaveToFileWithoutScaling
 * undoes it on export. Material empty space settings come from nesting parameters, are clamped,
 * and are tracked through per-sub-object metadata keys so a later run can tell whether the blank's
 * default has changed. Geometry changes arrive through the OnApplyTransformationToMesh event wired
 * in ReconstructionRegisterEvents; they refresh part visualizers and the distance marker, and
 * queue support updates on the Nesting. After deserialization the handlers are rewired, stale
 * state is dropped and stored part data is normalized before the object is used again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.Serialization;

using DentalBaseDotNet;
using DentalData;
using DentalConfig;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {


        #region IsConnectable & IsInCNCFile

        /// <summary>
        /// Nullable flag that starts as false rather than null.
        /// </summary>
        private bool? _IsConnectionForbidden = false;

        /// <summary>
        /// Starts at -1, meaning no ID has been assigned for the written file yet.
        /// </summary>
        public int _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;

        #endregion

        #region Scaling

        /// <summary>
        /// Absolute scale factor already applied to the mesh; 1.0 means unscaled. It is changed
        /// only through ScaleAbsolute or __ScaleFactorCurrentlySetValueWithoutScaling.
        /// </summary>
        private double _ScaleFactorCurrently = 1.0;

        /// <summary>
        /// Nesting size caches start as NaN and are excluded from serialization, so a deserialized
        /// object starts again from NaN.
        /// </summary>
        [NonSerialized]
        private double _NestingWidthMaxCache = double.NaN;
        [NonSerialized]
        private double _NestingWidthMinCache = double.NaN;
        [NonSerialized]
        private double _NestingHeightCache = double.NaN;

        /// <summary>
        /// Starts as Vec3.NaN, meaning no axis has been set.
        /// </summary>
        private Vec3 m_RemoveReconstructionMaterialFromBlockAxis = Vec3.NaN;

        /// <summary>
        /// Returns the current Scalefactor.  Note
        /// that to modify this, the ScaleAbsolute() method has to
        /// be used.
        /// </summary>
        public double ScaleFactorCurrently
        {
            get { return _ScaleFactorCurrently; }
        }

        /// <summary>
        /// Converts a scale factor to a shrink percentage value
        /// </summary>
        /// <param name="scaleFactor"></param>
        /// <returns></returns>
        public static double ScaleFactorToShrinkPercentage(double scaleFactor)
        {
            // Zero or NaN would make 1/scaleFactor meaningless, so both map to a shrink of 0
            // percent.
            if (scaleFactor == 0 || double.IsNaN(scaleFactor))
                return 0;
            // Example: a factor of 1.25 gives (1 - 0.8) * 100 = 20 percent; a factor of 1 gives 0.
            return (1 - (1 / scaleFactor)) * 100;
        }

        /// <summary>
        /// Converts a shrink percentage value to a scale factor
        /// </summary>
        /// <param name="shrinkPercentage"></param>
        /// <returns></returns>
        public static double ShrinkPercentageToScaleFactor(double shrinkPercentage)
        {
            // Inverse of ScaleFactorToShrinkPercentage. Example: 20 percent gives 1 / 0.8 = 1.25.
            return 1 / (1 - (shrinkPercentage / 100));
        }

        /// <summary>
        /// Records a scale factor as already applied without touching the mesh. ScaleAbsolute uses
        /// it after it has scaled the geometry itself.
        /// </summary>
        public void __ScaleFactorCurrentlySetValueWithoutScaling(double sf)
        {
            // Accepted range is greater than 0.001 and at most 1000. Anything else, including NaN
            // and infinity, is reported and replaced by 1, so the stored factor is never invalid.
            if (double.IsNaN(sf) || double.IsInfinity(sf) || sf <= 0.001 || sf > 1000)
            {
                ErrorReporting.HandleException(new Exception("Nesting got invalid Scale Factor:" + sf.ToString()));
                sf = 1;
            }
            _ScaleFactorCurrently = sf;
            // The factor is also written as mesh metadata, together with the matching shrink
            // percentage, so both travel with the mesh data.
            SetMeshData_Double("SubObject_MaterialScaleFactor", sf);
            SetMeshData_Double("SubObject_MaterialShrinkPercentage", ScaleFactorToShrinkPercentage(sf));
        }

        /// <summary>
        /// Skaliert die Reconstruction relativ zum letzten. 
        /// </summary>
        /// <param name="scaleFactor"></param>
        public virtual void ScaleAbsolute(double scaleFactor)
        {
            // Invalid target factors, or a location that is NaN or infinite, leave mesh and factor
            // unchanged without any report.
            if (scaleFactor <= 0 || double.IsNaN(scaleFactor) || double.IsInfinity(scaleFactor) ||
                Location.isNaN_Or_Infinity)
                return;

            // The mesh already carries the current factor, so only the ratio is applied. Example:
            // current 1.25 and requested 1.5 give a relative factor of 1.2.
            double scaleFactorRelative = scaleFactor;
            double oldScaleFactor = ScaleFactorCurrently;
            // If the stored factor is unusable, the requested factor is applied as it is, as if
            // the mesh were unscaled.
            if (oldScaleFactor > 0 && !double.IsNaN(oldScaleFactor) && !double.IsInfinity(oldScaleFactor))
            {
                scaleFactorRelative /= oldScaleFactor;
            }

            // MaterialBlock and Stabilizer meshes are never rescaled; only their stored factor
            // changes in the next step.
            if (scaleFactorRelative != 1 && !(this is MaterialBlock) && !(this is Stabilizer))
                GreenBody.ScaleNestingPart(this, scaleFactorRelative);

            // The absolute factor is stored last, so the next call computes its ratio from this
            // value.
            __ScaleFactorCurrentlySetValueWithoutScaling(scaleFactor);
        }





        /// <summary>
        /// The material of the Reconstruction
        /// </summary>
        public List<ConstructionMaterial> MaterialTypesFromProjectFile
        {
            get
            {
                // Returns a new empty list when nothing was loaded, so callers never receive null.
                // Items added to that empty list are not kept.
                if (_ConstructionMaterialTypesFromProjectFile == null)
                    return new List<ConstructionMaterial>();
                return _ConstructionMaterialTypesFromProjectFile;
            }
        }


        #region Save

        /// <summary>
        /// Exports the mesh at its unscaled size by applying the inverse scale about Location.
        /// Example: a factor of 1.25 exports at 0.8. MaterialBlock, Stabilizer and factor 1 export
        /// with the identity matrix.
        /// </summary>
        public RetVal SaveToFileWithoutScaling(MeshFileFormat fmt, string fname)
        {
            Matrix4 mat = Matrix4.Identity;
            if (ScaleFactorCurrently > 0 && ScaleFactorCurrently != 1 && !(this is MaterialBlock) && !(this is Stabilizer))
                mat = Matrix4.Scaling(1 / ScaleFactorCurrently, this.Location);
            return SaveToFile(fmt, fname, mat);
        }

        #endregion

        #endregion






        #region Constructor / Dispose

        /// <summary>
        /// Erstellt eine neue Reconstruction, aus der Datei filename
        /// </summary>
        /// <param name="nesting"></param>
        /// <param name="fileName"></param>
        public Reconstruction(Nesting nesting, string fileName, bool addToViewer, MeshFileFormat fmt)
            : base((Viewer)nesting.Scene, fileName, addToViewer, false, fmt)
        {
            // Files with the .sdfa, .drmsdfa or .csdfa extension are rejected after loading. The
            // object is disposed before the exception so the loaded mesh is released.
            if (this.FileName != null)
                if (this.FileName.ToLowerInvariant().EndsWith(".sdfa") || this.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || this.FileName.ToLowerInvariant().EndsWith(".csdfa"))
                {
                    Dispose();
                    throw new Exception("Unsupported File Format");
                }

            // Sub-object count metadata is recapitulated before defaults are initialized.
            GreenBody.RecapitulateMissingSubObjectCount(this, true);

            m_Nesting = nesting;
            InitializeDefaults();
        }

        public Reconstruction(Nesting nesting, List<ViewerObject> objects)
            : base((Viewer)nesting.Scene)
        {
            #region check for forbidden cases

            // Every source object is checked before merging. Any of the three rejected extensions,
            // or a confidential object while the encrypted nesting format is unavailable, aborts
            // construction with an exception.
            if (objects != null)
            {
                foreach (ViewerObject origObject in objects)
                {
                    if (origObject.FileName != null)
                        if (origObject.FileName.ToLowerInvariant().EndsWith(".sdfa") || origObject.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || origObject.FileName.ToLowerInvariant().EndsWith(".csdfa"))
                        {
                            Dispose();
                            throw new Exception("Unsupported File Format");
                        }

                    if (origObject.IsConfidential && !Nesting.IsEncryptedNestingFileFormatAvailable)
                    {
                        throw new Exception("Unsupported File Format");
                    }
                }
            }

            #endregion

            m_Nesting = nesting;

            {
                // The source objects are merged into one mesh, which is taken over by SetMeshFrom
                // without copying (copyMesh false, deleteOldMesh true).
                ViewerObject vWork = GreenBody.MergeNestingParts(objects, false);
                if (vWork != null)
                {
                    SetMeshFrom(vWork, false, true);
                    vWork = null;
                }

                GreenBody.RecapitulateMissingSubObjectCount(this, true);

                InitializeDefaults();

                // Only a non-empty source list records original objects and extracts sub-object
                // parts; a null or empty list leaves OriginalObjects empty.
                if (objects != null && objects.Count > 0)
                {
                    int subObjectCount = 0;
                    foreach (ViewerObject vWork2 in objects)
                    {
                        // A source that declares a sub-object count contributes at least 1, and
                        // one without the metadata counts as 1.
                        int? subObjOfCopy = vWork2.GetMeshData_Int("SubObject_Count");
                        if (subObjOfCopy != null)
                            subObjectCount += Math.Max(subObjOfCopy.Value, 1);
                        else
                            subObjectCount++;
                    }

                    UpdateNameShort();

                    // A copy of the list is kept, so later changes to the caller's list do not
                    // affect OriginalObjects.
                    m_OriginalObjects = new List<ViewerObject>(objects);
                    
                    {
                        Reco_ExtractSubObjectParts(true);
                    }
                }


                // Part visualizers and the distance marker are refreshed once the parts exist, so
                // they reflect the merged mesh.
                UpdatePartVisualizers();
                UpdateDistanceMarkerState(false);
            }
        }

        #endregion


        #region catchApplyTransformationToMesh / Material Blank


        /// <summary>
        /// Starts at -1 and is excluded from serialization.
        /// </summary>
        [NonSerialized]
        public int _DistanceMarkerLastProblemCount = -1;


        /// <summary>
        /// Handler for OnApplyTransformationToMesh, subscribed in ReconstructionRegisterEvents.
        /// Zero and identity matrices mean nothing moved, so no refresh runs.
        /// </summary>
        private void catchApplyTransformationToMesh(ViewerObject v, Matrix4 mat)
        {
            if (mat.isZero || mat.isIdentity)
                return;

            ClearSurfaceVisualizationModeIfNeeded(false);

            // Sub-object parts are extracted again first, because the visualizer and distance
            // marker updates below depend on part data that matches the moved mesh.
            Reco_ExtractSubObjectParts(false);
            if (m_DistanceMarker != null)
            {
                // The distance marker is moved by this object's MatrixToWorld, not by the incoming
                // matrix.
                m_DistanceMarker.ApplyTransformationToMeshRelative(MatrixToWorld);
            }       
            UpdatePartVisualizers();
            UpdateVisualizers();

            UpdateDistanceMarkerState(false);
            UpdateSupportMovement();

            // Assumption: Material Blocks never move.  As such, they should
            // never have to update supports.
            if (!mat.isAlmostEqual_SinglePrecision(Matrix4.Identity) && !(this is FixedReconstructions))
            {
                // Supports are queued for update only when the matrix differs from identity in
                // single precision, the object is not a FixedReconstructions, is connectable, has
                // a Nesting and is added to it.
                if (IsConnectable && this.Nesting != null)
                {
                    if (IsAddedToNesting)
                    {
                        this.Nesting.UpdateSupportsEnqueue(this, false);
                    }
                }
            }
        }


        #region MaterialBlockMinDist

        /// <summary>
        /// Returns a list of all original objects of the Reconstructions.
        /// </summary>
        [NonSerialized()]
        private List<ViewerObject> m_OriginalObjects = new List<ViewerObject>();

        /// <summary>
        /// Returns a copy, so callers cannot add to or remove from the internal list.
        /// </summary>
        public List<ViewerObject> OriginalObjects
        {
            get
            {
                return new List<ViewerObject>(m_OriginalObjects); ;
            }
        }


        #endregion

        #endregion

        #region Supports

        /// <summary>
        /// Supports of this reconstruction. Disposed entries are removed after deserialization.
        /// </summary>
        private List<Support> m_Supports = new List<Support>();

        #endregion

        #region Parts
        
        /// <summary>
        /// Per-part records of the reconstruction. Entries are read, changed and stored back by
        /// index throughout this class.
        /// </summary>
        private List<Part> m_Parts = new List<Part>();

        #endregion

        #region Stabilizer

        /// <summary>
        /// Held through a WeakReference, so the stabilizer can be collected without this object
        /// keeping it alive.
        /// </summary>
        public Stabilizer Stabilizer
        {
            get
            {
                if (m_StabilizerRef == null)
                    return null;

                // A target that is gone, of another type, disposed or without triangles is
                // reported as no stabilizer.
                if (!(m_StabilizerRef.Target is Stabilizer) || ((Stabilizer)m_StabilizerRef.Target).IsDisposedViewerObject || ((Stabilizer)m_StabilizerRef.Target).TriangleCount == 0)
                    return null;

                return (Stabilizer)m_StabilizerRef.Target;
            }
            set
            {
                // Read before assignment, so clearing an already invalid reference does not
                // trigger a marker update.
                bool hadStabilizer = Stabilizer != null;

                if (value == null)
                    m_StabilizerRef = null;
                else
                    m_StabilizerRef = new WeakReference(value);

                // The distance marker is refreshed when a stabilizer is set, or when a valid one
                // is cleared.
                if (value != null || (hadStabilizer && value == null))
                {
                    UpdateDistanceMarkerState(false);
                }
            }
        }
        #endregion

        #region AbrasiveProtectionCollider

        public IReadOnlyList<AbrasiveProtectionCollider> AbrasiveProtectionCollider
        {
            get
            {
                // Returns a new empty list when none exist, so callers never receive null.
                if (_AbrasiveProtectionCollider == null)
                    return new List<AbrasiveProtectionCollider>();

                return _AbrasiveProtectionCollider;
            }
        }

        /// <summary>
        /// Null is ignored and duplicates are not added. The back-reference on the collider is set
        /// even when it was already in the list.
        /// </summary>
        public void AddAbrasiveProtectionCollider(AbrasiveProtectionCollider col)
        {
            if (col == null)
                return;

            if (_AbrasiveProtectionCollider == null)
                _AbrasiveProtectionCollider = new List<AbrasiveProtectionCollider>();

            if (!_AbrasiveProtectionCollider.Contains(col))
                _AbrasiveProtectionCollider.Add(col);

            col.Reconstruction = this;
        }

        public bool RemoveAbrasiveProtectionCollider(AbrasiveProtectionCollider col)
        {
            if (_AbrasiveProtectionCollider == null)
                return false;

            // Returns false when the list was never created or did not contain the collider.
            return _AbrasiveProtectionCollider.Remove(col);
        }

        public void RemoveAbrasiveProtectionColliderAll()
        {
            if (_AbrasiveProtectionCollider == null)
                return;

            // Drops the whole list; the getter then returns an empty list again.
            _AbrasiveProtectionCollider = null;
        }
        #endregion

        #region HolderClampOpenArea

        /// <summary>
        /// Feature labels and metadata key names used to mark holder clamp open areas in the mesh.
        /// They are readonly per-instance values.
        /// </summary>
        public readonly FeatureLabel HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel = FeatureLabel.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea;
        public readonly FeatureLabel HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_RestrictedByStartAndEndPoint = FeatureLabel.HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_RestrictedByStartAndEndPoint;
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea";
        public readonly string HolderClampOpenArea_UsedInReconstruction_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction";
        public readonly string HolderClampOpenArea_UsedInReconstructionID_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstructionID";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_StartPoint";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_EndPoint";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_StartAngle";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_EndAngle";

        #endregion

        #region MaterialEmtpySpace (StampOut)

        /// <summary>
        /// Default material empty space. With a virtual gingiva design, the nesting's
        /// virtual-gingiva parameter replaces the plain one, but only when it is a number greater
        /// than zero.
        /// </summary>
        public double BlockMinmumDistanceMaterialDefault
        {
            get
            {
                double bmdmDefault = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace);

                if (HasVirtualGingivaDesign)
                {
                    double bmdmDefaultVG = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceIfVirtualGingivaExists);
                    if (!double.IsNaN(bmdmDefaultVG) && bmdmDefaultVG > 0)
                    {
                        bmdmDefault = bmdmDefaultVG;
                    }
                }

                return bmdmDefault;
            }
        }

        public double BlockMinmumDistance
        {
            get
            {
                return m_BlockMinmumDistance;
            }
        }

        public double BlockMaterialSpaceAngle
        {
            get
            {
                return m_BlockMaterialSpaceAngle;
            }
        }

        public double ReconstructionMinimumDistance
        {
            get
            {
                return m_ReconstructionMinimumDistance;
            }
        }

        /// <summary>
        /// Resets angle and distances to the nesting defaults; block and reconstruction minimum
        /// distance always get the same value.
        /// </summary>
        public virtual void ForceMaterialEmptySpaceToDefaults(bool alsoClearMetaData)
        { 
            m_BlockMaterialSpaceAngle = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceAngle);
            double prd = (BlockMinmumDistanceMaterialDefault);
            m_BlockMinmumDistance = prd;
            m_ReconstructionMinimumDistance = m_BlockMinmumDistance;


            // Clears every per-object and per-sub-object override and records the default used now
            // under the "BlankDefault" keys.
            // ForceMaterialEmptySpaceToDefaultsButOnlyIfBlankSettingsParameterChanged later
            // compares against these keys.
            if (alsoClearMetaData)
            {
                SetMeshData_Double("SubObject_MaterialStampOutDistance", null);

                int? subPartCount = GetMeshData_Int("SubObject_Count");

                SetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault", prd);

                // A missing or zero sub-object count writes only the object-level keys.
                if (subPartCount != null && subPartCount.Value > 0)
                    for (int subObjectID = 0; subObjectID < subPartCount.Value; subObjectID++)
                    {
                        SetMeshData_Double("SubObject_MaterialStampOutDistance_" + subObjectID.ToString(), null);
                        SetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault_" + subObjectID.ToString(), prd);
                    }
            }

            // Clamping runs last, so the defaults just set are kept inside the allowed range.
            this.ClampMaterialEmptySpaceToAllowedRange();
        }

        /// <summary>
        /// Returns null when nothing can be checked: no nesting, no material block or an empty one,
        /// an object already in a CNC file, or an unusable default. Returns true when the defaults
        /// were reapplied and false when nothing changed.
        /// </summary>
        public virtual bool? ForceMaterialEmptySpaceToDefaultsButOnlyIfBlankSettingsParameterChanged(bool setToCurrentNestingParmetersInsteadOfMaterialParametersInCaseOfUpdateIsRequired)
        {
            if (this.Nesting == null || (this.Nesting.MaterialBlock == null) || this.Nesting.MaterialBlock.TriangleCount == 0)
                return null;

            {
                bool? isInCNCFile = this.IsInCNCFile;
                if (isInCNCFile.GetValueOrDefault(false))
                    return null;
            }

            double bmdmDefault = BlockMinmumDistanceMaterialDefault;

            if (double.IsNaN(bmdmDefault) || bmdmDefault <= 0)
                return null;

            double bmdmDefaultS = 0;

            {
                // The recorded default is taken from the first sub-object with a positive value.
                // Zero, missing and NaN entries are skipped.
                int? subPartCount = GetMeshData_Int("SubObject_Count");

                if (subPartCount != null && subPartCount.Value > 0)
                    for (int subObjectID = 0; subObjectID < subPartCount.Value; subObjectID++)
                    {
                        double? bmdum = GetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault_" + subObjectID.ToString()).GetValueOrDefault(0);

                        if (!double.IsNaN(bmdum.Value) && bmdum.Value > 0)
                        {
                            bmdmDefaultS = bmdum.Value;
                            break;
                        }
                    }
            }

            // Falls back to the object-level recorded default when no sub-object holds one.
            if (bmdmDefaultS == 0)
            {
                double? bmdum = GetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault").GetValueOrDefault(0);

                if (!double.IsNaN(bmdum.Value) && bmdum.Value > 0)
                {
                    bmdmDefaultS = bmdum.Value;
                }
            }

            // Resets when no default was recorded, or when it differs from the current one by 0.1
            // or more. Example: recorded 0.3 and current 0.45 differ by 0.15 and reset; 0.3 and
            // 0.35 do not. Because of short-circuit evaluation,
            // ClampMaterialEmptySpaceToAllowedRange only runs, and may change values, when the
            // earlier tests pass; a true result from it also forces the reset.
            if (double.IsNaN(bmdmDefaultS) || bmdmDefaultS <= 0 || Math.Abs(bmdmDefault - bmdmDefaultS) >= 0.1 || this.ClampMaterialEmptySpaceToAllowedRange())
            {
                this.ForceMaterialEmptySpaceToDefaults(true);

                if (m_DistanceMarker != null)
                    UpdateDistanceMarkerState(true);

                // After a reset the written status is invalidated, and supports are queued only
                // when there are any.
                this.Nesting.NestingInvalidateWrittenStatus();
                if (Supports.Count > 0)
                    this.Nesting.UpdateSupportsEnqueue(this, false);

                return true;
            }


            return false;
        }

        public bool SetMaterialEmptySpace(double materialSpace, double materialSpaceAngle)
        {
            // For non-block objects with a virtual gingiva design, the requested space is raised
            // to the slider minimum. Example: minimum 0.5 and requested 0.3 store 0.5.
            if (HasVirtualGingivaDesign && !(this is MaterialBlock))
            {
                double bmdmDefaultVG = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                if (!double.IsNaN(bmdmDefaultVG) && materialSpace < bmdmDefaultVG)
                {
                    materialSpace = bmdmDefaultVG;
                }
            }

            // Nothing is updated when all three values already match, so repeated calls with the
            // same values cause no marker refresh and no support update.
            if (m_BlockMinmumDistance != materialSpace ||
                m_ReconstructionMinimumDistance != materialSpace ||
                materialSpaceAngle != m_BlockMaterialSpaceAngle)
            {
                m_BlockMinmumDistance = materialSpace;
                m_ReconstructionMinimumDistance = materialSpace;

                m_BlockMaterialSpaceAngle = materialSpaceAngle;

                if (m_DistanceMarker != null)
                    UpdateDistanceMarkerState(true);

                if (Supports.Count > 0)
                {
                    // Objects already written to a CNC file keep their supports; only the stored
                    // values change.
                    if (!IsInCNCFile.GetValueOrDefault(false))
                    {
                        this.Nesting.UpdateSupportsEnqueue(this, false);
                    }
                }
            }

            // Always returns true, whether or not anything changed.
            return true;
        }

        #endregion

        #region Events

        /// <summary>
        /// Every handler is removed before it is added again, so repeated calls with true never
        /// subscribe twice. A call with false leaves all of them detached.
        /// </summary>
        public void ReconstructionRegisterEvents(bool onOff)
        {
            OnRemoveObjectFromViewer -= Reconstruction_OnRemoveObjectFromViewer;
            GetContextMenuStripContent -= Reconstruction_GetContextMenuStripContentEvent;
            OnApplyTransformationToMesh -= catchApplyTransformationToMesh;
            OnMeshChanged -= UpdatePartVisualizers_OnMeshChangedEvent;
            OnVisibilityChanged -= UpdatePartVisualizers_OnVisibilityChanged;

            if (onOff)
            {
                OnApplyTransformationToMesh += catchApplyTransformationToMesh;
                // Stabilizers get no context menu entries from this class.
                if (!(this is Stabilizer))
                    GetContextMenuStripContent += Reconstruction_GetContextMenuStripContentEvent;
                OnVisibilityChanged += UpdatePartVisualizers_OnVisibilityChanged;
                OnMeshChanged += UpdatePartVisualizers_OnMeshChangedEvent;
                OnRemoveObjectFromViewer += Reconstruction_OnRemoveObjectFromViewer;
            }

            OnMouseEnterObject -= Reconstruction_OnMouseEnterObject;
            if (onOff)
                OnMouseEnterObject += Reconstruction_OnMouseEnterObject;

            OnMouseLeaveObject -= Reconstruction_OnMouseLeaveObject;
            if (onOff)
                OnMouseLeaveObject += Reconstruction_OnMouseLeaveObject;
        }

        #endregion

        /// <summary>
        /// Reassigns bridge element indices on parts. It returns true only when it changed
        /// something, and in that case it has already initialized the screw channel map.
        /// </summary>
        private bool ElementIndexInBridgeWorkaroundFix()
        {
            if (m_Parts == null || m_Parts.Count == 0)
                return false;

            bool changed = false;

            Dictionary<int, int> toothToElementIndex = new Dictionary<int, int>();
            HashSet<int> elementIndicesExisting = new HashSet<int>();

            for (int i = 0; i < m_Parts.Count; i++)
            {
                Part p = m_Parts[i];

                // Only iCoDiagnosisAbutment parts are checked for index 0 or 1 and for duplicates.
                if (p.surfaceType == SurfaceType.iCoDiagnosisAbutment)
                {
                    if (ToothSorter.VALID_TOOTH_NUMBER(p.ToothNumber))
                    {
                        if (p.ElementIndexInBridge == 0 || p.ElementIndexInBridge == 1)
                        {
                            // The screw channel metadata key is per sub-object; a value greater
                            // than 0 marks an abutment carrying a screw channel for the part above
                            // it.
                            int? screwChannelType = this.GetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + p.SubObjectID);
                            if (screwChannelType.GetValueOrDefault(0) > 0)
                            {
                                int elIndex = -1;
                                changed = true;

                                // Takes the first positive index of any part with the same tooth
                                // number; this can be the part itself when its index is 1.
                                for (int i2 = 0; i2 < m_Parts.Count; i2++)
                                {
                                    if (m_Parts[i2].ToothNumber == p.ToothNumber)
                                    {
                                        if (m_Parts[i2].ElementIndexInBridge > 0)
                                        {
                                            elIndex = m_Parts[i2].ElementIndexInBridge;
                                            break;
                                        }
                                    }
                                }

                                if (elIndex <= 0)
                                {
                                    // No match: a new index one above the highest is used, with
                                    // indices below 1 counted as 1. Example: indices 0, 2 and 3
                                    // give 4.
                                    elIndex = m_Parts.Max((p2) => Math.Max(p2.ElementIndexInBridge, 1)) + 1;
                                }

                                if (elIndex > 0)
                                {
                                    p.ElementIndexInBridge = elIndex;
                                    m_Parts[i] = p;

                                    toothToElementIndex[p.ToothNumber] = elIndex;

                                    // Reassigned parts skip the duplicate check below, because
                                    // their index was just chosen.
                                    continue;
                                }
                            }
                        }
                    }

                    // Two iCoDiagnosisAbutment parts sharing an index also mark the list as
                    // changed.
                    if (elementIndicesExisting.Contains(p.ElementIndexInBridge))
                    {
                        changed = true;
                    }
                    elementIndicesExisting.Add(p.ElementIndexInBridge);
                }

                // Implant abutments with a valid tooth and a positive index supply the
                // tooth-to-index map used in the second pass.
                if (ToothSorter.VALID_TOOTH_NUMBER(p.ToothNumber) && p.ElementIndexInBridge > 0 && 
                    p.surfaceType == SurfaceType.ImplantAbutment
                )
                {
                    toothToElementIndex[p.ToothNumber] = p.ElementIndexInBridge;
                }
            }


            if (!changed)
                return false;


            // Second pass: diagnosis and anatomic abutments take the index mapped for their tooth.
            // Parts on teeth without a mapping keep their index.
            for (int i = 0; i < m_Parts.Count; i++)
            {
                Part p = m_Parts[i];

                if (p.surfaceType == SurfaceType.iCoDiagnosisAbutment ||
                    p.surfaceType == SurfaceType.ImplantAbutmentAnatomic ||
                    p.surfaceType == SurfaceType.ImplantAbutmentAnatomicNoAxis
                )
                {
                    if (toothToElementIndex.ContainsKey(p.ToothNumber))
                    {
                        p.ElementIndexInBridge = toothToElementIndex[p.ToothNumber];
                    }
                }

                m_Parts[i] = p;
            }


            // The screw channel map is initialized here because the element indices it depends on
            // may have changed.
            _ToothIndexToImplantScrewChannelInitIfRequired();

            return true;
        }

        /// <summary>
        /// For implant abutments, rechecks the stored "with interface" flag once per sub-object
        /// when the application setting enables it and construction info import metadata exists.
        /// </summary>
        private void ConstructionInfoDataImporterFix()
        {

            if (m_Parts == null || m_Parts.Count == 0)
                return;

            for (int i = 0; i < m_Parts.Count; i++)
            {
                Part p = m_Parts[i];

                if (
                    p.surfaceType == SurfaceType.ImplantAbutment
                    && Config.ApplicationSettings.NestingDataImportFromConstructionInfoHealImplantLibraryEntryWithInterfaceIssueThatMayHaveExistedInDataSince2014To2022
                    )
                {
                    int? abutmentWithInterface = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + p.SubObjectID);
                    // Missing flags read as -1 and are skipped.
                    if (abutmentWithInterface.GetValueOrDefault(-1) >= 0)
                    {
                        string actionPerformed = GetMeshData_String("SubObject_ConstructionInfoImport_" + p.SubObjectID);
                        if (!string.IsNullOrWhiteSpace(actionPerformed))
                        {
                            // Partially reverted, we still need to run the importer on already nested files
                            // because the importer was already been run at some point with the bug present and that
                            // means, file MAY be partially broken here.
                            // In our system we assume, 2D files were partitially broken during construction info import if
                            // the ImportedEntryWithInterfaceOrUnknownPartIndexValue is different than LibraryEntry with Interface

                            int? actionPerformedFixed = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID);

                            // Alternative with 1, use 1 insteat of true to identify that it was fixed (from earlier perpective)
                            if (actionPerformedFixed.GetValueOrDefault(-1) < 0)
                                if (String.Equals(GetMeshData_String("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID), "1"))
                                    actionPerformedFixed = 1;

                            // Runs only when the per-sub-object marker is not yet 1, and only for
                            // flags of 0 or 1.
                            if (actionPerformedFixed == null || actionPerformedFixed.Value < 1)
                                if (abutmentWithInterface == 0 || abutmentWithInterface == 1)
                                {
                                    // The flag is inverted first. If the implant descriptor
                                    // resolves to a config, the config's SelectedIsWithInterface
                                    // decides instead, with anything other than false meaning 1.
                                    // Example: flag 0 with no descriptor becomes 1.
                                    int fixedValue = abutmentWithInterface.Value;
                                    if (abutmentWithInterface == 0)
                                        abutmentWithInterface = 1;
                                    else
                                        abutmentWithInterface = 0;

                                    string libraryEntryID = GetMeshData_String("SubObject_ImplantDescriptor_" + p.SubObjectID);
                                    if (libraryEntryID != null)
                                    {
                                        ImplantConfig ic = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(libraryEntryID);
                                        if (ic != null)
                                        {
                                            abutmentWithInterface = ic.SelectedIsWithInterface != false ? 1 : 0;
                                        }
                                    }
                                    // The flag is written and a session event is logged only when
                                    // the result differs from the stored value. The marker is
                                    // written in any case, so the check does not run again for
                                    // this sub-object.
                                    if (fixedValue != abutmentWithInterface.Value)
                                    {
                                        DentalConfig.ErrorReporting.AddSessionEvent("Nesting.Reconstruction.ConstructionInfoDataImporterFix.SubObject_ImplantLibraryEntryWithInterfaceFix(OldValue=" + fixedValue + ", NewValue=" + abutmentWithInterface.Value + ")");

                                        this.SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + p.SubObjectID, abutmentWithInterface.Value);
                                    }
                                    this.SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID, 1);
                                }
                        }
                    }
                }
            }
        }

        #region IsConfidential Extensions

        /// <summary>
        /// Marks the object confidential when the application setting forces it for all, or when
        /// any save file name has a confidential extension. An object that is already confidential
        /// is left alone.
        /// </summary>
        internal virtual void IsConfidentialSetActivateByInputDataIfRequired()
        {
            if (!this.IsConfidential)
            {
                if (Config.ApplicationSettings.NestingForceConfidentialFlagForAll)
                {
                    this.IsConfidentialActivateNow();
                }
                else
                {
                    List<string> fns = SaveFileNames;
                    if (fns != null && fns.Count > 0)
                    {
                        foreach (string fn in fns)
                        {
                            if (ViewerObject.HasConfidentialFileNameExtension(fn))
                            {
                                this.IsConfidentialActivateNow();
                                break;
                            }
                        }
                    }
                }
            }
        }

        public virtual bool IsNestingQueueForbiddenDueToConfidentialReasons
        {
            get
            {
                return
                    IsNestingQueueForbiddenDueToConfidentialReasonsForObject(this);
            }
        }

        /// <summary>
        /// Objects that are null or without vertices are never forbidden. Confidential or
        /// forged-mesh-only objects are forbidden when the encrypted format is unavailable. When it
        /// is available, they are still forbidden unless they have a virtual gingiva design or a
        /// part of type DesignAreaBonded or SupraStructureBonded.
        /// </summary>
        private static bool IsNestingQueueForbiddenDueToConfidentialReasonsForObject(Reconstruction rec)
        {
            if (rec != null && rec.VertexCount > 0)
            {
                if (rec.OutputAsForgedMeshOnly || rec.IsConfidential)
                {
                    if (!Nesting.IsEncryptedNestingFileFormatAvailable)
                        return true;
                    else if (!rec.HasVirtualGingivaDesign &&
                        !rec.PartsInGlobalCS.Any((p) => p.ToothPartType == ToothPartType.DesignAreaBonded || p.ToothPartType == ToothPartType.SupraStructureBonded)
                    )
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return false;
        }
        #endregion



        /// If the user renames a file, this is reflected here.
        public string NestingQueueFileNameFromMeshData
        {
            get
            {
                // Starts from the object-level name and compares it with every sub-object name.
                // The first non-empty name is adopted when none is set yet, and any mismatch
                // yields null. Example: sub-objects "a" and "a" give "a", while "a" and "b" give
                // null.
                string fileName = this.GetMeshData_String("SubObject_NestingQueueFileName");
                int objectCount = this.GetMeshData_Int("SubObject_Count").GetValueOrDefault(-1);
                if (objectCount > 0)
                {
                    for (int o = 0; o < objectCount; o++)
                    {
                        string fileNameNew = this.GetMeshData_String("SubObject_NestingQueueFileName_" + o.ToString());
                        if (fileNameNew != null && fileNameNew != "")
                        {
                            if (fileName == null || fileName == "")
                            {
                                fileName = fileNameNew;
                            }
                            else if (fileName != fileNameNew)                            
                            {
                                fileName = null;
                                break;
                            }
                        }
                    }
                }
                return fileName;
            }
            set
            {
                // The same name is written to the object-level key, each sub-object key and each
                // part, so the getter finds no conflict afterwards.
                this.SetMeshData_String("SubObject_NestingQueueFileName", value);

                int objectCount = this.GetMeshData_Int("SubObject_Count").GetValueOrDefault(-1);
                if (objectCount > 0)
                {
                    for (int o = 0; o < objectCount; o++)
                    {
                        this.SetMeshData_String("SubObject_NestingQueueFileName_" + o.ToString(), value);
                    }
                }

                if (m_Parts != null)
                {
                    for (int i = 0; i < m_Parts.Count; i++)
                    {
                        Part p = m_Parts[i];
                        p.NestingQueueFileName = value;
                        m_Parts[i] = p;
                    }
                }
            }
        }

        

        /// The filename of the loaded or created Reconstruction
        public override string FileName
        {
            get
            {
                // MaterialBlock and Stabilizer always use the base file name. Other objects fall
                // back to the nesting queue name from mesh data when the base name is null or
                // empty.
                if (this is MaterialBlock || this is Stabilizer)
                {
                    return base.FileName;
                }

                string fileName = base.FileName;
                if (fileName == null || fileName == "")
                {
                    return NestingQueueFileNameFromMeshData;
                }
                return fileName;
            }
            set
            {
                base.FileName = value;
            }
        }



        
        


        /// <summary>
        /// Runs after deserialization. Events are wired again first, and the distance marker is
        /// disposed and set to null so it is not reused.
        /// </summary>
        [OnDeserialized]
        void OnReconstructionDeserialized(StreamingContext context)
        {
            ReconstructionRegisterEvents(true);

            if (m_DistanceMarker != null)
            {
                    m_DistanceMarker.Dispose();
                    m_DistanceMarker = null;
            }


            // An older material list is converted into ConstructionMaterial entries, but only when
            // the new list is still null.
            if (this._MaterialTypesFromProjectFile != null && this._ConstructionMaterialTypesFromProjectFile == null)
            {
                this._ConstructionMaterialTypesFromProjectFile = new List<ConstructionMaterial>();
                foreach (var m in _MaterialTypesFromProjectFile)
                {
                    this._ConstructionMaterialTypesFromProjectFile.Add(new ConstructionMaterial(m, m, null, null));
                }
            }

            if (m_Supports != null)
            {
                // Iterates over a copy, because removing from m_Supports while enumerating it
                // would throw.
                foreach (Support so in new List<Support>(m_Supports))
                {
                    if (so.IsDisposedViewerObject)
                    {
                        m_Supports.Remove(so);
                    }
                }
            }

            // Element indices are corrected before the importer check. When they were corrected,
            // the screw channel map was already initialized and is not built again here.
            bool elInBridgeWorkaroundCorrectionRequired = ElementIndexInBridgeWorkaroundFix();
            ConstructionInfoDataImporterFix();


            if (!elInBridgeWorkaroundCorrectionRequired)
            {
                if (m_Parts != null && m_Parts.Count > 0 && _ToothIndexToImplantScrewChannel == null)
                {
                    _ToothIndexToImplantScrewChannelInitIfRequired();
                }
            }

            // Confidentiality is evaluated last, after file names and parts are in their final
            // state.
            IsConfidentialSetActivateByInputDataIfRequired();
        }


        /// <summary>
        /// Selects the object once the mouse enters
        /// Assumption: Only one object will be selected on click in nesting, not more, not less.  This is hardcoded.
        /// Therefore, this event is overridden here to disable it.
        /// </summary>
        private void Reconstruction_OnMouseEnterObject(ViewerMouseEventArgs argsMayBeNull)
        {

        }

        /// <summary>
        /// Called when the mouse leaves the class
        /// This method is needed to prevent users from deselecting.
        /// </summary>
        private void Reconstruction_OnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
        {
        }



        /// <summary>
        /// Forwards to the base implementation unchanged.
        /// </summary>
        public override void SetMeshFrom(ViewerObject vobj, bool copyMesh, bool? deleteOldMesh)
        {
            base.SetMeshFrom(vobj, copyMesh, deleteOldMesh);
        }

    }
}
