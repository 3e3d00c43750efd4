/*
 * Defines a nesting collider that stamps its mesh as an abrasive-protection surface and links to a
 * reconstruction, plus a support exception and a holder for tested support values. Assigning
 * Reconstruction re-runs InitializeDefaults, which wipes and rebuilds the mesh metadata. Before
 * writing a file, UpdateReconstructionMetaDataBeforeWriting bakes the transform into the mesh,
 * re-stamps the surface type, copies the linked reconstruction's written-file ID and packs the
 * collider's own ID into triangle features. It reads the ID the linked reconstruction last stored,
 * so that reconstruction's own update should run first to give a current number.
 */
using DentalBaseDotNet;
using DentalHelperLib;
using System;

using System.Linq;
using System.Windows;

namespace DentalNesting
{
    [Serializable]
    public class AbrasiveProtectionCollider : ColliderReconstruction
    {
        /// <summary>
        /// Weak link, so the collider does not keep its reconstruction alive; the getter returns
        /// null once the target is collected.
        /// </summary>
        System.WeakReference m_ReconstructionRef;

        public AbrasiveProtectionCollider(Nesting nesting)
            : base(nesting)
        {
        }
        public override void InitializeDefaults()
        {
            // Mesh data is cleared before the base defaults run, so the values stamped below are
            // not mixed with stale entries.
            ClearMeshData();

            base.InitializeDefaults();
            // Clears the stored sub-object count; readers fall back to 0 when it is missing.
            base.SetMeshData_Int("SubObject_Count", null);

            this.__ScaleFactorCurrentlySetValueWithoutScaling(ScaleFactorCurrently);
            base.SetMaterialEmptySpace(GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace), 0);
            base.NameShort = DentalConfig.ConfigBase.Translation["AbrasiveProtectionCollider"];
            base.SetMeshData_String("SubObject_TypeString", "AbrasiveProtectionCollider");
            base.SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.NestingAbrasiveProtectionCollider);
            this.UpdateNestingColors();

