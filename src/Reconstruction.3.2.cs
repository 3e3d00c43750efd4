using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using System.Collections.Concurrent;
using DentalData;
using static DentalData.Config;
using static DentalBaseDotNet.Viewer;
using System.Runtime.Serialization;
using System.Xml.Linq;
using System.Xml.Serialization;
using GalaSoft.MvvmLight.Messaging;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        [NonSerialized]
        private double _NestingWidthMaxCache = double.NaN;
        [NonSerialized]
        private double _NestingWidthMinCache = double.NaN;
        [NonSerialized]
        private double _NestingHeightCache = double.NaN;

        private Vec3 m_RemoveReconstructionMaterialFromBlockAxis = Vec3.NaN;

        /// <summary>
        /// resets the material empty space to the defaults if the blank default stamped into the metadata differs from the current one.
        /// returns null if nothing can be checked.
        /// </summary>
        public virtual bool? ForceMaterialEmptySpaceToDefaultsButOnlyIfBlankSettingsParameterChanged(bool setToCurrentNestingParmetersInsteadOfMaterialParametersInCaseOfUpdateIsRequired)
        {
            // An empty or absent material block means there is no blank to compare against. Null
            // tells the caller that nothing was checked, which is different from false (checked,
            // nothing changed).
            if (Nesting == null || Nesting.MaterialBlock == null || Nesting.MaterialBlock.TriangleCount == 0) //this is mega old data, ignore
                return null;
            // Only a value of exactly true skips; an unknown (null) queue state still goes on to
            // the check.
            if (IsInCNCFile == true)   //if it is in queue, ignore
                return null;

            double curval = BlockMinmumDistanceMaterialDefault;
            // A NaN or non-positive default cannot be compared with the stamp, so the method gives
            // up instead of resetting to an unusable value.
            if (double.IsNaN(curval) || curval <= 0)
                return null;

            double oldvalfromdesc = 0;
            int? ocnt = GetMeshData_Int("SubObject_Count");
            if (ocnt.HasValue && ocnt.Value > 0)
            {
                // The first part with a positive stamp decides. Later parts are not compared, so
                // parts with differing stamps are treated like the first one found.
                for(int partIdx = 0; partIdx < ocnt.Value; partIdx++)
                {
                    double oldval = GetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault_" + partIdx.ToString()).GetValueOrDefault(double.NaN);
                    if(!double.IsNaN(oldval) && oldval > 0)
                    {
                        oldvalfromdesc = oldval;
                        break;
                    }
                }
            }
            // Zero here means no sub part carried a positive stamp. Only then is the single,
            // non-indexed stamp read as a fallback, so a positive per-part stamp always wins over
            // it.
            if(oldvalfromdesc == 0)
            {
                double oldval = GetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault").GetValueOrDefault(double.NaN);
                if (!double.IsNaN(oldval) && oldval > 0)
                {
                    oldvalfromdesc = oldval;
                }
            }

            // Resets when no usable stamp was found, when the stamped blank default differs from
            // the current one by 0.1 or more, or when the current value had to be clamped. The
            // clamp call is the last operand, so it only runs when the earlier checks all pass,
            // and it can change the value on its own.
            if (double.IsNaN(oldvalfromdesc) || oldvalfromdesc <= 0 || Math.Abs(curval - oldvalfromdesc) >= 0.1  || ClampMaterialEmptySpaceToAllowedRange())
            {
                ForceMaterialEmptySpaceToDefaults(true);
                if (m_DistanceMarker != null)
                    UpdateDistanceMarkerState(true);
                // The written output no longer matches the new empty space, so the nesting is
                // marked as not written. Supports are re-enqueued only if there are any, without
                // checking for a shift.
                Nesting.NestingInvalidateWrittenStatus();
                if (Supports.Count > 0)
                    Nesting.UpdateSupportsEnqueue(this, checkIfShiftIsRequired: false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// the default empty space around this reconstruction in the material. for virtual gingiva designs the alternative nesting parameter is used if it is set.
        /// </summary>
        public double BlockMinmumDistanceMaterialDefault
        {
            get
            {
                double retval = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpace);
                // For virtual gingiva designs, the alternative value replaces the normal one only
                // when it is a positive number. NaN or zero keeps the normal empty space. Note
                // that the normal value comes from this object's parameters, while the alternative
                // comes from the nesting.
                if(this.HasVirtualGingivaDesign)
                {
                    double vgAlt = Nesting.GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceIfVirtualGingivaExists);
                    if (!double.IsNaN(vgAlt) && vgAlt > 0)
                        retval = vgAlt;
                }
                return retval;
            }
        }

        /// <summary>
        /// force material emtpy space but also stamp this into metadata, makes sure reading in the reconstruction will not overwrite it
        /// </summary>
        public virtual void ForceMaterialEmptySpaceToDefaults(bool alsoClearMetaData)
        {
            // The angle is reset together with the distance. Block and reconstruction distance
            // always get the same default value here.
            m_BlockMaterialSpaceAngle = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceAngle);
            double newValueDefault = BlockMinmumDistanceMaterialDefault;
            m_BlockMinmumDistance = newValueDefault;
            m_ReconstructionMinimumDistance = m_BlockMinmumDistance;
            // The per-part override values are cleared and the current blank default is stamped on
            // every part, in the same key layout that the check above reads. A later check then
            // compares against this value and does not reset again.
            if (alsoClearMetaData)
            {
                SetMeshData_Double("SubObject_MaterialStampOutDistance", null);
                int? partCount = GetMeshData_Int("SubObject_Count");
                SetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault", newValueDefault);
                if (partCount.HasValue && partCount.Value > 0)
                {
                    for (int x = 0; x < partCount.Value; x++)
                    {
                        SetMeshData_Double("SubObject_MaterialStampOutDistance_" + x.ToString(), null);
                        SetMeshData_Double("SubObject_MaterialStampOutDistanceBlankDefault_" + x.ToString(), newValueDefault);
                    }
                }
            }
            // Clamping runs last, so a default outside the allowed range is still brought into
            // range after it has been stamped. The stamp itself keeps the unclamped default.
            ClampMaterialEmptySpaceToAllowedRange();
        }

        /// <summary>
        /// registers (onOff true) or unregisters the event handlers of this reconstruction
        /// </summary>
        /// <param name="onOff"></param>
        public void ReconstructionRegisterEvents(bool onOff)
        {
            // Every handler is removed first, so calling this repeatedly, for example after
            // deserialization and again on init, never attaches a handler twice. Passing false
            // leaves the object with no handlers at all.
            this.OnRemoveObjectFromViewer -= Reconstruction_OnRemoveObjectFromViewer;
            this.GetContextMenuStripContent -= Reconstruction_GetContextMenuStripContentEvent;
            this.OnApplyTransformationToMesh -= catchApplyTransformationToMesh;
            this.OnMeshChanged -= UpdatePartVisualizers_OnMeshChangedEvent;
            this.OnVisibilityChanged -= UpdatePartVisualizers_OnVisibilityChanged;

            if (onOff)
            {
                this.OnApplyTransformationToMesh += catchApplyTransformationToMesh;
                // Stabilizers get no context menu; all other handlers are attached to them too.
                if(!(this is Stabilizer))
                {
                    this.GetContextMenuStripContent += Reconstruction_GetContextMenuStripContentEvent;
                }
                this.OnVisibilityChanged += UpdatePartVisualizers_OnVisibilityChanged;
                this.OnMeshChanged += UpdatePartVisualizers_OnMeshChangedEvent;
                this.OnRemoveObjectFromViewer += Reconstruction_OnRemoveObjectFromViewer;
            }

            this.OnMouseEnterObject -= Reconstruction_OnMouseEnterObject;
            if (onOff)
            {
                this.OnMouseEnterObject += Reconstruction_OnMouseEnterObject;
            }

            this.OnMouseLeaveObject -= Reconstruction_OnMouseLeaveObject;
            if (onOff)
            {
                this.OnMouseLeaveObject += Reconstruction_OnMouseLeaveObject;
            }

        }

        /// <summary>
        /// called on init and after deserializtion.
        /// repairs the element index in bridge of implant interface parts with missing or duplicate indices, using the index of the other parts of the same tooth.
        /// </summary>
        private void ElementIndexInBridgeWorkaroundFix()
        {
            // Implant interface parts (Ti) with a valid tooth number, element index 0 and a screw
            // channel flag greater than 0 take the index of another part of the same tooth. If no
            // other part of that tooth has one, they get a fresh index one above the current
            // maximum, which is never below 1. For example, with indices {0, 2, 3} the fresh index
            // is 4; with only zeros it is 2.
            if (m_Parts == null || m_Parts.Count == 0) //data not read. error in load?
                return;
            bool isBadData = false;
            Dictionary<int, int> toothNumberToElementIndex = new Dictionary<int, int>();
            HashSet<int> checkDuplicates = new HashSet<int>();
            for (int x = 0; x < m_Parts.Count; x++)
            {
                Part p = m_Parts[x];
                if (p.surfaceType == SurfaceType.SurfaceInterfaceTi)
                {
                    if (ToothSorter.VALID_TOOTH_NUMBER(p.ToothNumber) && p.ElementIndexInBridge == 0)
                    {
                        if ((GetMeshData_Int("SubObject_IsScrewChannelForPartAboveAbutment_" + p.SubObjectID).GetValueOrDefault()) > 0)
                        {
                            int newValueForElementIndex = -1;
                            isBadData = true;
                            for (int otherParts = 0; otherParts < m_Parts.Count; otherParts++)
                            {
                                if (m_Parts[otherParts].ToothNumber == p.ToothNumber && m_Parts[otherParts].ElementIndexInBridge > 0)
                                {
                                    newValueForElementIndex = m_Parts[otherParts].ElementIndexInBridge;
                                    break;
                                }
                            }
                            if (newValueForElementIndex <= 0)
                            {   //no other part detected with value >0. this is really strange data. assign new index.
                                newValueForElementIndex = m_Parts.Max(p2=>Math.Max(p2.ElementIndexInBridge,1)) + 1;
                            }

                            if (newValueForElementIndex > 0)
                            {
                                p.ElementIndexInBridge = newValueForElementIndex;
                                // Part is written back by index after modification. This suggests
                                // it is a value type, so changing the local copy alone would be
                                // lost.
                                m_Parts[x] = p;
                                toothNumberToElementIndex[p.ToothNumber] = newValueForElementIndex;
                                continue;
                            }
                        }
                    }
                    // Duplicate indices among interface parts also mark the data as bad, even if
                    // no repair was made in the first loop.
                    if (checkDuplicates.Contains(p.ElementIndexInBridge))
                        isBadData = true;
                    checkDuplicates.Add(p.ElementIndexInBridge);
                }
                // Only preparation parts with a positive index define the index of a tooth.
                // Repaired interface parts add their own entry above.
                if (ToothSorter.VALID_TOOTH_NUMBER(p.ToothNumber) && p.ElementIndexInBridge > 0 && p.surfaceType == SurfaceType.Preparation)
                {
                    toothNumberToElementIndex[p.ToothNumber] = p.ElementIndexInBridge;
                }
            }
            // Intact data is left untouched. Otherwise every interface and abutment part of a
            // tooth with a known index is set to that index, and then the screw channel mapping is
            // rebuilt.
            if (!isBadData)
                return;
            for (int x = 0; x < m_Parts.Count; x++)
            {
                Part p = m_Parts[x];
                if (p.surfaceType == SurfaceType.SurfaceInterfaceTi || p.surfaceType == SurfaceType.SurfaceAbutmentTi || p.surfaceType == SurfaceType.SurfaceAbutmentOnHoneycomb)
                {
                    if (toothNumberToElementIndex.ContainsKey(p.ToothNumber))
                        p.ElementIndexInBridge = toothNumberToElementIndex[p.ToothNumber];
                }
                m_Parts[x] = p;
            }
            _ToothIndexToImplantScrewChannelInitIfRequired();
        }

        private void ConstructionInfoDataImporterFix()
        {
            if (m_Parts == null || m_Parts.Count == 0) //data not read. error in load?
                return;
            for (int x = 0; x < m_Parts.Count; x++)
            {
                Part p = m_Parts[x];
                // This runs only when the application setting is on. It handles only preparation
                // parts whose stored flag is exactly 0 or 1, that have not yet been marked as
                // fixed, and that carry imported construction info data.
                if (p.surfaceType == SurfaceType.Preparation && ApplicationSettings.NestingDataImportFromConstructionInfoHealImplantLibraryEntryWithInterfaceIssueThatMayHaveExistedInDataSince2014To2022)
                {
                    int oldVal = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + p.SubObjectID).GetValueOrDefault(-1);
                    if (oldVal < 0) continue; //no issue

                    string isFixedSetString = GetMeshData_String("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID);
                    int isFixedSet = GetMeshData_Int("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID).GetValueOrDefault(-1);
                    // The fixed marker may be stored either as an int or as the string "1"; both
                    // count as already fixed.
                    if (isFixedSet < 0 && String.Equals(isFixedSetString, "1")) isFixedSet = 1;

                    if (isFixedSet >= 1) //already fixed
                        continue;

                    if (oldVal != 0 && oldVal != 1)
                        continue; //not a valid value, means it should be ignore.

                    string incomingImportStringFromConstructionInfo = GetMeshData_String("SubObject_ConstructionInfoImport_" + p.SubObjectID); //do we reeally have incomming data from construction info to verify? 
                    if (String.IsNullOrWhiteSpace(incomingImportStringFromConstructionInfo))
                        continue;


                    int oldValOriginal = oldVal;
                    //attempt to calc what it looks like..
                    if (oldVal == 0) oldVal = 1;
                    else oldVal = 0;


                    string implDescriptorString = GetMeshData_String("SubObject_ImplantDescriptor_" + p.SubObjectID);
                    if (implDescriptorString != null)
                    {
                        ImplantConfig cfg = ImplantLibrary.CAMDescriptorForSelectedToImplantConfig(implDescriptorString);
                        if (cfg != null)
                            oldVal = cfg.SelectedIsWithInterface ? 1 : 0;
                    }
                    if (oldValOriginal != oldVal)//we could change it
                    {
                        DentalConfig.ErrorReporting.AddSessionEvent("Nesting.Reconstruction.ConstructionInfoDataImporterFix.SubObject_ImplantLibraryEntryWithInterfaceFix(OldValue=" + oldValOriginal.ToString() + ", NewValue=" + oldVal.ToString() + ")");
                        SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterface_" + p.SubObjectID, oldVal);
                    }
                    // The part is marked as fixed even when the value stayed the same, so each
                    // part is examined at most once.
                    SetMeshData_Int("SubObject_ImplantLibraryEntryWithInterfaceConstructionInfoImporterValueFixed_" + p.SubObjectID, 1);
                }
            }
        }

        /// <summary>
        /// sets the IsConfidential flag if this flag is required as e.g. ApplicationSettings.
        /// </summary>
        internal virtual void IsConfidentialSetActivateByInputDataIfRequired()
        {
            // This only ever switches confidentiality on, never off. Either the global setting or
            // any save file name with a confidential extension is enough.
            if(!IsConfidential)
            {
                if(ApplicationSettings.NestingForceConfidentialFlagForAll)
                {
                    IsConfidentialActivateNow();
                    return;
                }
                var saveFilesNames = SaveFileNames;
                if (saveFilesNames != null && saveFilesNames.Count > 0)
                {
                    foreach (string saveFileName in saveFilesNames)
                    {
                        //make nesting confidential if input file name has specific endings
                        if (ViewerObject.HasConfidentialFileNameExtension(saveFileName))
                        {
                            IsConfidentialActivateNow();
                            return;
                        }
                    }
                }
            }
        }

        public virtual bool IsNestingQueueForbiddenDueToConfidentialReasons
        {
            get
            {
                return IsNestingQueueForbiddenDueToConfidentialReasonsForObject(this);
            }
        }
        private static bool IsNestingQueueForbiddenDueToConfidentialReasonsForObject(Reconstruction rec)
        {
            if (rec == null || rec.VertexCount == 0)
                return false;
            // Confidential or forged-only data never goes to the queue without the encrypted file
            // format. With that format, it is allowed only when a virtual gingiva design or matrix
            // part is present. Empty objects are never blocked.
            if (rec.OutputAsForgedMeshOnly || rec.IsConfidential)
            {   //VERY IMPORTANT END-TO-END CONFIDENTIAL CHECKS
                if (!Nesting.IsEncryptedNestingFileFormatAvailable)
                    return true; //really do not output

                //allowed to output with confidential data
                if (
                    rec.HasVirtualGingivaDesign || rec.PartsInGlobalCS.Any(p => p.ToothPartType.GetValueOrDefault() == ToothPartType.VirtualGingivaDesign || p.ToothPartType.GetValueOrDefault() == ToothPartType.VirtualGingivaMatrix)
                    )
                {
                    return false;
                }

                return true; //data is confidential but no special data part that would indicate the product must be nestable. so do not nest to protect confidential data
            }
            return false;
        }


        /// <summary>
        /// called after deserializtion. attaches events because events are not serialized by default.
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        void OnReconstructionDeserialized(StreamingContext context)
        {
            ReconstructionRegisterEvents(true);
            // A distance marker restored by deserialization is discarded, so a fresh one is built
            // from the current state.
            if (m_DistanceMarker != null)
            {
                m_DistanceMarker.Dispose();
                m_DistanceMarker = null;
            }

            // Older files keep materials only as name strings. Each name is used both as the first
            // and the second constructor argument.
            if (_MaterialTypesFromProjectFile != null && _ConstructionMaterialTypesFromProjectFile == null)
            {
                _ConstructionMaterialTypesFromProjectFile = new List<ConstructionMaterial>();
                foreach (string _mat in _MaterialTypesFromProjectFile)
                {
                    _ConstructionMaterialTypesFromProjectFile.Add(new ConstructionMaterial(_mat, _mat, null, null));
                }
            }

            if (m_Supports != null)
            {
                // The loop iterates over a copy because supports are removed from the live list
                // during the loop.
                foreach (Support s in new List<Support>(m_Supports))
                {
                    if (s.IsDisposedViewerObject)
                    {
                        m_Supports.Remove(s);
                    }
                }
            }

            // Order matters: element indices are repaired before the import fix and the
            // confidentiality check read the part data.
            ElementIndexInBridgeWorkaroundFix();
            ConstructionInfoDataImporterFix();
            IsConfidentialSetActivateByInputDataIfRequired();
        }

        /// <summary>
        /// no action on mouse enter
        /// </summary>
        /// <param name="argsMayBeNull"></param>
        void Reconstruction_OnMouseEnterObject(ViewerMouseEventArgs argsMayBeNull)
        {
        }

        /// <summary>
        /// no action on mouse leave
        /// </summary>
        /// <param name="argsMayBeNull"></param>
        void Reconstruction_OnMouseLeaveObject(ViewerMouseEventArgs argsMayBeNull)
        {
        }

        /// <summary>
        /// overrides the base method, calls the base implementation only
        /// </summary>
        /// <param name="vobj"></param>
        /// <param name="copyMesh"></param>
        /// <param name="deleteOldMesh"></param>
        public override void SetMeshFrom(ViewerObject vobj, bool copyMesh, bool? deleteOldMesh)
        {
            base.SetMeshFrom(vobj, copyMesh, deleteOldMesh);
        }

        /// <summary>
        /// returns the nesting queue file name from the objects mesh data, or null if the parts have different names
        /// </summary>
        /// <returns>filename</returns>
        public string NestingQueueFileNameFromMeshData
        {
            get
            {
                string partNameNoRule = GetMeshData_String("SubObject_NestingQueueFileName");
                int? cnt = GetMeshData_Int("SubObject_Count");
                if (cnt.HasValue)
                {
                    int numberOfSubParts = cnt.Value;
                    if (numberOfSubParts > 0)
                    {
                        for (int i = 0; i < numberOfSubParts; ++i)
                        {
                            string pnr = GetMeshData_String("SubObject_NestingQueueFileName_" + i);
                            // The property returns null when two parts carry different non-empty
                            // names. Empty per-part names are ignored, and the name without an
                            // index is used as the start value.
                            if (pnr != null && pnr != "")
                            {
                                if (partNameNoRule == null || partNameNoRule == "")
                                    partNameNoRule = pnr;
                                else
                                    if (partNameNoRule != pnr)
                                        return null; //dont know
                            }
                        }
                    }
                }
                return partNameNoRule;
            }
            set
            {
                SetMeshData_String("SubObject_NestingQueueFileName", value);

                int? cnt = GetMeshData_Int("SubObject_Count");
                if (cnt.HasValue)
                {
                    int numberOfSubParts = cnt.Value;
                    if (numberOfSubParts > 0)
                    {
                        for (int i = 0; i < numberOfSubParts; ++i)
                        {
                            // The setter writes the same name to the object key, to every indexed
                            // sub part key, and to every part, so the getter then returns a single
                            // consistent name.
                            SetMeshData_String("SubObject_NestingQueueFileName_" + i, value);
                        }
                    }
                }
                if (this.m_Parts != null)
                {
                    for (int i = 0; i < this.m_Parts.Count; ++i)
                    {
                        var part = this.m_Parts[i];
                        part.NestingQueueFileName = value;
                        this.m_Parts[i] = part;
                    }
                }
            }
        }

        /// <summary>
        /// file name of the object. falls back to the nesting queue file name from the mesh data if empty, except for material blocks and stabilizers.
        /// </summary>
        public override string FileName
        {
            get
            {
                // Material blocks and stabilizers never fall back to the queue file name.
                if (this is MaterialBlock || this is Stabilizer)
                    return base.FileName;
                string fileName = base.FileName;
                if (fileName == null || fileName == "")
                    return NestingQueueFileNameFromMeshData;
                return fileName;
            }
            set
            {
                base.FileName = value;
            }
        }

        private bool? _IsConnectionForbidden = false;

        /// <summary>
        /// current scale factor of the mesh
        /// </summary>
        private double _ScaleFactorCurrently = 1.0d;

        /// <summary>
        /// returns the current scale factor.
        /// </summary>
        public double ScaleFactorCurrently
        {
            get
            {
                return _ScaleFactorCurrently;
            }
        }

        /// <summary>
        /// converts a scale factor into a shrink amount in percent. e.g. a scale factor of 0.8 would return 20% shrink amount
        /// </summary>
        /// <param name="scaleFactor"></param>
        public static double ScaleFactorToShrinkPercentage(double scaleFactor)
        {
            // The scale factor s maps to (1 - 1/s) * 100. For example, 1.25 gives 20 and 0.8 gives
            // -25. Zero and NaN return 0.
            if (scaleFactor == 0 || Double.IsNaN(scaleFactor))
                return 0;
            return (1 - 1 / scaleFactor) * 100.0d;
        }

        /// <summary>
        /// converts the amount to shrink in percentage to a scale factor percentage
        /// </summary>
        /// <param name="shrinkPercentage"></param>
        public static double ShrinkPercentageToScaleFactor(double shrinkPercentage)
        {
            // This is the inverse of the method above: 20 gives 1.25. A value of 100 divides by
            // zero and gives infinity.
            return 1 / (1 - shrinkPercentage / 100.0d);
        }


        /// <summary>
        /// this method will not do any scaling, it will just stamp in the 'MaterialScaleFactor' mesh meta data + other data accordingly
        /// to shrink percentage as well as to _ScaleFactorCurrently
        /// </summary>
        /// <param name="sf"></param>
        public void __ScaleFactorCurrentlySetValueWithoutScaling(double sf)
        {
            // Values outside (0.001, 1000], NaN and infinity are reported and replaced by 1 rather
            // than rejected.
            if (double.IsNaN(sf) || double.IsInfinity(sf) || sf <= 0.001 || sf > 1000)
            {
                DentalConfig.ErrorReporting.HandleException(new Exception("Nesting got invalid Scale Factor:" + sf.ToString()));
                sf = 1;
            }
            _ScaleFactorCurrently = sf;
            SetMeshData_Double("SubObject_MaterialScaleFactor", sf);
            SetMeshData_Double("SubObject_MaterialShrinkPercentage", ScaleFactorToShrinkPercentage(sf));
        }

        /// <summary>
        /// scales this reconstruction to the given absolute scale factor, relative to the current scale factor.
        /// the mesh of material blocks and stabilizers is not scaled.
        /// </summary>
        /// <param name="scaleFactor"></param>
        public virtual void ScaleAbsolute(double scaleFactor)
        {
            if (scaleFactor <= 0 || double.IsNaN(scaleFactor) || double.IsInfinity(scaleFactor))
                return;
            if (Location.isNaN_Or_Infinity)
                return;
            // The scale is applied relative to the current factor. For example, going from 1.25 to
            // 1.5 scales the mesh by 1.2. An invalid current factor is treated as 1.
            double factor = scaleFactor;
            double current_sf = ScaleFactorCurrently;
            if (!(current_sf <= 0 || double.IsNaN(current_sf) || double.IsInfinity(current_sf)))
                factor /= current_sf;
            if (factor != 1.0d)
            {
                if (!(this is MaterialBlock) && !(this is Stabilizer))
                    GreenBody.ScaleNestingPart(this, factor);
            }
            // The new factor is recorded even for blocks and stabilizers, whose mesh is never
            // scaled.
            __ScaleFactorCurrentlySetValueWithoutScaling(scaleFactor);
        }

        public List<ConstructionMaterial> MaterialTypesFromProjectFile
        {
            get
            {
                if (_ConstructionMaterialTypesFromProjectFile == null)
                    return new List<ConstructionMaterial>();
                return _ConstructionMaterialTypesFromProjectFile;
            }
        }

        public RetVal SaveToFileWithoutScaling(MeshFileFormat fmt, string fname)
        {
            Matrix4 scalingShrink = Matrix4.Identity;
            // The shrink is undone around the location, so the saved file has the unscaled size.
            // For example, a factor of 1.25 saves at 0.8.
            if(ScaleFactorCurrently > 0 && ScaleFactorCurrently != 1.0 && !(this is MaterialBlock) && !(this is Stabilizer))
            {
                scalingShrink = Matrix4.Scaling(1.0 / ScaleFactorCurrently, this.Location);
            }
            return SaveToFile(fmt, fname, scalingShrink);
        }

        /// <summary>
        /// creates a reconstruction by merging the given objects
        /// </summary>
        /// <param name="nesting"></param>
        /// <param name="objects"></param>
        public Reconstruction(Nesting nesting, List<ViewerObject> objects)
            : base(nesting.Scene)
        {
            if (objects != null)
            {
                foreach (var v in objects)
                {
                    if (v.FileName != null)
                    {
                        // These extensions are refused. The object is disposed before the throw so
                        // a half-built object does not remain. Note that the confidential branch
                        // below throws without disposing.
                        if (v.FileName.ToLowerInvariant().EndsWith(".sdfa") || v.FileName.ToLowerInvariant().EndsWith(".drmsdfa") || v.FileName.ToLowerInvariant().EndsWith(".csdfa"))
                        {
                            base.Dispose();
                            throw new Exception("Unsupported File Format");
                        }
                    }
                    if (v.IsConfidential && !Nesting.IsEncryptedNestingFileFormatAvailable)
                    {
                        throw new Exception("Unsupported File Format");
                    }
                }
            }
            this.m_Nesting = nesting;

            {
                //merge parts
                var ob = GreenBody.MergeNestingParts(objects, false);

                if (ob != null)
                {
                    this.SetMeshFrom(ob, false, true);
                    ob = null;
                }

                GreenBody.RecapitulateMissingSubObjectCount(this, true);
                this.InitializeDefaults();
                // The expected part count is computed but not used further here. An object without
                // a count counts as 1, and a count of 0 also counts as 1.
                if (objects != null && objects.Count > 0)
                {
                    {
                        int totalNumberOfExpectedParts = 0;
                        foreach (var v in objects)
                        {
                            int? xx = v.GetMeshData_Int("SubObject_Count");
                            if (xx.HasValue)
                                totalNumberOfExpectedParts += Math.Max(xx.Value, 1);
                            else
                                ++totalNumberOfExpectedParts;
                        }
                        UpdateNameShort();
                        m_OriginalObjects = new List<ViewerObject>(objects);
                        Reco_ExtractSubObjectParts(true);
                    }
                }

                UpdatePartVisualizers();
                UpdateDistanceMarkerState(false);
            }
        }

        void catchApplyTransformationToMesh(ViewerObject v, Matrix4 mat)
        {
            // Zero and identity transforms cause no work. Any other move re-extracts the parts and
            // refreshes the markers and supports.
            if (mat.isZero || mat.isIdentity)
                return;
            ClearSurfaceVisualizationModeIfNeeded(false);
            Reco_ExtractSubObjectParts(false);
            if (m_DistanceMarker != null)
            {
                // The marker is moved with the full world matrix of this object, not with the
                // incoming delta matrix.
                m_DistanceMarker.ApplyTransformationToMeshRelative(this.MatrixToWorld);
            }
            UpdatePartVisualizers();
            UpdateVisualizers();
            UpdateDistanceMarkerState(false);
            UpdateSupportMovement();
            // Supports are re-enqueued only for connectable objects that are added to a nesting;
            // fixed reconstructions are excluded.
            if (!(this is FixedReconstructions) && IsConnectable)
            {
                if (Nesting != null && IsAddedToNesting)
                    Nesting.UpdateSupportsEnqueue(this, false);
            }
        }

        /// <summary>
        /// the objects this reconstruction was merged from
        /// </summary>
        [NonSerialized]
        private List<ViewerObject> m_OriginalObjects = new List<ViewerObject>();
        /// <summary>
        /// The list is returned as a copy, so callers cannot change the stored original objects.
        /// </summary>
        public List<ViewerObject> OriginalObjects { get { return new List<ViewerObject>(m_OriginalObjects); } }

        private List<Support> m_Supports = new List<Support>();

        private List<Part> m_Parts = new List<Part>();

        /// <summary>
        /// constructor that may throw an exception if the file format is not supported.
        /// </summary>
        /// <param name="nesting">nesting this reconstruction belongs to</param>
        /// <param name="fileName">file to load</param>
        /// <param name="addToViewer">determines whether to add the reconstruction to the viewer after read</param>
        /// <param name="fmt">the mesh input file format</param>
        public Reconstruction(Nesting nesting, string fileName, bool addToViewer, MeshFileFormat fmt)
            : base(nesting.Scene, fileName, addToViewer, false, fmt)
        {
            if (FileName != null)
            {
                if (FileName.ToLowerInvariant().EndsWith(".sdfa") || FileName.ToLowerInvariant().EndsWith(".drmsdfa") || FileName.ToLowerInvariant().EndsWith(".csdfa"))
                {
                    base.Dispose();
                    throw new Exception("Unsupported File Format");
                }
            }
            GreenBody.RecapitulateMissingSubObjectCount(this, true);
            m_Nesting = nesting;
            InitializeDefaults();
        }

        /// <summary>
        /// used to temporarily store index to this object in written file so that this object can determine whether the 'added index before write' has remained unchanged or not.
        /// </summary>
        public int _UpdateMetaDataBeforeWriting_CurrentReconstructionIDInWrittenFile = -1;

        /// <summary>
        /// last problem count of the distance marker, -1 if unknown.
        /// </summary>
        [NonSerialized]
        public int _DistanceMarkerLastProblemCount = -1;

        /// <summary>
        /// feature label marking the points of the mesh that are in the allowed open area of the holder clamp.
        /// </summary>
        public readonly FeatureLabel HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel = (FeatureLabel)int.MinValue;

        /// <summary>
        /// feature label marking the allowed open area restricted by start and end point.
        /// </summary>
        public readonly FeatureLabel HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_RestrictedByStartAndEndPoint = (FeatureLabel)(1 << 30);


        /// <summary>
        /// mesh data keys of the open area settings
        /// </summary>
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_FeatureLabel_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_FeatureLabel_AllowedArea";
        public readonly string HolderClampOpenArea_UsedInReconstruction_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction";
        public readonly string HolderClampOpenArea_UsedInReconstructionID_MetaData = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstructionID";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartPoint = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_StartPoint";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndPoint = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_EndPoint";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_StartAngle";
        public readonly string HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle = "SubObject_HolderClampOpenAreaDefinitionUsedInReconstruction_EndAngle";

        /// <summary>
        /// the stabilizer associated with this reconstruction.
        /// </summary>
        public Stabilizer Stabilizer
        {
            get
            {
                // The stabilizer is held only weakly. A stabilizer that was collected, disposed or
                // has no triangles reads as null.
                if (m_StabilizerRef == null)
                    return null;
                Stabilizer stab = m_StabilizerRef.Target as Stabilizer;
                if (stab == null)
                    return null;
                if (stab.IsDisposedViewerObject || stab.TriangleCount == 0)
                    return null;
                return stab;
            }
            set
            {
                bool hadvalue = this.Stabilizer != null;
                if (value == null)
                    m_StabilizerRef = null;
                else
                    m_StabilizerRef = new WeakReference(value);
                // The marker is refreshed when a stabilizer is set, or when a real one is cleared.
                // Clearing when none was present does nothing.
                if ((value != null) || (hadvalue && value == null))                
                    UpdateDistanceMarkerState(false);
            }
        }

        public IReadOnlyList<AbrasiveProtectionCollider> AbrasiveProtectionCollider
        {
            get
            {
                if (_AbrasiveProtectionCollider == null)
                    return new List<AbrasiveProtectionCollider>();
                return _AbrasiveProtectionCollider;
            }
        }
        public void AddAbrasiveProtectionCollider(AbrasiveProtectionCollider col)
        {
            if (col == null)
                return;
            if (_AbrasiveProtectionCollider == null)
                _AbrasiveProtectionCollider = new List<AbrasiveProtectionCollider>();
            if (!_AbrasiveProtectionCollider.Contains(col))
                _AbrasiveProtectionCollider.Add(col);
            // The back reference is set even when the collider was already in the list.
            col.Reconstruction = this;
        }
        public bool RemoveAbrasiveProtectionCollider(AbrasiveProtectionCollider col)
        {
            if (_AbrasiveProtectionCollider == null)
                return false;
            return _AbrasiveProtectionCollider.Remove(col);
        }

        public void RemoveAbrasiveProtectionColliderAll()
        {
            if (_AbrasiveProtectionCollider == null)
                return;
            // The list is dropped instead of cleared, and the colliders keep their back reference.
            _AbrasiveProtectionCollider = null;
        }


        /// <summary>
        /// gets the current minimum distance as it is computed and enforced on all inter-recontruction checkups.
        /// </summary>
        public double BlockMinmumDistance
        {
            get
            {
                return m_BlockMinmumDistance;
            }
        }

        /// <summary>
        /// gets the current material block angle as it is used for minimum distance enforceable by the material block
        /// </summary>
        public double BlockMaterialSpaceAngle
        {
            get
            {
                return m_BlockMaterialSpaceAngle;
            }
        }

        /// <summary>
        /// gets the minimum distance of this reconstruction.
        /// </summary>
        public double ReconstructionMinimumDistance
        {
            get
            {
                return m_ReconstructionMinimumDistance;
            }
        }


        /// <summary>
        /// sets the material empty space and angle. updates the distance marker and the supports if a value changed.
        /// </summary>
        public bool SetMaterialEmptySpace(double materialSpace, double materialSpaceAngle)
        {
            // Virtual gingiva designs cannot go below the minimum slider value; material blocks
            // are exempt.
            if (HasVirtualGingivaDesign && !(this is MaterialBlock)) 
            {
                double virtGingMaterialBlockSpacing = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                if (!double.IsNaN(virtGingMaterialBlockSpacing))
                {
                    if (materialSpace < virtGingMaterialBlockSpacing)
                    {
                        materialSpace = virtGingMaterialBlockSpacing;
                    }
                }
            }

            // Block and reconstruction distance are always set to the same value. Work is done
            // only when something changed, and the result is always true.
            if (this.m_BlockMinmumDistance != materialSpace || this.m_ReconstructionMinimumDistance != materialSpace || materialSpaceAngle != m_BlockMaterialSpaceAngle)
            {
                this.m_BlockMinmumDistance = materialSpace;
                this.m_ReconstructionMinimumDistance = materialSpace;
                this.m_BlockMaterialSpaceAngle = materialSpaceAngle;
                if (m_DistanceMarker != null)
                {
                    UpdateDistanceMarkerState(true);
                }
                if (this.Supports.Count > 0)
                {

                    // Supports are not re-enqueued while the object is in a CNC file.
                    bool isCnc = IsInCNCFile == true;
                    if (!isCnc)
                        this.Nesting.UpdateSupportsEnqueue(this, checkIfShiftIsRequired: false);
                }
            }
            return true;
        }
    }
}
