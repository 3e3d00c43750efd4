/*
 * Handles this part of a nesting: rescaling its reconstructions and material blocks, creating
 * stabilizers for reconstructions, merging another nesting's contents into this one, reverting
 * stamp-outs of the material block, and walking the support graph between reconstructions. The
 * shared state is m_ScalingFactor, m_Reconstructions, m_Supports, m_MaterialBlock and
 * m_MaterialBlockBeforeFirstStampOut; ScalingFactor and MergeNestingFrom both keep the blocks'
 * recorded scale factor equal to the nesting's. MergeNestingFrom works in a fixed order: block
 * first, then reconstructions, then stabilizer links, then supports. Supports come last because
 * each one needs copies of both of its ends. CreateStabilizer is the single-object step that
 * CreateStabilizers repeats, and it relies on AddStabilizer and the support helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

using System.IO.Compression;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

using DentalBaseDotNet;
using DentalBaseDotNet.MeshFile;
using CSharpHelper;

using DentalData;
using DentalConfig;
using DentalHelperLib.Graphic;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
	{
        public double ScalingFactor
        {
            get
            {
                return m_ScalingFactor;
            }
            set
            {
                // NaN never equals itself, so a NaN value always gets past this check and is then
                // replaced by 1.0 below.
                if (m_ScalingFactor == value)
                    return;
                double newScalingFactor = value;
                // Zero, negative, NaN and infinite values fall back to 1.0, so setting -2 leaves
                // the nesting at scale 1.0.
                if (newScalingFactor <= 0 || double.IsNaN(newScalingFactor) || double.IsInfinity(newScalingFactor))
                    newScalingFactor = 1.0;

                // Null and disposed reconstructions are skipped. Each remaining one is scaled to
                // the absolute new factor, not by a ratio.
                foreach (var rec in m_Reconstructions)
                {
                    if (rec == null || rec.IsDisposedViewerObject)
                        continue;

                    // A reconstruction whose Location has a NaN or infinite component keeps its
                    // current scale.
                    if (rec.Location.isNaN_Or_Infinity == false)
                        rec.ScaleAbsolute(newScalingFactor);
                }
                // Stored before the blocks are updated, because the block calls below read
                // this.ScalingFactor.
                m_ScalingFactor = newScalingFactor;

               
                // Only the block's recorded factor is set here. Its mesh is not rescaled.
                if(m_MaterialBlock!=null)
                    m_MaterialBlock.__ScaleFactorCurrentlySetValueWithoutScaling(this.ScalingFactor);
                if(m_MaterialBlockBeforeFirstStampOut!=null)
                    m_MaterialBlockBeforeFirstStampOut.__ScaleFactorCurrentlySetValueWithoutScaling(this.ScalingFactor);

                if(m_scene!=null)
                   m_scene.EnforceDrawNow();


                // The same block is passed as both arguments, which reports a change to the
                // existing block rather than a replacement.
                if ((m_MaterialBlock != null) && (OnMaterialBlockChanged != null))
                    OnMaterialBlockChanged(this, m_MaterialBlock, m_MaterialBlock);

            }
        }

       

        /// <summary>
        /// Gives a stabilizer to each reconstruction that has at least two supports and none of
        /// whose supports already ends on a stabilizer. Returns true when at least one
        /// CreateStabilizer call returned a stabilizer.
        /// </summary>
        public bool CreateStabilizers(bool? UseCreateStabilizerDelegate = null)
        {
            // The live Shift key state is read once, so every stabilizer made in this pass uses
            // the same buccal-side toggle.
            bool useBuccalSide = (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) != 0;
            bool somethingChanged = false;

            using (new HourGlassHolder())
            {
                foreach (var rec in this.Reconstructions)
                {
                    // A reconstruction with zero or one support is left without a stabilizer.
                    if (rec.Supports.Count <= 1) continue;
                    bool hasStabilizerSupport = false;
                    foreach (var sup in rec.Supports)
                    {
                        if (sup.FromReconstruction is Stabilizer ||
                            sup.ToReconstruction is Stabilizer)
                        {
                            hasStabilizerSupport = true; break;
                        }
                    }
                    if (hasStabilizerSupport) continue;

                    if (CreateStabilizer(rec, useBuccalSide, UseCreateStabilizerDelegate, true) != null) somethingChanged = true;

                }
            }
            return somethingChanged;
        }

        /// <summary>
        /// Builds a new list on every call by filtering Reconstructions. Changing the returned list
        /// does not change the nesting.
        /// </summary>
        public List<Stabilizer> Stabilizers
        {
            get
            {
                List<Stabilizer> ret = new List<Stabilizer>();
                foreach (var reld in this.Reconstructions)
                    if (reld is Stabilizer)
                        ret.Add(reld as Stabilizer);
                return ret;
            }
        }

        /// <summary>
        /// Copies the material block, the pre-stamp-out snapshot, the reconstructions, the
        /// stabilizer links and the supports of oldNesting into this nesting. Returns the new
        /// reconstructions. Returns an empty list when oldNesting is null, and null when the copied
        /// block cannot be set.
        /// </summary>
        public List<Reconstruction> MergeNestingFrom(Nesting oldNesting, bool placeReconstructions , bool? changeMachineToTheOneOfblank)
        {
            var ret = new List<Reconstruction>();
            if (oldNesting == null)
                return ret;
            using (new HourGlassHolder())
            {
                using (new UpdateRendereEffectsHolder(this))
                {
                    // Snapshot of the reconstructions this nesting held before the merge. Only
                    // these are placed at the end when placeReconstructions is true.
                    List<Reconstruction> recListOriginal = new List<Reconstruction>(Reconstructions);
                    // Maps each object of oldNesting to its copy here. Later passes resolve
                    // stabilizer links and support ends through it. A null value marks a support
                    // that could not be copied.
                    Dictionary<ViewerObject, ViewerObject> translationDict = new Dictionary<ViewerObject, ViewerObject>();
                    if (oldNesting.MaterialBlock != null && oldNesting.MaterialBlock.IsDisposedViewerObject == false)
                    {
                        MaterialBlock matNew = new MaterialBlock(this, oldNesting.MaterialBlock, true);


                        // On failure the copied block is disposed and null is returned. At that
                        // point nothing else from oldNesting has been copied.
                        if (SetMaterialBlock(matNew, changeMachineToTheOneOfblank, null)== false)
                        {
                            matNew.Dispose();
                            return null;
                        }

                       

                        // The entry is mapped to whatever this.MaterialBlock holds after
                        // SetMaterialBlock, together with the holder area, so supports ending on
                        // either can be rebuilt below.
                        translationDict[oldNesting.MaterialBlock] = this.MaterialBlock;

                        if (oldNesting.MaterialBlockSupportHolderArea != null)
                            translationDict[oldNesting.MaterialBlockSupportHolderArea] = this.MaterialBlockSupportHolderArea;
                    }


                    // When oldNesting has no pre-stamp-out snapshot, this nesting's snapshot is
                    // cleared as well. RemoveReconstructionMaterialFromBlock_Revert then has
                    // nothing to restore.
                    if (oldNesting.m_MaterialBlockBeforeFirstStampOut != null)
                    {
                        MaterialBlockBeforeFirstStampOut = new MaterialBlock(this, oldNesting.m_MaterialBlockBeforeFirstStampOut, false);
                        MaterialBlockBeforeFirstStampOut.NameShort = oldNesting.m_MaterialBlockBeforeFirstStampOut.NameShort;
                    }
                    else
                    {
                        this.MaterialBlockBeforeFirstStampOut = null;
                    }

                    if (this.Scene != null)
                    {
                        this.ZoomToFullNestingScene();
                        this.Scene.EnforceDrawNow();
                    }


                    // Ratio of the two nestings' scales. For example, 2.0 here and 4.0 in
                    // oldNesting gives 0.5.
                    var scaleFactor = this.ScalingFactor / oldNesting.ScalingFactor;



                    foreach (var rec in oldNesting.Reconstructions)
                    {
                        if (rec == null || rec.IsDisposedViewerObject)
                            continue;

                        // The old reconstruction's transformation is applied to its mesh before
                        // its mesh and data are copied into the new object.
                        rec.ApplyTransformationToMesh();

                        Reconstruction newRec = null;
                        // Stabilizers are recreated as Stabilizer so that the link pass below can
                        // cast their copies.
                        if (rec is Stabilizer)
                            newRec = new Stabilizer(this);
                        else
                            newRec = new Reconstruction(this);


                        // An invalid recorded factor on the old reconstruction falls back to
                        // oldNesting's factor. Only the recorded value is set; the mesh is not
                        // scaled.
                        if (rec.ScaleFactorCurrently <= 0d || double.IsNaN(rec.ScaleFactorCurrently) || double.IsInfinity(rec.ScaleFactorCurrently))
                            newRec.__ScaleFactorCurrentlySetValueWithoutScaling(oldNesting.ScalingFactor);
                        else
                            newRec.__ScaleFactorCurrentlySetValueWithoutScaling(rec.ScaleFactorCurrently);


                        newRec.SetMeshFrom(rec, true);
                        newRec.SetMeshData_FromMesh(rec, true);
                        newRec.CopyPartsFrom(rec);
                        

                        newRec.FileName = rec.FileName;

                        // The ratio is applied only when the copy's recorded factor is not
                        // positive and the ratio is a usable positive number.
                        if (newRec.ScaleFactorCurrently <= 0 && scaleFactor > 0 && double.IsNaN(scaleFactor) == false && double.IsInfinity(scaleFactor) == false)
                            newRec.ScaleAbsolute(scaleFactor);

                        ret.Add(newRec);


                        AddReconstruction(newRec, false, false, null);

                        translationDict[rec] = newRec;
                        if (this.Scene != null)
                        {
                            this.ZoomToFullNestingScene();
                            this.Scene.EnforceDrawNow();
                        }


                    }
                    if (this.Scene != null)
                    {
                        this.ZoomToFullNestingScene();
                        this.Scene.EnforceDrawNow();
                    }
                    // Second pass: points each copied reconstruction at the copy of its old
                    // stabilizer, and each copied stabilizer at the copy of its old
                    // reconstruction. A linked object with no copy in the dictionary gives a null
                    // link.
                    foreach (var relOrStab in translationDict.Keys)
                    {
                        Reconstruction rel = relOrStab as Reconstruction;
                        Reconstruction newRel = translationDict[relOrStab] as Reconstruction;
                        if (rel != null && newRel != null)
                        {
                            Stabilizer stab = rel as Stabilizer;
                            if (stab == null)
                            {
                                Reconstruction recofStab = rel.Stabilizer;
                                if (recofStab != null)
                                {
                                    if (translationDict.ContainsKey(recofStab))
                                        newRel.Stabilizer = translationDict[recofStab] as Stabilizer;
                                    else
                                        newRel.Stabilizer = null;
                                }
                            }
                            else
                            {
                                //update reconstruction
                                Reconstruction recOfStab = stab.Reconstruction;
                                if (recOfStab != null)
                                {
                                    if (translationDict.ContainsKey(recOfStab))
                                        ((Stabilizer)newRel).Reconstruction = translationDict[recOfStab] as Reconstruction;
                                    else
                                        ((Stabilizer)newRel).Reconstruction = null;
                                }
                            }
                            if (this.Scene != null)
                            {
                                this.ZoomToFullNestingScene();
                                this.Scene.EnforceDrawNow();
                            }
                        }
                    }

                    // Third pass: copies the supports. A support is copied only when both of its
                    // ends are live and both have copies.
                    foreach (var rel in oldNesting.Reconstructions)
                    {
                        if (rel == null || rel.IsDisposedViewerObject == true)
                            continue;

                        foreach (var sup in rel.Supports)
                        {
                            try
                            {
                                if (sup == null || sup.IsDisposedViewerObject)
                                    continue;

                                // A support between two reconstructions appears in both of their
                                // Supports lists. This check copies it once and does not retry one
                                // already mapped to null.
                                if (translationDict.ContainsKey(sup) == false)
                                {
                                    Reconstruction fromRec = sup.FromReconstruction;
                                    Reconstruction toRec = sup.ToReconstruction;
                                    if (fromRec == null || toRec == null || fromRec.IsDisposedViewerObject || toRec.IsDisposedViewerObject)
                                        continue;
                                    if (translationDict.ContainsKey(fromRec) == false || translationDict.ContainsKey(toRec) == false)
                                        continue;
                                    // The copy keeps the old support's global endpoints, its
                                    // diameter and its minimum allowed diameter, and the old
                                    // support itself is passed along to CreateSupport.
                                    Support newSup = CreateSupport(translationDict[fromRec],
                                        sup.FromLocationGlobal,
                                        translationDict[toRec],
                                        sup.ToLocationGlobal,
                                        sup.Diameter, 0,
                                        sup,
                                        sup.DiameterMinimumAllowed);

                                    if (newSup != null)
                                        translationDict[sup] = newSup;
                                    else
                                        translationDict[sup] = null;

                                }
                            }
                            catch (Exception exc)
                            {
                                // A failing support is reported, logged and mapped to null, so the
                                // merge goes on with the remaining supports.
                                ErrorReporting.HandleException(exc, true);
                                translationDict[sup] = null;

                                Viewer.LogPrintf("Nesting couldnt load support, exc=" + exc);
                            }
                            if (this.Scene != null)
                            {
                                this.ZoomToFullNestingScene();
                                this.Scene.EnforceDrawNow();
                            }
                        }
                    }
                    // Only reconstructions that were here before the merge are placed, not the
                    // copies.
                    if (placeReconstructions)
                    {
                        foreach (var rec in recListOriginal)
                        {
                            this.PlaceReconstruction(rec);
                            if (this.Scene != null)
                            {
                                this.ZoomToFullNestingScene();
                                this.Scene.EnforceDrawNow();
                            }
                        }
                    }
                    // Both blocks' recorded factors are reset to this nesting's factor after all
                    // the copies are made.
                    if (this.m_MaterialBlock != null)
                        this.m_MaterialBlock.__ScaleFactorCurrentlySetValueWithoutScaling( this.ScalingFactor);
                    if (this.m_MaterialBlockBeforeFirstStampOut!=null)
                        this.m_MaterialBlockBeforeFirstStampOut.__ScaleFactorCurrentlySetValueWithoutScaling( this.ScalingFactor);

                    if (this.Scene != null)
                    {
                        this.ZoomToFullNestingScene();
                        this.Scene.EnforceDrawNow();
                    }
                }

            }
            return ret;

        }



        /// <summary>
        /// Links the stabilizer and its reconstruction both ways, marks the stabilizer as added and
        /// mouse-colliding, and builds its mesh accelerators before adding it as a reconstruction.
        /// A null stab is ignored. A null recOfStab leaves the stabilizer unlinked.
        /// </summary>
        public void AddStabilizer(Stabilizer stab, Reconstruction recOfStab)
        {
            if (stab == null)
                return;
            stab.Reconstruction = recOfStab;
            if (recOfStab != null)
                recOfStab.Stabilizer = stab;
            stab.IsAddedToViewer = true;
            stab.IsMouseCollider = MouseColliderState.enabled;


            stab.InitMeshAccelerators();



            AddReconstruction(stab, false, false, null);
        }

        /// <summary>
        /// Restores the current block's mesh from the pre-stamp-out snapshot. The stamped-out list
        /// is always cleared, but the mesh is copied only when both blocks have triangles and are
        /// separate objects. The snapshot is kept, so the revert can be repeated.
        /// </summary>
        public void RemoveReconstructionMaterialFromBlock_Revert()
        {
            m_ReconstructionsStampedOutSinceLastRevert = null;
            if (this.MaterialBlock != null && this.m_MaterialBlockBeforeFirstStampOut != null &&
                this.m_MaterialBlockBeforeFirstStampOut.TriangleCount > 0 &&
                this.MaterialBlock.TriangleCount > 0 &&
                this.MaterialBlockBeforeFirstStampOut != this.MaterialBlock
                )
            {
                // Render effects are removed before the mesh swap and rebuilt after it.
                this.RemoveRenderEffects();
                // The current block's FileName is saved and restored so that it survives the mesh
                // copy.
                string tmp = this.MaterialBlock.FileName;
                this.MaterialBlock.CopyMeshFrom(this.m_MaterialBlockBeforeFirstStampOut);
                this.MaterialBlock.FileName = tmp;
                this.MaterialBlock.UpdateTexture();
                this.UpdateRenderEffects();

                // Each reconstruction's nesting colors are refreshed against the restored block.
                foreach (var rec in this.Reconstructions)
                {
                    rec.UpdateNestingColors();
                }
            }
        }
        
        /// <summary>
        /// Replaces any stabilizer of rec with a new one and returns it. Returns null for fixed
        /// reconstructions, stabilizers, material blocks, non-connectable objects, on Cancel, on a
        /// failed delegate, or on an exception. If a support of rec still ends on a stabilizer
        /// after the old ones are removed, that stabilizer is returned instead.
        /// </summary>
        public Stabilizer CreateStabilizer(Reconstruction rec,
            bool toggleBuccalSide,
            bool? UseCreateStabilizerDelegate = null,
            bool createHourGlassHolder = true)
        {
            if (rec is FixedReconstructions)
                return null;
            if (rec == null || rec is Stabilizer || rec is MaterialBlock || !rec.IsConnectable)
                return null;

            // When createHourGlassHolder is false, hgh stays null. A using statement on null skips
            // Dispose.
            HourGlassHolder hgh = null;
            if (createHourGlassHolder)
                hgh = new HourGlassHolder();
            using (hgh)
            {
                using (new UpdateRendereEffectsHolder(this))
                {


                    try
                    {
                        // The supports and mesh state are refreshed before any old stabilizer is
                        // inspected or removed.
                        rec.UpdateDistanceMarkerState(false);
                        rec.UpdateSupports();
                        rec.ProcessMeshChangedEvents(true);
                        foreach (var support in rec.Supports)
                            support.ProcessMeshChangedEvents(true);


                        // These defaults mean "no earlier stabilizer": library state unknown, zero
                        // base direction and a NaN center direction.
                        bool? stabilizerLoadedFromLibrary = null;
                        Vec3 pedestalPointDirection = Vec3.Zero;
                        Vec3 stabDirection = Vec3.NaN;
                        Vec3 stabDirectionBase = Vec3.Zero;
                        foreach (var stab in new List<Stabilizer>(Stabilizers))
                        {
                            if (stab.Reconstruction == rec)
                            {
                                stabilizerLoadedFromLibrary = stab.StabilizerLoadedFromLibrary;
                                var sdufc = stab.StabilizerDirectionUsedForCalculation;
                                // The question is asked only while stabDirectionBase is still
                                // zero. After Yes it is asked no more; after No it can be asked
                                // again for another linked stabilizer.
                                if (
                                    (sdufc.isNaN_Or_Infinity == false)
                                    && (sdufc.isZeroVector == false) && stabDirectionBase.isZeroVector)
                                {

                                    MessageBoxResult res = SolverenMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerUseRotationQuestion"],
                                    ConfigBase.Translation["Nesting.CreateStabilizers"],
                                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                                    // Cancel aborts with null. The stabilizers already removed in
                                    // earlier iterations stay removed.
                                    if (res == MessageBoxResult.Cancel)
                                        return null;
                                    if (res == MessageBoxResult.Yes)
                                    {
                                        stabDirectionBase = sdufc;
                                        stabDirection = stab.StabilizerDirectionUsedForCalculationPedestalCenter;
                                        pedestalPointDirection = stab.StabilizerDirectionUsedForCalculationPedestalDir;
                                    }

                                }
                                // Each stabilizer linked to rec is removed, whatever the answer to
                                // the question.
                                using (new HourGlassHolder())
                                {
                                    RemoveReconstruction(stab);
                                }
                            }
                        }

                        using (new HourGlassHolder())
                        {
                            // Returning here skips creation and OnCreatedStabilizer, but the
                            // finally block still recolors the supports.
                            foreach (var sup in rec.Supports)
                            {
                                if (sup.FromReconstruction is Stabilizer)
                                    return sup.FromReconstruction as Stabilizer;
                                if (sup.ToReconstruction is Stabilizer)
                                    return sup.ToReconstruction as Stabilizer;
                            }
                            rec.ProcessMeshChangedEvents(true);
                            foreach (var support in rec.Supports)
                                support.ProcessMeshChangedEvents(true);
                        }


                        Stabilizer stab1 = null;

                        // An explicit true keeps the delegate and an explicit false drops it. When
                        // nothing is specified, the delegate is dropped only if an earlier
                        // stabilizer existed and was not loaded from the library.
                        CreateStabilizerDelegate csd = this.CreateStabilizerDelegate;
                        if (csd != null)
                        {
                            if (UseCreateStabilizerDelegate.HasValue)
                            {
                                if (UseCreateStabilizerDelegate.Value == false)
                                    csd = null;
                            }
                            else //nothing specified
                                if (stabilizerLoadedFromLibrary.HasValue && stabilizerLoadedFromLibrary.Value == false)
                                    csd = null;
                        }


                        if (csd != null)
                        {

                            // A delegate that returns null aborts the whole call with null.
                            stab1 = csd(rec, rec.Nesting, toggleBuccalSide, stabDirectionBase, pedestalPointDirection, stabDirection);
                            if (stab1 == null)
                                return null;
                        }
                        else
                        {
                            using (new HourGlassHolder())
                            {
                                stab1 = new Stabilizer(rec, rec.Nesting, toggleBuccalSide, stabDirectionBase);
                            }
                        }

                        // The stabilizer is added only if the delegate or the constructor did not
                        // already add it.
                        if (stab1.IsAddedToNesting == false)
                            AddStabilizer(stab1, rec);

                        using (new HourGlassHolder())
                        {
                            if (stab1.IsInvalidStabilizer == false)
                            {
                                // Threshold in the XY plane only. A block support end at (10,5,0)
                                // with the nearest stabilizer point at (11,6,-4) is about 1.41
                                // apart in XY, which is under 3, so that end moves despite the Z
                                // gap of 4.
                                double dist = 3.0;
                                Dictionary<Support, MaterialBlock> blocks = new Dictionary<Support, MaterialBlock>();
                                // Iterates over a copy because RemoveSupport can change
                                // rec.Supports.
                                foreach (var sup in new List<Support>(rec.Supports))
                                {
                                    if (sup.ToReconstruction is MaterialBlock)
                                    {
                                        blocks[sup] = sup.ToReconstruction as MaterialBlock;

                                        var pair = stab1.findNearestPoint(sup.ToLocationGlobal, double.MaxValue,
                                            FeatureLabel.NoNestingNorMouseCollider,
                                            FeatureLabel.None);

                                        if (pair != null)
                                        {
                                            if ((pair.LocationGlobal - sup.ToLocationGlobal).LengthXY < dist)
                                            {
                                                sup.ToReconstruction = stab1;

                                                sup.ToLocationGlobal = pair.LocationGlobal;

                                                // A support whose update fails after the move is
                                                // removed.
                                                if (sup.Update(true) != RetVal.Success)
                                                    RemoveSupport(sup);
                                            }
                                        }
                                    }
                                    else if (sup.FromReconstruction is MaterialBlock)
                                    {
                                        blocks[sup] = sup.FromReconstruction as MaterialBlock;

                                        var pair = stab1.findNearestPoint(sup.FromLocationGlobal, double.MaxValue,
                                            FeatureLabel.NoNestingNorMouseCollider,
                                            FeatureLabel.None);

                                        if (pair != null)
                                        {
                                            if ((pair.LocationGlobal - sup.FromLocationGlobal).LengthXY < dist)
                                            {
                                                sup.FromReconstruction = stab1;
                                                sup.FromLocationGlobal = pair.LocationGlobal;

                                                if (sup.Update(true) != RetVal.Success)
                                                {
                                                    RemoveSupport(sup);
                                                }
                                            }

                                        }
                                    }
                                }
                                // Every block-ended support that was checked is in blocks. Only
                                // those that now touch the stabilizer move their registration from
                                // the block to the stabilizer.
                                foreach (var sup in blocks.Keys)
                                {
                                    if (sup.FromReconstruction == stab1 || sup.ToReconstruction == stab1)
                                    {
                                        blocks[sup].UnregisterSupport(sup);
                                        stab1.RegisterSupport(sup);
                                    }
                                }
                            }
                        }
                        // The link is set even for an invalid stabilizer, but supports are created
                        // only for a valid one.
                        rec.Stabilizer = stab1;
                        if (stab1.IsInvalidStabilizer == false)
                        {
                            using (new HourGlassHolder())
                            {
                                CreateSupports(stab1);
                            }
                        }

                        if (this.OnCreatedStabilizer != null)
                            this.OnCreatedStabilizer(this, stab1);
                        return stab1;



                    }
                    catch (Stabilizer.DidNotFindUsableSupportsException)
                    {
                        SolverenMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"]);
                        return null;
                    }
                    catch (Exception exc)
                    {
                        ErrorReporting.HandleException(exc);

                        SolverenMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"]);
                        return null;

                    }
                    finally
                    {
                        // Runs on every exit, including early returns and Cancel.
                        foreach (Support sup in rec.Supports)
                        {
                            sup.UpdateNestingColors();
                        }
                    }

                }
            }
        }
    
        /// <summary>
        /// Builds a new list on each call: all reconstructions, then all supports, then the
        /// material block if there is one.
        /// </summary>
        public List<ViewerObject> AllObjects
        {
            get
            {
                List<ViewerObject> ret = new List<ViewerObject>();
                foreach (var reld in m_Reconstructions)
                    ret.Add(reld);

                foreach (var sup in m_Supports)
                    ret.Add(sup);
                if (this.MaterialBlock != null)
                    ret.Add(this.MaterialBlock);
                return ret;
            }
        }
        public void ApplyTransformationToAllMeshes()
        {
            var recSup = this.AllObjects;
            // AllObjects never returns null, so this returns early only when the nesting is empty.
            if (recSup == null || recSup.Count == 0)
                return;
            using (new HourGlassHolder())
            {
                foreach (var relsup in (recSup))
                {
                    relsup.ApplyTransformationToMesh();
                }
                if (this.MaterialBlock != null)
                {
                    this.MaterialBlock.ApplyTransformationToMesh();
                }
            }
        }
        /// <summary>
        /// Breadth-first walk over supports from recStart. ret serves as both queue and result, and
        /// uniqueHs is the visited set. Example: with supports A–B, B–block and block–C, excluding
        /// blocks gives [A,B], because a visited block is never put into ret and so is never
        /// expanded. Including blocks gives [A,B,block,C].
        /// </summary>
        public static List<Reconstruction> FindAllConnectedReconstructions(Reconstruction recStart,
            bool includeMaterialBlockTypes, bool includeStabilizer)
        {
            List<Reconstruction> ret = new List<Reconstruction>();
            if (recStart == null)
                return ret;
            // A starting material block that is excluded leaves ret empty, so the loop below never
            // runs and the result is empty.
            if ((recStart is MaterialBlock == false) | includeMaterialBlockTypes)
                ret.Add(recStart);


            HashSet<Reconstruction> uniqueHs = new HashSet<Reconstruction>();
            uniqueHs.Add(recStart);
            // An excluded starting stabilizer is returned alone, without walking its supports.
            if (includeStabilizer == false && recStart is Stabilizer)
                return ret;
            for (int iCurrent = 0; iCurrent < ret.Count; iCurrent++)
            {
                Reconstruction line = ret[iCurrent];
                foreach (Support s in line.Supports)
                {


                    Reconstruction nextRec = null;

                    // Supports that touch neither end of the current object are skipped.
                    if (s.FromReconstruction == line)
                    {
                        nextRec = s.ToReconstruction;
                    }
                    else if (s.ToReconstruction == line)
                    {
                        nextRec = s.FromReconstruction;
                    }
                    else
                        continue;
                    Debug.Assert(nextRec != null);
                    if (nextRec != null && uniqueHs.Contains(nextRec) == false)
                    {
                        // Excluded stabilizers are not marked as visited and are never expanded,
                        // so nothing is reached through them.
                        if (!includeStabilizer && nextRec is Stabilizer)
                            continue;
                        uniqueHs.Add(nextRec);
                        if ((nextRec is MaterialBlock == false) | includeMaterialBlockTypes)
                            ret.Add(nextRec);
                    }

                }
            }
            return ret;
        }
    }
}