            // The placeholder "uninitialized_string" is treated like an empty name and is not
            // stored.
            if (!string.IsNullOrWhiteSpace(this.FileName) && this.FileName != "uninitialized_string")
                base.SetMeshData_String("SubObject_ColliderReconstructionFileNameAfterLoading", this.FileName);
        }

        public Reconstruction Reconstruction
        {
            get
            {
                if (m_ReconstructionRef == null)
                    return null;
                return m_ReconstructionRef.Target as Reconstruction;
            }
            set
            {
                if (value == null)
                    m_ReconstructionRef = null;
                else
                    m_ReconstructionRef = new WeakReference(value);

                // Every assignment, including null, re-runs InitializeDefaults and so resets the
                // mesh metadata.
                InitializeDefaults();
            }
        }

        public override void UpdateNestingColors()
        {
            base.RenderMaterial = DentalData.Config.ColorParams.GetRenderMaterial("Nesting.AbrasiveProtectionCollider");
            base.Opacity = DentalData.Config.ColorParams.GetOpacity("Nesting.AbrasiveProtectionCollider");
            // All-zero ARGB adds no extra illumination tint.
            base.IlluminationColorFreeformingAllowedAdd = System.Drawing.Color.FromArgb(0, 0, 0, 0);
        }
        /// <summary>
        /// Colliders never get supports generated.
        /// </summary>
        public override bool CreateSupportsRequired
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Distance markers are always off for this object type.
        /// </summary>
        public override bool DistanceMarkerDisabledCompletely
        {
            get
            {
                return true;
            }
        }

        public override void SetMeshFrom(ViewerObject vobj, bool copyMesh = true, bool? deleteOldMesh = null)
        {
            base.SetMeshFrom(vobj, copyMesh, deleteOldMesh);

            // must override to make sure that "SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.NestingColliderReconstruction);" is set - as mamy meshs may be cloned from StandardReconstruction - what isn't good if its a abrasiveProtectionCollider
            base.SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.NestingAbrasiveProtectionCollider);
            // The surface label is set together with the int type, so both agree after copying a
            // mesh.
            base.SetSurfaceLabelToMesh(SurfaceType.NestingAbrasiveProtectionCollider);
            if (!string.IsNullOrWhiteSpace(this.FileName) && this.FileName != "uninitialized_string")
                base.SetMeshData_String("SubObject_ColliderReconstructionFileNameAfterLoading", this.FileName);
        }

        protected override void UpdateReconstructionMetaDataBeforeWriting_StoreDistanceMarker()
        {
            this._DeleteDistanceMarkerIsGeneratedFromStoredCurves(false);
        }
        public override void ClearReconstructionMetaDataBeforeWriting()
        {
            base.ClearReconstructionMetaDataBeforeWriting();
        }

        public override void UpdateReconstructionMetaDataBeforeWriting(int CurrentReconstructionIDInWrittenFile)
        {
            // A non-identity transform is applied into the vertices, so the written mesh sits in
            // world space.
            if (this.MatrixToWorld != Matrix4.Identity)
                base.ApplyTransformationToMesh();

            // must override to make sure that "SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.NestingColliderReconstruction);" is set - as mamy meshs may be cloned from StandardReconstruction - what isn't good if its a abrasiveProtectionCollider
            base.SetMeshData_Int("SubObject_SurfaceType", (int)SurfaceType.NestingAbrasiveProtectionCollider);
            base.SetSurfaceLabelToMesh(SurfaceType.NestingAbrasiveProtectionCollider);

            this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = CurrentReconstructionIDInWrittenFile;

            if (this.Reconstruction != null)
            {
                this.NestingConstructionGUID = this.Reconstruction.NestingConstructionGUID;

                // Records which written reconstruction this collider belongs to, so the pairing
                // can be restored on load.
                base.SetMeshData_Int("SubObject_AbrasiveProtectionCollider_NID_Reco", this.Reconstruction._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile);
            }

            // The ID goes into the upper 16 bits, e.g. ID 3 gives 3 << 16 = 0x00030000; the mask
            // below covers those same 16 bits.
            uint partID = (uint)(CurrentReconstructionIDInWrittenFile << 16);

            uint maskFrom16To32 = (0xffff0000);

            base.SetTriangleFeatures(partID, maskFrom16To32);

            int supportCounter = 0;

            supportCounter = base.GetMeshData_Int("SubObject_Count") ?? 0;

            // Also stored under the shared nesting-ID key used by other written objects.
            base.SetMeshData_Int(MetaDataBeforeWriting_strNestingID, CurrentReconstructionIDInWrittenFile);
        }

        public override void Reconstruction_GetContextMenuStripContentEvent(System.Windows.Forms.ToolStripItemCollection objectItem, ObjectPartInfo objPart)
        {
            // A null menu collection adds nothing.
            if (objectItem == null)
                return;

            if (!string.IsNullOrEmpty(this.NestingDataImportType))
            {
                // Only shown when an import type is known; the label is the translated prefix plus
                // that type.
                System.Windows.Forms.ToolStripMenuItem ShowDataImportInfo = new System.Windows.Forms.ToolStripMenuItem(DentalConfig.ConfigBase.Translation["NestingDataImportTypeContextMenu"] + " " +
                                                                                    this.NestingDataImportType);
                // Tag carries this collider so the click handler can find its data.
                ShowDataImportInfo.Tag = this;
                ShowDataImportInfo.Click += new EventHandler(ShowDataImportInfo_Click);
                // Red text flags that the import produced a warning.
                if (!string.IsNullOrEmpty(this.NestingDataImportWarningString))
                    ShowDataImportInfo.ForeColor = System.Drawing.Color.Red;

                objectItem.Add(ShowDataImportInfo);
            }

        }
        /// <summary>
        /// Empty override, so NameShort stays as InitializeDefaults set it.
        /// </summary>
        public override void UpdateNameShort()
        {
        }
    }

    #region Exceptions

    /// <summary>
    /// Raised with the offending support, so handlers can tell which support was too close.
    /// </summary>
    public class SupportTooCloseException : SupportCreationException
    {
        public SupportTooCloseException(Support sup)
            : base(sup)
        {
        }
    }

    /// <summary>
    /// Each field is nullable; null means no tested value has been recorded yet.
    /// </summary>
    public class CreateSupportBackgroundProcessInformation
    {
        public Vec3? TestedBestSupportCreationDockingPointOnReconstruction;
        public Vec3? TestedBestSupportCreationDockingPointOnTarget;
        public double? TestedBestSupportDiameter;
    }

    #endregion Exceptions

}
