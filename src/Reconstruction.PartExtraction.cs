/*
 * Rebuilds a reconstruction's list of parts, its import information and its merged attachments
 * from the key/value metadata stored on the mesh, where each part's values sit under keys ending
 * in "_" plus the part index. Reco_ExtractSubObjectParts first restores the reconstruction
 * metadata, then reads the part count and builds one Part per named index, patching missing axes,
 * centers and boxes from fallbacks. A second pass over the finished list sets occlusal-axis flags,
 * which depend on other parts of the same bridge element. When reloadSettingsValues is true it
 * also rebuilds the material list, the reconstruction ID, the stamp-out distance and the
 * support-to-preparation-area setting. These settings come from the first part that supplies them.
 * The visualizer property at the end re-runs the same feature-line update that loading calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        public void Reco_ExtractSubObjectParts(bool reloadSettingsValues)
        {
            // The flag passed on to metadata recovery matches reloadSettingsValues. In the reload
            // case the stored reconstruction ID is first reset to -1 so that the part loop below
            // can pick up a new one.
            if (reloadSettingsValues) // Alle Warnungen, etc. sind nur beim ersten Mal nutzbar! Danach sind sie in den SubObjects gelöscht/nicht vorhanden (stehen also nur noch im *.proj)
            {
                // -1 marks "not yet known". The loop only reads SubObject_NID_ while the value is
                // still negative, and the no-parts branch at the end keeps it when no ID key
                // exists.
                this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;
                this.RecoverReconstructionMetaDataAfterLoadingFromSubObjects(true);
            }
            else
            {
                this.RecoverReconstructionMetaDataAfterLoadingFromSubObjects(false);
            }

            // The part list is rebuilt from scratch on every call, so calling this twice does not
            // duplicate parts.
            m_Parts.Clear();

            // The screw-channel lookup is cleared here and rebuilt near the end, after m_Parts has
            // been refilled.
            _ToothIndexToImplantScrewChannel = null;



            // A non-identity world matrix is applied to the mesh before any SubObject values are
            // read.
            if (!this.MatrixToWorld.isEqual(Matrix4.Identity))
            {
                this.ApplyTransformationToMesh();
            }

            // The count is nullable. A missing key or a count of zero skips the whole part loop
            // and takes the interactive-flow branch further down.
            int? c = GetMeshData_Int("SubObject_Count");

            // These global import strings are read first. The loop only fills each one from a
            // per-part key while it is still null or empty, so the first non-empty value found
            // wins.
            _NestingDataImportWarningString = GetMeshData_String("SubObject_DataImportWarnings");
            _NestingDataImportType = GetMeshData_String("SubObject_DataImportType");
            _NestingDataImportInfo = GetMeshData_String("SubObject_DataImportInfo");

            // Reset so that the first valid bridge-splitter axis found among the parts becomes the
            // reconstruction's direction.
            m_BridgeSplitterDirectionLocal = null;

            // Records whether the file supplied AllowSupportToPreparationArea, so that the nesting
            // default and the partial-framework override later only apply when it did not.
            bool setAllowSupportToPreparationArea = false;
            // NaN means "no stamp-out distance found". Only the first part that stores one sets
            // it, and only a non-NaN value is applied at the end.
            double materialStampOutDistance = double.NaN;

            if (reloadSettingsValues)
            {
                // A missing key maps to -1, which leaves the property untouched. 0 means false and
                // any positive value means true.
                int AllowSupportToPreparationArea = GetMeshData_Int("SubObject_AllowSupportToPreparationArea") ?? -1;
                if (AllowSupportToPreparationArea >= 0)
                {
                    this.AllowSupportToPreparationArea = (AllowSupportToPreparationArea > 0);
                    setAllowSupportToPreparationArea = true;
                }

                // The material list is only recreated in reload mode. Otherwise the list from an
                // earlier call stays as it is.
                this._ConstructionMaterialTypesFromProjectFile = new List<ConstructionMaterial>();

                _ToothColor = GetMeshData_String("SubObject_ToothColor");
                _ToothColorSelection = GetMeshData_String("SubObject_ToothColorSelectionInCAD");

                string csMaterialName = GetMeshData_String("SubObject_MaterialNameCAD");
                string csMaterialNameForDisplay = GetMeshData_String("SubObject_MaterialNameCADForDisplay");
                ConstructionMaterial csMaterial = new ConstructionMaterial(csMaterialName, csMaterialNameForDisplay, _ToothColor, _ToothColorSelection);
                // Materials without a CAD name are dropped. Duplicates are detected through
                // List.Contains, which uses the equality of ConstructionMaterial.
                if (!string.IsNullOrEmpty(csMaterialName) && !_ConstructionMaterialTypesFromProjectFile.Contains(csMaterial))
                {
                    _ConstructionMaterialTypesFromProjectFile.Add(csMaterial);
                }
            }

            if ((c.HasValue) && (c.Value > 0))
            {
                // SubObjectID is the loop index even when a part is skipped for having no name, so
                // the IDs in m_Parts can have gaps.
                for (int i = 0; i < c.Value; i++)
                {
                    // First part can have additional global warnings (in the batch application)
                    // Important: Reconstruction must always have one value, the first reco can have an additional one (only in batch!, no info entries in interactive flow)

                    // The order of the SubObject-Warnings etc. does not matter. The Entry with Index = -1 is always overwritten with the first one found.
                    if (string.IsNullOrEmpty(_NestingDataImportWarningString)) _NestingDataImportWarningString = GetMeshData_String("SubObject_DataImportWarnings_" + i.ToString());
                    if (string.IsNullOrEmpty(_NestingDataImportType)) _NestingDataImportType = GetMeshData_String("SubObject_DataImportType_" + i.ToString());
                    if (string.IsNullOrEmpty(_NestingDataImportInfo)) _NestingDataImportInfo = GetMeshData_String("SubObject_DataImportInfo_" + i.ToString());
                    // but the import-type must or will(?) always match for all files imported by the batch application

                    Part p = new Part();

                    if (reloadSettingsValues)
                    {
                        // Part 0's own value always overrides the global key read above. Later
                        // parts are only consulted while no value has been found yet.
                        if ((i == 0) || (!setAllowSupportToPreparationArea))
                        {
                            // Setting only avaiblable in 2.4.0.0 and higher
                            int AllowSupportToPreparationArea = GetMeshData_Int("SubObject_AllowSupportToPreparationArea_" + i.ToString()) ?? -1;
                            if (AllowSupportToPreparationArea >= 0)
                            {
                                this.AllowSupportToPreparationArea = (AllowSupportToPreparationArea > 0);
                                setAllowSupportToPreparationArea = true;
                            }
                        }

                        // The first part that stores a SubObject_NID_ supplies the ID. Parts
                        // without that key leave the value unchanged.
                        if (_UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile < 0)
                            _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = GetMeshData_Int("SubObject_NID_" + i.ToString()) ?? _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile; // Es ist egal welches neue; solange es in allen das gleiche ist

                        if (double.IsNaN(materialStampOutDistance))
                            materialStampOutDistance = GetMeshData_Double("SubObject_MaterialStampOutDistance_" + i.ToString()) ?? double.NaN;

                        // Tooth color and its selection fall back to the first part that has them.
                        // The material built just below uses whatever colors are known at that
                        // index.
                        if (string.IsNullOrEmpty(_ToothColor))
                            _ToothColor = GetMeshData_String("SubObject_ToothColor_" + i.ToString());
                        if (string.IsNullOrEmpty(_ToothColorSelection))
                            _ToothColorSelection = GetMeshData_String("SubObject_ToothColorSelectionInCAD_" + i.ToString());

                        string materialName = GetMeshData_String("SubObject_MaterialNameCAD_" + i.ToString());
                        string materailNameForDisplay = GetMeshData_String("SubObject_MaterialNameCADForDisplay_" + i.ToString());

                        ConstructionMaterial newMaterail = new ConstructionMaterial(materialName, materailNameForDisplay, _ToothColor, _ToothColorSelection);
                        if (!string.IsNullOrEmpty(materialName) && !this._ConstructionMaterialTypesFromProjectFile.Contains(newMaterail))
                        {
                            this._ConstructionMaterialTypesFromProjectFile.Add(newMaterail);
                        }
                    }

                    p.SubObjectID = i;

                    p.name = GetMeshData_String("SubObject_Name_" + i.ToString());

                    // Parts without a stored name are not created at all and never reach m_Parts.
                    if (p.name != null)
                    {
                        // The axis-aligned box is the fallback. A stored oriented box replaces it,
                        // and with neither key the box is empty, which the center-of-gravity logic
                        // below handles.
                        p.box = new OBox3(GetMeshData_ABox3("SubObject_ABox_" + i.ToString()) ?? ABox3.EmptyBox);
                        p.box = GetMeshData_OBox3("SubObject_OBox_" + i.ToString()) ?? p.box;

                        p.centerOfGravity = GetMeshData_Point("SubObject_CenterOfGravity_" + i.ToString()) ?? Vec3.NaN;

                        int isWaxupBottom = GetMeshData_Int("SubObject_IsWaxupBottom_" + i.ToString()) ?? 0;
                        if (isWaxupBottom > 0)
                        {
                            p.HasWaxupBottom = true;
                        }

                        // Missing axes become zero vectors rather than null, so later checks test
                        // isZeroVector instead of HasValue.
                        p.axisM = GetMeshData_Direction("SubObject_AxisM_" + i.ToString()) ?? Vec3.Zero;
                        p.axisB = GetMeshData_Direction("SubObject_AxisB_" + i.ToString()) ?? Vec3.Zero;
                        p.axisO = GetMeshData_Direction("SubObject_AxisO_" + i.ToString()) ?? Vec3.Zero;

                        p.axisInsertion = GetMeshData_Direction("SubObject_AxisInsertion_" + i.ToString()) ?? Vec3.Zero; // axisInsertion fehlt in älteren Dateien. An neue Prefeences von SetPreserveRevstrictionDirection() anpassen.
                        p.axisInsertionForBridge = GetMeshData_Direction("SubObject_AxisInsertionForBridge_" + i.ToString()) ?? Vec3.Zero; // axisInsertionFoBridge fehlt in älteren Dateien. An neue Prefeences von SetPreserveRevstrictionDirection() anpassen.

                        p.axisSecondary = GetMeshData_Direction("SubObject_AxisSecondary_" + i.ToString()) ?? Vec3.Zero; // axisSecondary fehlt in älteren Dateien

                        // Only a finite, non-zero splitter axis is used. It replaces the bridge
                        // insertion axis when the application setting asks for that, and the first
                        // such axis across all parts becomes the reconstruction's splitter
                        // direction.
                        Vec3 bridgeSplitterLastAxis = GetMeshData_Direction("SubObject_BridgeSplitterLastAxis_" + i.ToString()) ?? Vec3.Zero;
                        if ((!bridgeSplitterLastAxis.isNaN_Or_Infinity) && (!bridgeSplitterLastAxis.isZeroVector))
                        {
                            if (Config.ApplicationSettings.BridgeSplitAxisIsMainAxisInNesting)
                            {
                                p.axisInsertionForBridge = bridgeSplitterLastAxis;
                            }

                            if (!m_BridgeSplitterDirectionLocal.HasValue)
                                m_BridgeSplitterDirectionLocal = bridgeSplitterLastAxis;
                        }

                        // A missing surface type becomes the enum value 0.
                        p.surfaceType = (SurfaceType)(GetMeshData_Int("SubObject_SurfaceType_" + i.ToString()) ?? 0);
                        p.ToothNumber = GetMeshData_Int("SubObject_ToothNumber_" + i.ToString()) ?? 0;

                        // to distinguish multiple holes
                        List<int> toothNumbers = new List<int>();
                        // This key has no part index, so every part parses the same comma list and
                        // then adds its own ToothNumber. For example "11,12,,12,-3" with
                        // ToothNumber 21 gives [11, 12, 21], because empty, non-numeric,
                        // non-positive and repeated entries are skipped.
                        string s = GetMeshData_String("SubObject_ToothNumbers");
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            foreach (string sEntry in s.Split(','))
                            {
                                if (sEntry.Length > 0)
                                {
                                    int toothNumberAsInt;
                                    if (int.TryParse(sEntry, out toothNumberAsInt) && (toothNumberAsInt > 0) && !toothNumbers.Contains(toothNumberAsInt))
                                    {
                                        toothNumbers.Add(toothNumberAsInt);
                                    }
                                }
                            }
                        }
                        if (p.ToothNumber > 0 && !toothNumbers.Contains(p.ToothNumber))
                        {
                            toothNumbers.Add(p.ToothNumber);
                        }
                        p.ToothNumbers = toothNumbers.ToArray();

                        // For screw-channel drillings a valid screw direction replaces axisO, and
                        // the angulated channel start replaces the center of gravity. Invalid or
                        // missing values keep what was read above.
                        if (p.surfaceType == SurfaceType.DecorImplantScrewChannelDrilling)
                        {
                            Vec3 ImplantScrewDirection = GetMeshData_Direction("SubObject_ImplantScrewDirection_" + i.ToString()).GetValueOrDefault(Vec3.Zero);
                            if (!ImplantScrewDirection.isNaN_Or_Infinity && !ImplantScrewDirection.isZeroVector)
                            {
                                p.axisO = ImplantScrewDirection;
                            }

                            Vec3 ScrewChannelStartAngulated = GetMeshData_Point("SubObject_ScrewChannelStartAngulated_" + i.ToString()).GetValueOrDefault(Vec3.NaN);
                            if (!ScrewChannelStartAngulated.isNaN_Or_Infinity)
                            {
                                p.centerOfGravity = ScrewChannelStartAngulated;
                            }

                            ScrewChannelStartAngulated = GetMeshData_Point("SubObject_ScrewChannelStart_" + i.ToString()).GetValueOrDefault(Vec3.NaN);
                            if (!ScrewChannelStartAngulated.isNaN_Or_Infinity)
                            {
                                p.centerOfBottom = ScrewChannelStartAngulated;
                            }
                        }

                        // The explicit flag wins when present. A missing flag (-1) becomes 1 only
                        // if a finite, non-zero premill block matrix is stored. If it stays -1,
                        // HasPremillAbutmentDesign is left at its default.
                        if ((p.surfaceType == SurfaceType.DecorImplantScrewChannelDrilling) || (p.surfaceType == SurfaceType.PartImplantAbutment))
                        {
                            int val = GetMeshData_Int("SubObject_ImplantLibraryEntryWithPremillAbutment_" + i.ToString())??-1;
                            if (val < 0)
                            {
                                // Available in/after 3.9.0.0
                                Matrix4 premillAbutmentMaterialBlockMatrix = GetMeshData_Matrix4("SubObject_PremillAbutmentMaterialBlockMatrix_" + i.ToString()).GetValueOrDefault(Matrix4.Zero);
                                if ((!premillAbutmentMaterialBlockMatrix.isNaN_Or_Infinity) && (!premillAbutmentMaterialBlockMatrix.isZero))
                                    val = 1;
                            }

                            if (val >= 0)
                            {
                                p.HasPremillAbutmentDesign = val > 0;
                            }
                        }
                        p.ElementIndexInBridge = GetMeshData_Int("SubObject_ElementIndexInBridge_" + i.ToString()) ?? 0;

                        // centerOfBottom is assigned from its own key here, NaN when absent. The
                        // fallbacks below then take over.
                        p.centerOfBottom = GetMeshData_Point("SubObject_CenterOfBottom_" + i.ToString()) ?? Vec3.NaN;
                        // Fallback order for the bottom center: stored value, then the implant
                        // screw bottom for screw-channel drillings (which also fills a missing
                        // center of gravity), then the center of gravity itself.
                        if (p.centerOfBottom.isNaN_Or_Infinity)
                        {
                            if (p.surfaceType == SurfaceType.DecorImplantScrewChannelDrilling) // older files (3.5.15.1 and older don't) have it! Use implantScrewCenterBottom if present in object. No need to use ScrewChannelStart, because it should/must be the same
                            {
                                Vec3 implantScrewCenterBottom = GetMeshData_Point("SubObject_ImplantScrewCenterBottom_" + i.ToString()) ?? Vec3.NaN;
                                if (!implantScrewCenterBottom.isNaN_Or_Infinity)
                                {
                                    p.centerOfBottom = implantScrewCenterBottom;
                                    if (p.centerOfGravity.isNaN_Or_Infinity)
                                    {
                                        p.centerOfGravity = implantScrewCenterBottom; // centerOfGravity is ALWAYS set
                                    }
                                }
                            }
                            if (p.centerOfBottom.isNaN_Or_Infinity)
                            {
                                p.centerOfBottom = p.centerOfGravity; // centerOfGravity is ALWAYS set
                            }
                        }

                        // A missing center of gravity is taken from the box center. If the box is
                        // also empty, the reconstruction's oriented bounding box is moved into
                        // local coordinates with MatrixFromWorld and used instead.
                        if (p.centerOfGravity.isNaN_Or_Infinity)
                        {
                            // Nur in alten/kaputten Dateien
                            // Not used for older files (<3.9.0.0), the resulting ABox is not in "SubObject_ABox_" if is too messed up.
                            if (p.box.IsEmpty)
                            {
                                p.box = BoundingBoxO.GetTransformed(MatrixFromWorld);
                            }
                            p.centerOfGravity = p.box.Center;
                        }
                        else
                        {
                            // Not used for older files (<3.9.0.0), the resulting ABox is not in "SubObject_ABox_" if is too messed up.
                            if (p.box.IsEmpty)
                            {
                                // With a known center but no box, the part gets a small box with
                                // axis vectors of length 0.1 around its center of gravity, so it
                                // never ends up with an empty box.
                                p.box = new OBox3(p.centerOfGravity, Vec3.AxisX * 0.1, Vec3.AxisY * 0.1, Vec3.AxisZ * 0.1);
                            }
                        }

                        p.projectName = GetMeshData_String("SubObject_ProjectName_" + i.ToString());
                        p.projectDir = GetMeshData_String("SubObject_ProjectDir_" + i.ToString());
                        p.saveFileName = GetMeshData_String("SubObject_SaveFileName_" + i.ToString());

                        p.typeString = GetMeshData_String("SubObject_TypeString_" + i.ToString());

                        // The type string is parsed case-sensitively into ToothPartType. An
                        // unknown string leaves ToothPartType unset, and any exception from
                        // parsing is swallowed so one odd entry cannot stop the load.
                        if (!string.IsNullOrEmpty(p.typeString))
                        {
                            try
                            {
                                ToothPartType toothPartType;
                                if (Enum.TryParse<ToothPartType>(p.typeString, out toothPartType))
                                {
                                    p.ToothPartType = toothPartType;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        p.recoTypeString = GetMeshData_String("SubObject_ReconstructionTypeString_" + i.ToString());
                        // Each of the two type strings fills the other when only one is present.
                        // If both are empty they stay empty.
                        if (string.IsNullOrEmpty(p.typeString))
                        {
                            p.typeString = p.recoTypeString; // For DataImportTypes where the importer does not set the typeString but only reconstructionType
                        }
                        else if (string.IsNullOrEmpty(p.recoTypeString))
                        {
                            p.recoTypeString = p.typeString; // For old 2.2.0.x and older
                        }

                        p.recoType = GetMeshData_Int("SubObject_ReconstructionType_" + i.ToString()) ?? 0;
                        p.NestingProcessorDateTime = GetMeshData_String("SubObject_NestingProcessorDateTime_" + i.ToString());
                        p.NestingQueueFileName = GetMeshData_String("SubObject_NestingQueueFileName_" + i.ToString());

                        // Prosthetic base parts get their axes adjusted by type string. A pocket
                        // takes its insertion axis for every other axis, and a prosthetic tooth
                        // derives its insertion axis from the Z-axis setting. The other listed
                        // types keep the stored axes.
                        if (p.recoType == (int)DentalData.ReconstructionType.ProstheticBase)
                        {
                            if (p.typeString == "ProstheticBasePocket")
                            {
                                p.axisO = p.axisInsertion;
                                p.axisSecondary = p.axisInsertion;
                                p.axisInsertionForBridge = p.axisInsertion;
                            }
                            else if (p.typeString == "AdaptedProstheticBase")
                            {
                            }
                            else if (p.typeString == "ProstheticMonoblock")
                            {
                            }
                            else if (p.typeString == "ProstheticBaseWithTeeth")
                            {
                            }
                            else if (p.typeString == "ProstheticTooth")
                            {
                                // Axis is modified in packer
                                if (Config.ApplicationSettings.NestingTotalProsthesisTeethMillFromAxisZ)
                                {
                                    p.axisInsertion = Vec3.AxisZ; // Not used to save the MRR files, only for the Packer - should be okay
                                    p.axisSecondary = p.axisO;
                                }
                                else
                                {
                                    p.axisInsertion = p.axisO;
                                    p.axisSecondary = p.axisO;
                                }
                                p.axisInsertionForBridge = p.axisInsertion;
                            }
                        }
                        else if (p.recoType == (int)DentalData.ReconstructionType.OtherManufactured)
                        {
                            // Manufactured dentures are always in standard position
                            if (Config.ApplicationSettings.NestingPreManufacturedDentureIgnorePreparationAxis)
                            {
                                // Each axis is snapped to the Z axis, keeping only the sign of its
                                // z component. For example (0.2, 0.1, -0.97) becomes (0, 0, -1).
                                // An axis with z exactly 0 gets sign 0 and turns into a zero
                                // vector.
                                p.axisO = Vec3.AxisZ * Math.Sign(p.axisO.z);
                                p.axisInsertion = Vec3.AxisZ * Math.Sign(p.axisInsertion.z);
                                p.axisInsertionForBridge = Vec3.AxisZ * Math.Sign(p.axisInsertionForBridge.z);
                            }
                        }

                        m_Parts.Add(p);
                    }
                }

                // These two passes run once on the complete part list, before the occlusal-axis
                // pass below reads ElementIndexInBridge and surface types.
                ElementIndexInBridgeWorkaroundFix();
                ConstructionInfoDataImporterFix();

                // An occlusal inlay/onlay counts as having a relevant occlusal axis only if no
                // part with the same ElementIndexInBridge has the matching external occlusal
                // surface. That is ExternOcclusal for dentures and ExternOcclusalPartial for
                // crowns. External occlusal parts and DeckelDiagnostic parts always count.
                for (int partIndex = 0; partIndex < m_Parts.Count; partIndex++)
                {
                    Part part = m_Parts[partIndex];

                    if (part.surfaceType == SurfaceType.InlayOrOnlayOcclusal)
                    {
                        if (part.recoType == (int)ReconstructionType.Denture)
                        {
                            if (!m_Parts.Any(p => p.ElementIndexInBridge == part.ElementIndexInBridge && p.surfaceType == SurfaceType.ExternOcclusal))
                            {
                                part.HasRelevantAxisOcclusal = true;
                                m_Parts[partIndex] = part;
                            }
                        }
                        else if (part.recoType == (int)ReconstructionType.Crown)
                        {
                            if (!m_Parts.Any(p => p.ElementIndexInBridge == part.ElementIndexInBridge && p.surfaceType == SurfaceType.ExternOcclusalPartial))
                            {
                                part.HasRelevantAxisOcclusal = true;
                                m_Parts[partIndex] = part;
                            }
                        }
                    }
                    else if (part.surfaceType == SurfaceType.ExternOcclusal || part.surfaceType == SurfaceType.ExternOcclusalPartial || (part.ToothPartType is ToothPartType toothPartType && toothPartType == ToothPartType.DeckelDiagnostic))
                    {
                        part.HasRelevantAxisOcclusal = true;
                        m_Parts[partIndex] = part;
                    }
                }
            }
            else
            {
                // Only interactive flow started the application:
                if (reloadSettingsValues)
                {
                    // Without SubObject parts the ID comes from the global nesting-ID key. If that
                    // key is missing, the -1 set at the start remains.
                    this._UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = GetMeshData_Int(MetaDataBeforeWriting_strNestingID) ?? _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile;
                }
            }


            if (reloadSettingsValues)
            {
                if (!double.IsNaN(materialStampOutDistance))
                {
                    // The stamp-out distance is only applied when some part stored one. Otherwise
                    // the current material setting is not changed.
                    this.SetMaterialEmptySpace(materialStampOutDistance, 0); // Übernehme Materialfreimachung, wenn nicht standardmäßig eingestellt
                }


                // When neither the global nor any per-part key supplied the setting, the nesting
                // parameter decides. Only a positive, non-NaN value turns it on.
                if (!setAllowSupportToPreparationArea)
                {
                    double pAllowSupportToPrepArea = this.Nesting.GetNestingParameterOrDefault(NestingParam.AllowSupportToPreparationAreaByDefault);
                    if ((!double.IsNaN(pAllowSupportToPrepArea)) && (pAllowSupportToPrepArea > 0))
                    {
                        this.AllowSupportToPreparationArea = true;
                    }
                    else
                    {
                        this.AllowSupportToPreparationArea = false;
                    }
                }


                // Adjust AllowSupportToPreparationArea for Partial Dentures
                if (Config.ApplicationSettings.NestingPartialFrameworkAlwaysAllowSupportsBelowMargin)
                {
                    // If any contained part is a partial framework part, optionally enable "AllowSupportToPreparationArea" (Stützen auch unter Mesial/Distal aktivieren)
                    if (m_Parts.Any(p => p.IsPartialFrameworkPart))
                    {
                        // The override flag is set whenever a partial-framework part is present.
                        // The setting itself is only forced on when the file did not specify it,
                        // so a stored value is kept.
                        this._AllowSupportToPreparationAreaIsOverriddenByRecoOrPartType = true;
                        
                        if (!setAllowSupportToPreparationArea)
                        {
                            this.AllowSupportToPreparationArea = true;
                        }
                    }
                }
            }


            // Runs after m_Parts has been rebuilt, because the lookup was cleared at the top of
            // this method.
            _ToothIndexToImplantScrewChannelInitIfRequired();

            int? mergedAttachmentCount = GetMeshData_Int("MergedAttachment_Count");
            // A missing count key sets the list to null (see the else branch), while a count of 0
            // leaves an empty list.
            if (mergedAttachmentCount.HasValue)
            {
                if (m_MergedAttachmentsInLocalCS == null)
                {
                    m_MergedAttachmentsInLocalCS = new List<MergedAttachment>();
                }
                else
                {
                    m_MergedAttachmentsInLocalCS.Clear(); // Coming from older 2.4.0.0 builds to newer
                }

                // Attachments whose Z axis is missing, infinite, NaN or zero are skipped entirely.
                // Number keeps the stored index j, so numbers can have gaps.
                for (int j = 0; j < mergedAttachmentCount.Value; j++)
                {
                    string keyIndexSuffix = "MergedAttachment_" + j.ToString() + "_";
                    var mergedAttachment = new MergedAttachment();

                    // Old values, always present
                    mergedAttachment.AxisX = GetMeshData_Direction(keyIndexSuffix + "AxisXOnLoad") ?? Vec3.Zero;
                    mergedAttachment.AxisY = GetMeshData_Direction(keyIndexSuffix + "AxisYOnLoad") ?? Vec3.Zero;
                    mergedAttachment.AxisZ = GetMeshData_Direction(keyIndexSuffix + "AxisZOnLoad") ?? Vec3.Zero;

                    if ((!mergedAttachment.AxisZ.isNaN_Or_Infinity) && (!mergedAttachment.AxisZ.isZeroVector))
                    {
                        mergedAttachment.Number = j;
                        mergedAttachment.Center = GetMeshData_Point(keyIndexSuffix + "CenterOnLoad") ?? Vec3.NaN;
                        mergedAttachment.Zero = GetMeshData_Point(keyIndexSuffix + "ZeroOnLoad") ?? Vec3.NaN;
                        mergedAttachment.BoundingBox = GetMeshData_OBox3(keyIndexSuffix + "OBoxOnLoad") ?? OBox3.EmptyBox;

                        // New values, added in import 3.5.22.0
                        int? subtractVal = GetMeshData_Int(keyIndexSuffix + "Subtract");
                        // Subtract may be stored as an integer or as text. The string is only
                        // parsed when the integer read returns nothing, and unparsable text leaves
                        // the value null.
                        if (!subtractVal.HasValue)
                        {
                            string s = GetMeshData_String(keyIndexSuffix + "Subtract");
                            if (!string.IsNullOrEmpty(s))
                            {
                                int val = 0;
                                if (int.TryParse(s, out val))
                                {
                                    subtractVal = val;
                                }
                            }
                        }

                        // Same integer-then-text fallback as for Subtract. A null result is stored
                        // as is, meaning "unknown".
                        int? isAttachmentBoltTypeValue = GetMeshData_Int(keyIndexSuffix + "IsAttachmentBoltType");
                        if (!isAttachmentBoltTypeValue.HasValue)
                        {
                            string s = GetMeshData_String(keyIndexSuffix + "IsAttachmentBoltType");
                            if (!string.IsNullOrEmpty(s))
                            {
                                int val = 0;
                                if (int.TryParse(s, out val))
                                {
                                    isAttachmentBoltTypeValue = val;
                                }
                            }
                        }
                        mergedAttachment.IsAttachmentBoltType = isAttachmentBoltTypeValue;

                        int? mergedAttachmentIsTextAttachment = GetMeshData_Int(keyIndexSuffix + "IsTextAttachment");
                        if (mergedAttachmentIsTextAttachment.HasValue)
                        {
                            // Only the exact value 1 marks a text attachment. Any other stored
                            // number sets it to false, and a missing key leaves it unset.
                            mergedAttachment.IsTextAttachment = mergedAttachmentIsTextAttachment.GetValueOrDefault(0) == 1;
                        }
                        if (mergedAttachment.IsTextAttachment.GetValueOrDefault(false))
                        {
                            mergedAttachment.Text = GetMeshData_String(keyIndexSuffix + "Text");
                        }

                        // Subtract is only set when at least one of the two keys was found. When
                        // only IsAttachmentBoltType is stored, subtractVal is null there and
                        // Subtract becomes false.
                        if (subtractVal.HasValue)
                        {
                            mergedAttachment.Subtract = (subtractVal.GetValueOrDefault(0) != 0);
                        }
                        else if (isAttachmentBoltTypeValue.HasValue)
                        {
                            mergedAttachment.Subtract = (subtractVal.GetValueOrDefault(0) != 0); // Use subtractVal, because in the main-library it the variables are not set (GetMeshData_Int), else they would overwrite correct variables
                        }

                        mergedAttachment.Filename = GetMeshData_String(keyIndexSuffix + "Filename"); // Original Attachment Filename

                        mergedAttachment.FileHashSHA = GetMeshData_String(keyIndexSuffix + "FileHashSHA");

                        // A missing matrix becomes the zero matrix, which excludes the attachment
                        // below unless it is a text attachment.
                        mergedAttachment.Matrix = GetMeshData_Matrix4(keyIndexSuffix + "MatrixOnLoad") ?? Matrix4.Zero;

                        // An attachment is kept only if its display center is finite and it is
                        // either a text attachment or has a finite, non-zero matrix.
                        if ((!mergedAttachment.CenterForDisplay.isNaN_Or_Infinity) && ((mergedAttachment.IsTextAttachment.GetValueOrDefault(false)) || ((!mergedAttachment.Matrix.isNaN_Or_Infinity) && (!mergedAttachment.Matrix.isZero))))
                        {
                            m_MergedAttachmentsInLocalCS.Add(mergedAttachment);
                        }
                    }
                }
            }
            else
            {
                // No count key means the reconstruction has no merged attachments at all, stored
                // as null rather than as an empty list.
                m_MergedAttachmentsInLocalCS = null;
            }

            // Temporary hidden nestings skip the feature-line update. Other nestings refresh it
            // with the newly loaded parts.
            if (!this.Nesting.IsTemporaryHiddenNesting)
            {
                this.UpdateFeatureLineVisualizer(true);
            }

            // The short name is updated last, after parts and metadata are loaded.
            this.UpdateNameShort();
        }

        public bool ShowFeatureLineVisualizer
        {
            // An unset (null) backing value reads as false.
            get { return (_ShowFeatureLineVisualizer == true); }
            set
            {
                // An update runs when the value actually changes, when the backing field is still
                // null (GetValueOrDefault(!value) then always differs from value), or when the
                // visualizer's existence does not match the requested state. For example, setting
                // true while m_FeatureLineVisualizer is null updates even if the field is already
                // true.
                if ((this._ShowFeatureLineVisualizer.GetValueOrDefault(!value) != value) || (value && m_FeatureLineVisualizer == null) || (!value && m_FeatureLineVisualizer != null))
                {
                    this._ShowFeatureLineVisualizer = value;
                    this.UpdateFeatureLineVisualizer(true);
                }
            }
        }
    }
}
