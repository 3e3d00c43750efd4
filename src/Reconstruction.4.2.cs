/*
 * Builds the settings that tell the material-removal check how much empty space each
 * reconstruction needs around it in a material block, runs that check for a group of
 * reconstructions, and temporarily colours the ones with problems. VisualizeMissingMaterial asks
 * GenerateRemoveMaterialProperties for one property set per nesting collider and passes the list
 * to VisualizePointsOutsideBlock. It then reads each set's resultInt1 back into a
 * per-reconstruction dictionary. When a problem is reported, texture slot 1 is switched on and a
 * DispatcherTimer is started whose Tick handler switches it off again. The same partial class also
 * keeps the m_Supports list that the support-update methods iterate, copies parts and finds the
 * nearest part to a point.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using static DentalBaseDotNet.GreenBody;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        #region Reconstruction object

        /// <summary>
        /// Runs once per colouring. It stops its own timer first so it does not tick again, and any
        /// exception from Stop is ignored. It then disposes the nesting's optional error marker. It
        /// clears texture slot 1 and requests a redraw only if this object is still alive, because
        /// SetTexture must not reach a disposed viewer object.
        /// </summary>
        private void _VisualizeMissingMaterial_TimeOff_Tick(object sender, System.EventArgs e)
        {
            try
            {
                if (_VisualizeMissingMaterial_TimeOff != null)
                {
                    _VisualizeMissingMaterial_TimeOff.Stop();
                }
            }
            catch (System.Exception)
            {
            }

            // This step comes before the disposed check, so the error marker is released even when
            // this reconstruction has already been disposed.
            if (this.Nesting != null && this.Nesting._optional_error_marker != null)
            {
                this.Nesting._optional_error_marker.Dispose();
            }

            if (IsDisposedViewerObject)
            {
                return;
            }

            this.SetTexture(1, false, null);
            Scene.EnforceDrawSoon();
        }

        /// <summary>
        /// Keeps BlockMinmumDistance within the slider range taken from the nesting parameters.
        /// When a virtual gingiva design exists, each bound is replaced by its gingiva-specific
        /// value, but only if that value is a positive number; NaN or zero keeps the normal bound.
        /// On a clamp it calls SetMaterialEmptySpace with the bound and the current angle and
        /// returns true. Example: min 0.5, max 2.0, distance 0.3 gives SetMaterialEmptySpace(0.5,
        /// angle) and true; a distance of 2.5 gives 2.0 and true.
        /// </summary>
        public bool ClampMaterialEmptySpaceToAllowedRange()
        {
            double min = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSlider);
            double max = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSlider);

            if (HasVirtualGingivaDesign)
            {
                double minIfVirtualGingivaExists = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMinSliderIfVirtualGingivaExists);
                if (!Double.IsNaN(minIfVirtualGingivaExists) && minIfVirtualGingivaExists > 0)
                {
                    min = minIfVirtualGingivaExists;
                }

                double maxIfVirtualGingivaExists = GetNestingParameterOrDefault(NestingParam.MaterialEmptySpaceMaxSliderIfVirtualGingivaExists);
                if (!Double.IsNaN(maxIfVirtualGingivaExists) && maxIfVirtualGingivaExists > 0)
                {
                    max = maxIfVirtualGingivaExists;
                }
            }

            // A NaN or non-positive distance means no block distance is set, so clamping is
            // skipped and the method falls through to the angle reset and returns false.
            if (!(Double.IsNaN(BlockMinmumDistance) || BlockMinmumDistance <= 0))
            {
                if (BlockMinmumDistance < min)
                {
                    SetMaterialEmptySpace(min, m_BlockMaterialSpaceAngle);
                    return true;
                }

                if (BlockMinmumDistance > max)
                {
                    SetMaterialEmptySpace(max, m_BlockMaterialSpaceAngle);
                    return true;
                }
            }

            // The angle is reset to 0 only on the non-clamping path. This covers an in-range
            // distance and an unset one. A clamp keeps the existing angle, because that angle was
            // passed to SetMaterialEmptySpace.
            if (m_BlockMaterialSpaceAngle > 0)
            {
                m_BlockMaterialSpaceAngle = 0;
            }

            return false;
        }

        /// <summary>
        /// Whichever of the two minimums is stricter wins. Example: ReconstructionMinimumDistance
        /// 0.8 and BlockMinmumDistance 1.2 gives 1.2. GenerateRemoveMaterialProperties uses this
        /// value as the MaterialEmptySpace.
        /// </summary>
        public double MinimumDistance
        {
            get
            {
                return Math.Max(ReconstructionMinimumDistance, BlockMinmumDistance);
            }
        }

        /// <summary>
        /// In premill abutment mode the nesting's fixed Z stamp-out axis is used unchanged. In
        /// every other case, including a null Nesting, the milling axis is computed and clamped to
        /// the stamp-out machine limits.
        /// </summary>
        public Vec3 CalculateStampOutAxis()
        {
            if (Nesting != null && Nesting.InPremillAbutmentMode)
            {
                return Nesting.StampOutAxisZ;
            }
            return this.CalculateMillingAxis(true, ClampMachineAxisLimits.StampOut);
        }
        
        /// <summary>
        /// The distance-marker curve smoothing settings are always copied from ApplicationSettings.
        /// Every other field is filled only for nesting colliders; any other object gets a property
        /// set with just the smoothing values. For a collider it sets the z offset, side angle,
        /// empty space, stamp-out axis, type flag and, optionally, the live distance marker. It can
        /// also add a list of extra sub-parts, each giving a part axis, a sign restriction, an
        /// offset and optionally a margin point array. Finally it adds holder clamp open-area data.
        /// </summary>
        public RemoveMaterialProperties GenerateRemoveMaterialProperties(bool useExistingVisualizationDistanceMarker)
        {
            RemoveMaterialProperties rprop = new RemoveMaterialProperties();
            {
                rprop.NestingSmoothDistanceMarkerCurves = ApplicationSettings.NestingSmoothDistanceMarkerCurves;
                rprop.NestingSmoothDistanceMarkerCurvesMaxSkipLength = ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxSkipLength;
                rprop.NestingSmoothDistanceMarkerCurvesMaxInteriorError =
                    ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxInteriorError;
                rprop.NestingSmoothDistanceMarkerCurvesMaxExteriorError =
                    ApplicationSettings.NestingSmoothDistanceMarkerCurvesMaxExteriorError;
                rprop.NestingSmoothDistanceMarkerCurvesSubdivisionLimit =
                    ApplicationSettings.NestingSmoothDistanceMarkerCurvesSubdivisionLimit;
                rprop.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit =
                    ApplicationSettings.NestingSmoothDistanceMarkerCurvesMinEdgeLengthInit;

                if (IsNestingCollider)
                {
                    GetNestingParameterOrDefault(NestingParam.MaterialBlockUntouchableBorder);
                    double zUntouchMat = 0;

                    // Stabilizers get a z offset of Double.MinValue and ignore missing material.
                    // FixedReconstructions also ignore missing material. Every other collider
                    // keeps a z offset of 0 and has missing material reported.
                    var stab = this as Stabilizer;
                    if (stab != null)
                    {
                        zUntouchMat = Double.MinValue;
                        rprop.ignoreMissingMaterial = true;
                    }

                    if (this is FixedReconstructions)
                    {
                        rprop.ignoreMissingMaterial = true;
                    }

                    // The empty space starts at 0 and takes exactly MinimumDistance, the larger of
                    // the reconstruction and block minimums.
                    double emptySpace = 0;

                    emptySpace += MinimumDistance;

                    rprop.ZOffset = zUntouchMat;
                    rprop.SideAngle = BlockMaterialSpaceAngle;
                    rprop.MaterialEmptySpace = emptySpace;
                    rprop.MaterialToRemove = this;
                    rprop.StampOutAxisWorld = CalculateStampOutAxis();
                    rprop.typeFlag = RemoveMaterialProperties_TypeFlag;
                    // An existing distance marker is handed over only when the caller asks for it
                    // and the marker is not disposed; otherwise the field stays unset.
                    // VisualizeMissingMaterial always asks for it.
                    if (useExistingVisualizationDistanceMarker)
                    {
                        if (m_DistanceMarker != null && !m_DistanceMarker.IsDisposedViewerObject)
                        {
                            rprop.optionalExistingDistanceMarkerOpenWithTwoConnectionCurvesMarked = m_DistanceMarker;
                        }
                    }

                    // Lower bound for most sub-part offsets, applied through Math.Max below.
                    // Example: factor 1.5 and BlockMinmumDistance 0.4 give 0.6, so a configured
                    // offset of 0.5 is raised to 0.6 while 0.8 stays 0.8. Implant geometry, screw
                    // channel, attachment and default offsets are not raised.
                    double rayCurveDistanceMax = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ApplyStampOutDistanceMaxFactor) * BlockMinmumDistance;
                    bool useStampOutInSecondaryDirections = true;
                    // Premill abutment mode sets the nesting's Z axis as the stamp-out axis again
                    // and turns off all secondary directions, so no sub-parts are generated.
                    if (Nesting.InPremillAbutmentMode)
                    {
                        rprop.StampOutAxisWorld = Nesting.StampOutAxisZ;
                        useStampOutInSecondaryDirections = false;
                    }

                    // Sub-parts need parts, the global secondary-direction setting and non-premill
                    // mode. The parts are taken in global coordinates to match the world stamp-out
                    // axis they are compared with.
                    if (m_Parts != null && m_Parts.Count > 0 && ApplicationSettings.NestingStampOutInSecondaryDirections && useStampOutInSecondaryDirections)
                    {
                        List<Part> parts = PartsInGlobalCS;
                        for (int i = 0; i < parts.Count; i++)
                        {
                            SurfaceType pType = parts[i].surfaceType;
                            Part p = parts[i];
                            bool isAttachmentPart = false;
                            // A part takes the preparation-margin path if its type is
                            // PMMA_Prepartion_Margin. A type-650 part also takes it when the
                            // bite-splint setting is on and its margin point array has at least
                            // one point. A null size compares as false, so such a part falls
                            // through to the type filter below.
                            bool usePreparationMargin = pType == SurfaceType.PMMA_Prepartion_Margin;
                            if (!usePreparationMargin && pType == (SurfaceType)650 && ApplicationSettings.NestingStampOutInSecondaryDirectionsBiteSplints)
                            {
                                int? margin = GetMeshData_PointArraySize("SubObject_MarginPreparation_" + p.SubObjectID);
                                usePreparationMargin = margin > 0;
                            }

                            // The primary axis falls back from the insertion axis to the bridge
                            // insertion axis and then to axisO. A part with none of them valid
                            // gets no sub-part. The secondary axis is axisSecondary when valid;
                            // otherwise axisO is used, but only for attachments, DXUU_2, DXUU or
                            // type 801.
                            if (usePreparationMargin)
                            {
                                Vec3 pAxis = p.axisInsertion;
                                Vec3 pAxisSecondary = Vec3.Zero;

                                if (!p.axisSecondary.isNaN_Or_Infinity && !p.axisSecondary.isZeroVector)
                                {
                                    pAxisSecondary = p.axisSecondary;
                                }
                                else if (!p.axisO.isNaN_Or_Infinity && !p.axisO.isZeroVector)
                                {
                                    if (p.IsAttachment || p.surfaceType == SurfaceType.DXUU_2 || p.surfaceType == SurfaceType.DXUU || p.surfaceType == (SurfaceType) 801)
                                    {
                                        pAxisSecondary = p.axisO;
                                    }
                                }

                                if (pAxis.isZeroVector || pAxis.isNaN_Or_Infinity)
                                {
                                    pAxis = p.axisInsertionForBridge;
                                }

                                if (pAxis.isZeroVector || pAxis.isNaN_Or_Infinity)
                                {
                                    pAxis = p.axisO;
                                }

                                if (pAxis.isZeroVector || pAxis.isNaN_Or_Infinity)
                                {
                                    continue;
                                }

                                // The secondary axis is dropped when it is invalid or points the
                                // same way as the primary axis, that is when the dot product is
                                // within 1e-4 of 1. An exactly opposite axis, with a dot of -1,
                                // still counts as usable.
                                bool isSecondaryAxisUsable = !pAxisSecondary.isNaN_Or_Infinity && !pAxisSecondary.isZeroVector && Math.Abs(pAxis.Dot(pAxisSecondary) - 1) > 1e-4; // ist Kollinear mit pAxis?

                                // Index 0 adds a sub-part for the primary axis and index 1 adds
                                // one for the secondary axis, so a part adds at most two.
                                for (int indexPrimarySecy = 0; indexPrimarySecy < 2; indexPrimarySecy++)
                                {
                                    if (indexPrimarySecy == 1 && !isSecondaryAxisUsable)
                                    {
                                        continue;
                                    }
                                    Vec3 currentPartAxis = indexPrimarySecy == 0 ? pAxis : pAxisSecondary;
                                    // Only true preparation-margin parts are turned towards the
                                    // stamp-out side. Example: a dot product of -0.5 flips the
                                    // axis, while -0.1 keeps it. Type-650 parts keep their axis as
                                    // given.
                                    if (p.surfaceType == SurfaceType.PMMA_Prepartion_Margin)
                                    {
                                        if (currentPartAxis.Dot(rprop.StampOutAxisWorld) < -0.2)
                                        {
                                            currentPartAxis = -currentPartAxis;
                                        }
                                    }

                                    RemoveMaterialPropertiesPart sp = new RemoveMaterialPropertiesPart();
                                    {
                                        sp.surfaceTypeRestriction = SurfaceType.PMMA_Prepartion_Margin;
                                        // Without a non-empty margin point array no sub-part is
                                        // added for this axis. The continue moves on to the next
                                        // axis index.
                                        sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginPreparation_" + p.SubObjectID, true);

                                        if (sp.partMarginInsteadOfSurfaceType == null || sp.partMarginInsteadOfSurfaceType.Count == 0)
                                        {
                                            continue;
                                        }

                                        // A secondary-axis sub-part is made only for custom-scan
                                        // telescope and abutment reconstruction types. Abutments
                                        // are limited to the positive axis sign, and a NaN offset
                                        // parameter drops the sub-part.
                                        if (indexPrimarySecy == 1)
                                        {
                                            if ((ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_SourceCustomScanTelescope)
                                            {
                                                sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
                                                if (double.IsNaN(sp.additionalOffset))
                                                {
                                                    continue;
                                                }
                                                sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                            }
                                            else if ((ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_Abutment)
                                            {
                                                sp.partAxisSignRestriction = 1;
                                                sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
                                                if (double.IsNaN(sp.additionalOffset))
                                                {
                                                    continue;
                                                }
                                                sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                        else
                                        {
                                            // The primary-axis offset comes from the bite-splint
                                            // parameter for type 650 and from the
                                            // preparation-margin parameter otherwise. NaN drops
                                            // the sub-part. Ligature molds, type-650 parts, bite
                                            // splints and diagnostic models are limited to the
                                            // negative axis sign; every other type keeps the
                                            // default sign restriction.
                                            sp.additionalOffset = GetNestingParameterOrDefault(pType == (SurfaceType) 650 ? NestingParam.RemoveMaterialAxisOffset_BiteSplint : NestingParam.RemoveMaterialAxisOffset_PrepMargin);

                                            if (double.IsNaN(sp.additionalOffset))
                                            {
                                                continue;
                                            }

                                            sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);

                                            if ((ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_LigMold)
                                            {
                                                sp.partAxisSignRestriction = -1;
                                            }
                                            else if (pType == (SurfaceType) 650 || (ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_BiteSplint || (ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_DiagnosticModel)
                                            {
                                                sp.partAxisSignRestriction = -1;
                                            }
                                        }

                                        // The axis is clamped to the machine limits before it is
                                        // stored. The list is created on the first add, so
                                        // additionalSubParts stays null when no part produces a
                                        // sub-part.
                                        sp.surfaceTypeRestrictionCenter = parts[i].centerOfGravity;
                                        sp.partAxis = currentPartAxis;
                                        sp.partAxis = Nesting.ClampAxis(sp.partAxis, ClampMachineAxisLimits.Machine);
                                        if (rprop.additionalSubParts == null) rprop.additionalSubParts = new List<RemoveMaterialPropertiesPart>();
                                        rprop.additionalSubParts.Add(sp);
                                    }
                                }
                                // Parts handled by the margin path never reach the surface-type
                                // handling below.
                                continue;
                            }

                            // Types 122, DXUU_2, DXUU and 801 always go on. Any other type must be
                            // an attachment or one of the listed preparation types.
                            // isAttachmentPart is assigned only inside this inner test, so it
                            // stays false for the four types above.
                            if (pType != (SurfaceType) 122 && pType != SurfaceType.DXUU_2 && pType != SurfaceType.DXUU && pType != (SurfaceType) 801)
                            {
                                if (!(isAttachmentPart = p.IsAttachment) && pType != SurfaceType.PMMA_Prepartion_ImplantGeometry && pType != (SurfaceType) 14 && pType != SurfaceType.PMMA_Prepartion_LigatureMargin && pType != SurfaceType.PMMA_Prepartion_EmergenceProfile)
                                {
                                    continue;
                                }
                            }

                            // Records the axis of the sub-part added on the first pass. The second
                            // pass is skipped when the insertion axis nearly equals it. If no
                            // sub-part was added first, the zero vector gives a dot product of 0
                            // and nothing is skipped.
                            Vec3 previousAxis = Vec3.Zero;
                            for (int indexCurrentAxis = 0; indexCurrentAxis < 2; indexCurrentAxis++)
                            {
                                // Pass 0 uses the secondary axis, falling back to axisO, and pass
                                // 1 uses the insertion axis. This is the reverse of the order used
                                // in the margin path above.
                                Vec3 partAxisSecondary = p.axisSecondary.isNaN_Or_Infinity || p.axisSecondary.isZeroVector ? p.axisO : p.axisSecondary;
                                Vec3 partAxisInsertion = parts[i].axisInsertion;
                                Vec3 currentAxis = indexCurrentAxis == 0 ? partAxisSecondary : partAxisInsertion;

                                if (indexCurrentAxis == 1 && currentAxis.Dot(previousAxis) >= 0.9999)
                                {
                                    continue;
                                }

                                // The test uses the absolute dot product, so an axis pointing
                                // either way along the stamp-out axis is rejected.
                                if (currentAxis.isNaN_Or_Infinity || currentAxis.isZeroVector || Math.Abs(currentAxis.Dot(rprop.StampOutAxisWorld)) >= 0.9999)
                                {
                                    // parallel to stamp out axes, and therefore not usable here
                                    continue;
                                }

                                // Defaults: no sign restriction, the default offset and no margin
                                // array, so the restriction falls back to the surface type. The
                                // type branches below can override each of these.
                                RemoveMaterialPropertiesPart sp = new RemoveMaterialPropertiesPart();
                                sp.surfaceTypeRestriction = pType;
                                sp.partAxisSignRestriction = 0;
                                sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Default);
                                // Attachments use only the secondary axis, with the attachment
                                // offset. If the part's type also matches a branch below, that
                                // branch can still replace these values.
                                if (isAttachmentPart)
                                {
                                    if (indexCurrentAxis == 1)
                                    {
                                        continue;
                                    }
                                    sp.partAxisSignRestriction = 0;
                                    sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Attachment);
                                }

                                // Type 122 depends on whether the bridge element's screw channel
                                // is angulated. If it is, the insertion axis gets sign -1 with the
                                // implant-geometry screw margin and the secondary axis gets sign
                                // +1 with the margin above the bend. If it is not, or the answer
                                // is null, only the insertion axis is used. These offsets are not
                                // raised to rayCurveDistanceMax.
                                if (pType == (SurfaceType) 122)
                                {
                                    bool? IsScrewChannelAngulated = IsScrewChannelAngulatedOfElementIndexInBridge(p.ElementIndexInBridge);
                                    if (IsScrewChannelAngulated ?? false)
                                    {
                                        if (indexCurrentAxis == 1)
                                        {
                                            sp.partAxisSignRestriction = -1;
                                            sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
                                            sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + p.SubObjectID, true);
                                        }
                                        else
                                        {
                                            sp.partAxisSignRestriction = 1;
                                            sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
                                            sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginScrewAboveAngulatedBend_" + p.SubObjectID, true);
                                        }
                                    }
                                    else
                                    {
                                        sp.partAxisSignRestriction = 0;
                                        if (indexCurrentAxis == 0)
                                        {
                                            continue;
                                        }
                                        sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ScrewChannel);
                                        sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginScrewOnImplantGeometry_" + p.SubObjectID, true);
                                    }
                                }
                                else if (pType == SurfaceType.PMMA_Prepartion_ImplantGeometry ||
                                    pType == SurfaceType.PMMA_Prepartion_EmergenceProfile) // Emergence Profile or Implant Geometry
                                {
                                    // Both types use the insertion axis with sign -1. The
                                    // secondary axis is kept only for emergence profiles whose
                                    // occlusal axis is marked relevant; a null flag counts as not
                                    // relevant.
                                    if (indexCurrentAxis == 0 && (p.surfaceType != SurfaceType.PMMA_Prepartion_EmergenceProfile || !(p.HasRelevantAxisOcclusal ?? false)))
                                    {
                                        continue;
                                    }

                                    sp.partAxisSignRestriction = -1;

                                    if (pType == SurfaceType.PMMA_Prepartion_EmergenceProfile)
                                    {
                                        // The emergence-profile insertion axis uses the
                                        // emergence-profile offset, raised to the lower bound, and
                                        // takes the part's own emergence-profile margin.
                                        if (indexCurrentAxis == 1)
                                        {
                                            sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_EmergenceProfile);
                                            if (double.IsNaN(sp.additionalOffset))
                                            {
                                                continue;
                                            }
                                            sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                            sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + p.SubObjectID, true);
                                        }
                                        else
                                        {
                                            // The emergence-profile secondary axis is kept only
                                            // for abutment or telescope reconstructions, with sign
                                            // +1 and the matching offset. No margin array is
                                            // assigned, so the sub-part is restricted by surface
                                            // type.
                                            if ((ReconstructionType) p.recoType == ReconstructionType.ReconstructionType_Abutment)
                                            {
                                                sp.partAxisSignRestriction = 1;
                                                sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
                                                if (double.IsNaN(sp.additionalOffset))
                                                {
                                                    continue;
                                                }
                                                sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                            }
                                            else if ((ReconstructionType)p.recoType == ReconstructionType.ReconstructionType_SourceCustomScanTelescope)
                                            {
                                                sp.partAxisSignRestriction = 1;
                                                sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
                                                if (double.IsNaN(sp.additionalOffset))
                                                {
                                                    continue;
                                                }
                                                sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Implant geometry uses its own offset without the
                                        // rayCurveDistanceMax lower bound, and its own
                                        // implant-geometry margin.
                                        sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_ImplantGeometry);
                                        if (double.IsNaN(sp.additionalOffset))
                                        {
                                            continue;
                                        }
                                        sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginImplantGeometry_" + p.SubObjectID, true);
                                    }
                                }
                                else if (pType == SurfaceType.DXUU_2)
                                {
                                    // DXUU_2 uses only the secondary axis with sign +1 and the
                                    // abutment offset. Its margin is the emergence-profile margin
                                    // of the first emergence-profile part on the same tooth. If
                                    // there is no such part, the margin stays null.
                                    if (indexCurrentAxis == 1)
                                    {
                                        continue;
                                    }

                                    sp.partAxisSignRestriction = 1;
                                    sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Abutment);
                                    if (double.IsNaN(sp.additionalOffset))
                                    {
                                        continue;
                                    }
                                    sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);

                                    foreach (Part pOtherEP in parts)
                                    {
                                        if( pOtherEP.surfaceType != SurfaceType.PMMA_Prepartion_EmergenceProfile || pOtherEP.ToothIndexOnJaw != p.ToothIndexOnJaw )
                                        {
                                            continue;
                                        }

                                        sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + pOtherEP.SubObjectID, true);
                                        break;
                                    }
                                }
                                else if (pType == SurfaceType.DXUU) // Telescope
                                {
                                    // DXUU uses only the secondary axis with sign +1 and the
                                    // telescope offset. It then scans for a same-tooth
                                    // emergence-profile margin or preparation margin and stops at
                                    // the first non-empty one. Each lookup overwrites the field,
                                    // so if none is non-empty the field keeps the last lookup's
                                    // result.
                                    if (indexCurrentAxis == 1)
                                    {
                                        continue;
                                    }

                                    sp.partAxisSignRestriction = 1;
                                    sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_Telescope);
                                    if (double.IsNaN(sp.additionalOffset))
                                    {
                                        continue;
                                    }
                                    sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);

                                    foreach (Part pOtherEP in parts)
                                    {
                                        if (pOtherEP.surfaceType == SurfaceType.PMMA_Prepartion_EmergenceProfile && pOtherEP.ToothIndexOnJaw == p.ToothIndexOnJaw)
                                        {
                                            sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginEmergenceProfile_" + pOtherEP.SubObjectID, true);
                                            if (sp.partMarginInsteadOfSurfaceType == null || sp.partMarginInsteadOfSurfaceType.Count <= 0)
                                            {
                                                continue;
                                            }

                                            break;
                                        }

                                        if ((pOtherEP.surfaceType == (SurfaceType) 14 || pOtherEP.surfaceType == SurfaceType.PMMA_Prepartion_Margin) && pOtherEP.ToothIndexOnJaw == p.ToothIndexOnJaw)
                                        {
                                            sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginPreparation_" + pOtherEP.SubObjectID, true);
                                            if (sp.partMarginInsteadOfSurfaceType != null && sp.partMarginInsteadOfSurfaceType.Count > 0)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                                else if (pType == (SurfaceType) 14 || pType == SurfaceType.PMMA_Prepartion_LigatureMargin)
                                {
                                    // Type 14 and ligature margins use only the insertion axis,
                                    // with sign -1. They take the crown-bottom offset, raised to
                                    // the lower bound, and the part's preparation margin.
                                    if (indexCurrentAxis == 0)
                                    {
                                        continue;
                                    }

                                    sp.partAxisSignRestriction = -1;
                                    sp.additionalOffset = GetNestingParameterOrDefault(NestingParam.RemoveMaterialAxisOffset_CrownBottom);
                                    if (double.IsNaN(sp.additionalOffset))
                                    {
                                        continue;
                                    }
                                    sp.additionalOffset = Math.Max(rayCurveDistanceMax, sp.additionalOffset);
                                    sp.partMarginInsteadOfSurfaceType = GetMeshData_PointArray("SubObject_MarginPreparation_" + p.SubObjectID, true);
                                }

                                // A NaN offset drops the sub-part. This is the only NaN guard for
                                // the default, attachment and screw-channel offsets. previousAxis
                                // is updated only when a sub-part is actually added.
                                if (!double.IsNaN(sp.additionalOffset))
                                {
                                    sp.surfaceTypeRestrictionCenter = parts[i].centerOfGravity;
                                    sp.partAxis = currentAxis;
                                    previousAxis = currentAxis;
                                    sp.partAxis = Nesting.ClampAxis(sp.partAxis, ClampMachineAxisLimits.Machine);
                                    if (rprop.additionalSubParts == null) rprop.additionalSubParts = new List<RemoveMaterialPropertiesPart>();
                                    rprop.additionalSubParts.Add(sp);
                                }
                            }
                        }
                    }

                    // The open-area data is added only when the reconstruction uses a holder clamp
                    // definition, the nesting has a material block and the definition exists. The
                    // holder collision object is taken from the definition only when none is set
                    // yet. The green body start and end angles are copied alongside it.
                    if (HolderClampOpenAreaDefinitionUsedInReconstruction && this.Nesting != null && this.Nesting.MaterialBlock != null && HolderClampOpenArea_GetDefinitionUsedInReconstruction() != null)
                    {
                        rprop.HolderClampOpenAreaDefinitionActive = true;
                        rprop.HolderClampOpenAreaDefinition = HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp(null);
                        if (rprop.HolderCollisionObject == null)
                        {
                            rprop.HolderCollisionObject = rprop.HolderClampOpenAreaDefinition.HolderCollisionObject;
                        }
                        rprop.GreenBodyHolderClampOpenAreaDefinition_StartAngle = HolderClampOpenArea_StartAngle;
                        rprop.GreenBodyHolderClampOpenAreaDefinition_EndAngle = HolderClampOpenArea_EndAngle;
                    }
                }
            }

            return rprop;
        }

        /// <summary>
        /// Returns null for a missing block or an empty list. Otherwise it maps each tested
        /// reconstruction to the OR of the result flags its property sets reported. With
        /// forceVisualizationOfBadMaterialUsingOldValues the check is skipped, the dictionary stays
        /// empty and all reconstructions go straight to the colouring branch. When nothing is
        /// found, slot-1 textures are cleared instead.
        /// </summary>
        public static Dictionary<Reconstruction, int> VisualizeMissingMaterial(MaterialBlock mbTest, List<Reconstruction> recos, bool forceVisualizationOfBadMaterialUsingOldValues, NestingCollisionObject additionalAlreadyUsedBlankSpaceMarkers, NestingCollisionObject mergedCollider, System.Drawing.Bitmap forbiddenAreaMask, ViewerObject optional_error_marker)
        {
            if (mbTest == null || recos == null || recos.Count == 0) return null;

            int resultMaskBitFlags = 0;
            Dictionary<Reconstruction, int> resultDict = new Dictionary<Reconstruction, int>();
            bool problemWasFound = false;

            if (!forceVisualizationOfBadMaterialUsingOldValues)
            {
                // Alle relevanten Restaurationen testen.
                // Der Test bezieht sich dabei auch auf den Materialblock.
                List<RemoveMaterialProperties> props = new List<RemoveMaterialProperties>();
                for (int i = 0; i < recos.Count; i++)
                {
                    Reconstruction reco = recos[i];
                    if (reco.IsNestingCollider)
                    {
                        // Each nesting collider is entered with 0 first, so it appears in the
                        // result even when it reports no problem. Non-colliders are not tested and
                        // get no entry.
                        resultDict[reco] = 0;

                        props.Add(reco.GenerateRemoveMaterialProperties(true));
                    }
                }

                // Bit 1 of this mask disables the outside-block collision check. It is taken from
                // the block's own descriptor, or from the nesting's block when the block has none.
                // The application default is used only when neither descriptor exists.
                int nestingSettingsMask = 0;
                MaterialBlockTypeDescriptor inst = null;
                if (mbTest != null)
                {
                    inst = mbTest.MaterialDescriptorInstance;
                    if (inst == null && mbTest.Nesting.MaterialBlock != null)
                    {
                        inst = mbTest.Nesting.MaterialBlock.MaterialDescriptorInstance;
                    }

                    if (inst != null)
                    {
                        if (inst.DisableOutsideBlockAreaCollisionCheck)
                        {
                            nestingSettingsMask |= 1;
                        }
                    }
                    else if (ApplicationSettings.NestingDisableOutsideBlockAreaCollisionCheckDefault)
                    {
                        nestingSettingsMask |= 1;
                    }
                }

                // VisualizePointsOutsideBlock writes each property set's result into resultInt1,
                // which the loop below reads back. Its return value carries bit flags for the
                // whole run.
                resultMaskBitFlags = VisualizePointsOutsideBlock(mbTest, nestingSettingsMask, props, 1, additionalAlreadyUsedBlankSpaceMarkers, mergedCollider, forbiddenAreaMask, optional_error_marker);

                // MaterialToRemove was set to the reconstruction itself, so the cast recovers it.
                // Non-zero results are ORed into any value already stored. Example: a stored 0 and
                // a result of 2 give 2, and a later 1 makes 3.
                for (int r = 0; r < props.Count; r++)
                {
                    int res = props[r].resultInt1;
                    Reconstruction reco = props[r].MaterialToRemove as Reconstruction;
                    if (reco != null && res != 0)
                    {
                        if (!resultDict.ContainsKey(reco))
                        {
                            resultDict[reco] = res;
                        }
                        else
                        {
                            resultDict[reco] = resultDict[reco] | res;
                        }
                    }
                }

                // Bit 1 of the combined result marks a problem, and bit 2 is checked separately
                // below. Either one sends the code to the colouring branch.
                problemWasFound = (resultMaskBitFlags & 1) != 0;
            }

            // In the no-problem case texture slot 1 is cleared on every reconstruction, including
            // non-colliders, so it can be built again later.
            if ((resultMaskBitFlags & 2) == 0 && !problemWasFound && !forceVisualizationOfBadMaterialUsingOldValues)
            {
                // Alle -> kein Problem gefunden
                for (int j = 0; j < recos.Count; j++)
                {
                    // remove texture so that textures are recalculated later
                    recos[j].SetTexture(1, false, null);
                }
                return resultDict;
            }
            else
            {
                for (int j = 0; j < recos.Count; j++)
                {
                    Reconstruction reco = recos[j];
                    // Only reconstructions not already showing texture slot 1 get a new
                    // three-colour texture and a fresh timer. A reconstruction already coloured
                    // keeps its running timer, so its display time is not extended.
                    if (!reco.IsTextureEnabled(1))
                    {
                        reco.SetTexture(1, true, 
                            ITexture.CreateDiscreteColorTexture1D(reco.Viewer, new System.Drawing.Color[] { System.Drawing.Color.Green, System.Drawing.Color.Yellow, System.Drawing.Color.Red }));

                        // The previous timer is stopped and its handler detached before
                        // replacement, so it cannot clear the texture early. If that throws, the
                        // old reference is simply dropped.
                        try
                        {
                            if (reco._VisualizeMissingMaterial_TimeOff != null)
                            {
                                reco._VisualizeMissingMaterial_TimeOff.Stop();
                                // if not already diabled, unsubscribe from event _VisualizeMissingMaterial_TimeOff_Tick
                                reco._VisualizeMissingMaterial_TimeOff.Tick -= reco._VisualizeMissingMaterial_TimeOff_Tick;
                            }
                        }
                        catch (Exception)
                        {
                            reco._VisualizeMissingMaterial_TimeOff = null;
                        }

                        reco._VisualizeMissingMaterial_TimeOff = new System.Windows.Threading.DispatcherTimer();
                        // The interval is a whole number of seconds from the settings; for example
                        // 5 gives five seconds. The Tick handler stops the timer, so it fires once
                        // on the dispatcher thread.
                        reco._VisualizeMissingMaterial_TimeOff.Interval = new TimeSpan(0, 0, 0, ApplicationSettings.NestingVisualizeMissingMaterialTimeOffSeconds, 0);
                        reco._VisualizeMissingMaterial_TimeOff.Tick += reco._VisualizeMissingMaterial_TimeOff_Tick;
                        reco._VisualizeMissingMaterial_TimeOff.Start();
                    }
                    // Texture coordinates are refreshed for every reconstruction in the list, not
                    // only those that just received a texture.
                    reco.RefreshTextureCoordinates();
                }
                return resultDict;
            }
        }

        #endregion
        #region Support related

        #region Methods

        /// <summary>
        /// Null or disposed supports are ignored, and a support already in the list is not added
        /// twice.
        /// </summary>
        public void RegisterSupport(Support s)
        {
            if (s == null || s.IsDisposedViewerObject)
            {
                return;
            }
            if (!m_Supports.Contains(s))
            {
                m_Supports.Add(s);
            }
        }

        /// <summary>
        /// Removes one occurrence of the support; a support that is not registered or is null
        /// changes nothing.
        /// </summary>
        public void UnregisterSupport(Support s)
        {
            if (s != null)
            {
                m_Supports.Remove(s);
            }
        }

        /// <summary>
        /// Reapplies only the disconnect-after-milling settings, with percentage and type both
        /// applied, and then rebuilds and recolours each support. It does nothing without supports
        /// or when this reconstruction is not connectable. The loop runs over a copy, so supports
        /// may register or unregister during the update. The nesting's written status is
        /// invalidated only after the hourglass and illumination scopes close, and only if some
        /// setting changed.
        /// </summary>
        public void UpdateSupportDisconnectParametersOnly()
        {
            if (m_Supports == null || m_Supports.Count == 0 || !this.IsConnectable) return;

            bool nestingWasDirty = false;

            using (new HourGlassHolder())
            {
                using (AcquireIllumination())
                {
                    // A redraw is requested between steps so progress shows, but only with a
                    // viewer and when the nesting is not temporarily hidden.
                    if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                    foreach (Support s in new List<Support>(m_Supports))
                    {
                        using (s.AcquireIllumination())
                        {
                            nestingWasDirty |= s.DisconnectAfterMillingSetFromNestingSettings(true, true);
                            if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();

                            s.UpdateAndColorOnFail(true, false);
                            if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                        }
                    }
                    if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                }
            }

            if (nestingWasDirty)
            {
                Nesting.NestingInvalidateWrittenStatus();
            }
        }

        /// <summary>
        /// The third argument is false, not null, so it counts as given: each support still gets
        /// DisconnectAfterMillingSetFromNestingSettings(false, false) before its update.
        /// </summary>
        public void UpdateSupports()
        {
            UpdateSupports(false, false, false);
        }

        /// <summary>
        /// Optionally reapplies the nesting's diameters and disconnect settings, then rebuilds each
        /// support and records whether any update failed. A null disconnect type means the
        /// disconnect step runs only when the percentage flag is set. Runs only with supports and a
        /// connectable reconstruction, iterating over a copy of the list.
        /// </summary>
        public void UpdateSupports(bool applyCurrentNestingDiameters, bool applyCurrentNestingDisonnectPercentage, bool? applyCurrentNestingDisonnectType)
        {
            if (m_Supports == null || m_Supports.Count == 0 || !this.IsConnectable) return;

            bool nestingWasDirty = false;

            using (new HourGlassHolder())
            {
                using (AcquireIllumination())
                {
                    if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                    List<Support> checkList = new List<Support>(m_Supports);
                    bool anySupportPlacementFailed = false;
                    foreach (Support s in checkList)
                    {
                        using (s.AcquireIllumination())
                        {
                            if (applyCurrentNestingDiameters)
                            {
                                nestingWasDirty |= s.DiameterSetFromNestingSettings();
                            }

                            if (applyCurrentNestingDisonnectPercentage || applyCurrentNestingDisonnectType != null)
                            {
                                nestingWasDirty |= s.DisconnectAfterMillingSetFromNestingSettings(applyCurrentNestingDisonnectPercentage, applyCurrentNestingDisonnectType);
                            }


                            if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                            if (!s.UpdateAndColorOnFail(true, false))
                            {
                                anySupportPlacementFailed = true;
                            }
                            if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                        }
                    }

                    // When every support was placed, this reconstruction is removed from the
                    // nesting's pending support updates, and that removal can also mark the
                    // nesting dirty. After any failure it is queued again so the update is
                    // retried.
                    if (!anySupportPlacementFailed)
                    {
                        nestingWasDirty |= Nesting.UpdateSupportsEnqueueRemove(this);
                    }
                    else
                    {
                        Nesting.UpdateSupportsEnqueue(this, true);
                    }
                    if (Viewer != null && !Nesting.IsTemporaryHiddenNesting) Scene.EnforceDrawSoon();
                }
            }

            if (nestingWasDirty)
            {
                Nesting.NestingInvalidateWrittenStatus();
            }
        }


        /// <summary>
        /// Returns a new list on each call, so callers can change it without touching the
        /// registered supports.
        /// </summary>
        public List<Support> Supports
        {
            get { return new List<Support>(m_Supports); }
        }



        #endregion

        #endregion

        #region Parts Related
        /// <summary>
        /// Appends all parts of the other reconstruction without checking for duplicates. Calling
        /// it twice with the same source adds its parts twice; a null source or a source without
        /// parts is ignored.
        /// </summary>
        public void CopyPartsFrom(Reconstruction rec)
        {
            if (rec == null || rec.m_Parts == null) return;
            m_Parts.AddRange(rec.m_Parts);
        }
        /// <summary>
        /// Returns the part in global coordinates whose centre of gravity is closest to pos, or
        /// null when no part passes the filters. needToothAxes skips parts whose axisB is zero or
        /// not finite, and onlyMeaningfulCenters skips parts without a meaningful centre. Because
        /// the comparison is strict, the first of two equally close parts wins. Example: distances
        /// 3 and 1 return the second part.
        /// </summary>
        public Part? GetNearestPartGlobalCS(Vec3 pos, bool needToothAxes, bool onlyMeaningfulCenters)
        {
            Part p = new Part();
            double dist = double.MaxValue;
            foreach (var pa in PartsInGlobalCS)
            {
                if (needToothAxes)
                {
                    if (pa.axisB.isZeroVector) continue;
                    if (pa.axisB.isNaN_Or_Infinity) continue;
                }

                if (onlyMeaningfulCenters)
                {
                    if (!pa.HasMeaningFullCenter) continue;
                }

                double d = pa.centerOfGravity.distanceTo(pos);
                if (d < dist)
                {
                    dist = d;
                    p = pa;
                }
            }
            if (dist < double.MaxValue)
            {
                return p;
            }
            return null;
        }
        #endregion
    }
}
