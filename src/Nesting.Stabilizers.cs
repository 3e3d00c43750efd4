/*
 * Handles the stabilizer side of a nesting: it creates a stabilizer for each reconstruction that
 * has more than one support and none yet, and reroutes supports from the material block onto the
 * new stabilizer's pedestal. It also rescales reconstructions, copies another nesting's block,
 * reconstructions and supports into this one, restores the block mesh saved before stamping out,
 * and walks the support graph from one reconstruction. Copying keeps a map from old objects to
 * their new copies. Reconstructions are copied first and supports last, because a support is
 * rebuilt only once both of its ends have copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using System.Windows.Forms;
using DentalData;
using DentalConfig;
using System.Windows;
using System.IO.Compression;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        /// <summary>
        /// Sets one absolute scale on every live reconstruction and on both material blocks, then
        /// redraws and raises the block-changed event so that listeners see the new scale.
        /// </summary>
        public double ScalingFactor
        {
            get { return m_ScalingFactor; }
            set
            {
                // Setting the current value again does nothing. NaN never compares equal, so a NaN
                // value always goes on to the check below.
                if (m_ScalingFactor == value)
                    return;
                double newScaling = value;

                // A value of zero, a negative value, NaN or an infinity becomes 1. For example,
                // setting -2 scales every reconstruction to 1 and stores 1.
                if (newScaling <= 0 || double.IsNaN(newScaling) || double.IsInfinity(newScaling))
                    newScaling = 1;
                foreach (Reconstruction r in m_Reconstructions)
                {
                    if (r != null && !r.IsDisposedViewerObject)
                    {
                        // A reconstruction whose location is NaN or infinite is not scaled, but
                        // the new factor is still stored for the nesting.
                        if (!r.Location.isNaN_Or_Infinity)
                        {
                            r.ScaleAbsolute(newScaling);
                        }
                    }
                }

                // The field is stored before the blocks are updated, so the getter passes them the
                // new value.
                m_ScalingFactor = newScaling;

                // Only the stored factor of each material block is set; its mesh is not scaled.
                if (m_MaterialBlock != null)
                    m_MaterialBlock.__ScaleFactorCurrentlySetValueWithoutScaling(ScalingFactor);
                if (m_MaterialBlockBeforeFirstStampOut != null)
                    m_MaterialBlockBeforeFirstStampOut.__ScaleFactorCurrentlySetValueWithoutScaling(ScalingFactor);

                if (m_scene != null)
                {
                    m_scene.EnforceDrawNow();
                }

                // The same block is passed as both arguments, so listeners are told that the
                // current block changed rather than that it was replaced.
                if (m_MaterialBlock != null && OnMaterialBlockChanged != null)
                    OnMaterialBlockChanged(this, m_MaterialBlock, m_MaterialBlock);
            }
        }

        /// <summary>
        /// Holding Shift while this runs flips the buccal side of every stabilizer created in the
        /// call. The method returns true if at least one stabilizer was created.
        /// </summary>
        public bool CreateStabilizers(bool? UseCreateStabilizerDelegate = null)
        {
            bool changeDir = ((Control.ModifierKeys & Keys.Shift) != 0);
            bool createdAny = false;

            using (HourGlassHolder hgh = new HourGlassHolder())
            {
                List<Reconstruction> recs = new List<Reconstruction>(Reconstructions);
                for (int recNr = 0; recNr < recs.Count; recNr++)
                {
                    if (recs[recNr].IsDisposedViewerObject || Supports.Count <= 1)
                    {
                        recs.RemoveAt(recNr);
                        recNr--;
                    }
                }

                foreach (Reconstruction rec in Reconstructions)
                {
                    // A reconstruction with one support or none is skipped. So is one that already
                    // has a support ending at a stabilizer, which keeps this method from adding a
                    // second stabilizer.
                    if (rec.Supports.Count > 1)
                    {
                        bool reconstructionAlreadyHasStabilizer = false;
                        foreach (Support sup in rec.Supports)
                        {
                            if (sup.FromReconstruction is Stabilizer || sup.ToReconstruction is Stabilizer)
                            {
                                reconstructionAlreadyHasStabilizer = true;
                                break;
                            }
                        }
                        if (!reconstructionAlreadyHasStabilizer)
                        {
                            // A null result, caused by rejection, cancel or error, leaves
                            // createdAny unchanged, and the loop goes on with the next
                            // reconstruction.
                            Stabilizer createdStabilizer = CreateStabilizer(rec, changeDir, UseCreateStabilizerDelegate);
                            if (createdStabilizer != null)
                            {
                                createdAny = true;
                            }
                        }
                    }
                }
            }

            return createdAny;
        }

        /// <summary>
        /// A new list is built on each read by filtering Reconstructions, so callers can remove
        /// stabilizers while they iterate the result.
        /// </summary>
        public List<Stabilizer> Stabilizers { get { 
            List<Stabilizer> stabilizers = new List<Stabilizer>();
            foreach(Reconstruction rec in Reconstructions)
            {
                if (rec is Stabilizer)
                {
                    stabilizers.Add(rec as Stabilizer);
                }
            }
            return stabilizers; 
        } }

        /// <summary>
        /// Copies another nesting's material block, its pre-stamp-out block, its reconstructions,
        /// its stabilizers and the supports between them into this nesting, and returns the new
        /// reconstructions. It returns an empty list for a null source, and null if the copied
        /// block cannot be set.
        /// </summary>
        public List<Reconstruction> MergeNestingFrom(Nesting oldNesting, bool placeReconstructions, bool? changeMachineToTheOneOfblank)
        {
            List<Reconstruction> newRecs = new List<Reconstruction>();
            if (oldNesting == null)
                return newRecs;
            // Both holders are disposed when the method returns, including on the early return of
            // null.
            using (new HourGlassHolder())
            {
                using (new UpdateRendereEffectsHolder(this))
                {
                    // A snapshot of this nesting's reconstructions from before the merge; only
                    // these are placed again at the end.
                    List<Reconstruction> oldRecs = new List<Reconstruction>(Reconstructions);

                    // Maps each source object to its copy in this nesting. Supports whose copy
                    // failed map to null. This map links stabilizers and lets supports be rebuilt
                    // between the copies.
                    Dictionary<ViewerObject, ViewerObject> loadedObjects = new Dictionary<ViewerObject, ViewerObject>();

                    if (oldNesting.MaterialBlock != null && !oldNesting.MaterialBlock.IsDisposedViewerObject)
                    {
                        MaterialBlock newBlock = new MaterialBlock(this, oldNesting.MaterialBlock, true);
                        
                        // If the block cannot be set, which can also depend on whether the machine
                        // should switch to the blank's machine, the new block is disposed and
                        // nothing further is merged.
                        if (!SetMaterialBlock(newBlock, changeMachineToTheOneOfblank))
                        {
                            newBlock.Dispose();
                            return null;
                        }
                        // The map is keyed by the old block but points at this nesting's
                        // MaterialBlock property, so supports to the old block are rebuilt against
                        // whatever block is now set.
                        loadedObjects[oldNesting.MaterialBlock] = MaterialBlock;
                        if (oldNesting.MaterialBlockSupportHolderArea != null)
                            loadedObjects[oldNesting.MaterialBlockSupportHolderArea] = MaterialBlockSupportHolderArea;
                    }

                    // The saved pre-stamp-out block is copied with its short name, or cleared when
                    // the source has none, so that a later revert restores the source's state.
                    if (oldNesting.m_MaterialBlockBeforeFirstStampOut != null)
                    {
                        MaterialBlockBeforeFirstStampOut = new MaterialBlock(this, oldNesting.m_MaterialBlockBeforeFirstStampOut, false);
                        MaterialBlockBeforeFirstStampOut.NameShort = oldNesting.m_MaterialBlockBeforeFirstStampOut.NameShort;
                    }
                    else
                    {
                        MaterialBlockBeforeFirstStampOut = null;
                    }

                    if (Scene != null)
                    {
                        ZoomToFullNestingScene();
                        Scene.EnforceDrawNow();
                    }


                    // Ratio of the target scale to the source scale. For example, a target at 1.2
                    // and a source at 1.0 give 1.2.
                    double scaleOldMatsToNewMats = ScalingFactor / oldNesting.ScalingFactor;
                    foreach (Reconstruction rec in oldNesting.Reconstructions)
                    {
                        if (rec != null && !rec.IsDisposedViewerObject)
                        {
                            // Writes the source reconstruction's transformation into its mesh
                            // before copying, so the copy gets world-space geometry. This changes
                            // the source object.
                            rec.ApplyTransformationToMesh();

                            Reconstruction newRec = null;
                            // The copy keeps the source type, so stabilizers stay stabilizers and
                            // the linking pass below can find them.
                            if (rec is Stabilizer)
                                newRec = new Stabilizer(this);
                            else
                                newRec = new Reconstruction(this);

                            // An invalid per-object scale in the source is replaced by the source
                            // nesting's factor. Only the stored value is set, and nothing is
                            // rescaled.
                            if (rec.ScaleFactorCurrently <= 0 || double.IsNaN(rec.ScaleFactorCurrently) || double.IsInfinity(rec.ScaleFactorCurrently))
                                newRec.__ScaleFactorCurrentlySetValueWithoutScaling(oldNesting.ScalingFactor);
                            else
                                newRec.__ScaleFactorCurrentlySetValueWithoutScaling(rec.ScaleFactorCurrently);
                            
                            newRec.SetMeshFrom(rec);
                            newRec.SetMeshData_FromMesh(rec, true);

                            newRec.CopyPartsFrom(rec);

                            newRec.FileName = rec.FileName;

                            // The ratio is applied only when the copy's stored factor is still
                            // zero or below, and only if the ratio is a finite positive number.
                            if (newRec.ScaleFactorCurrently <= 0 &&
                                scaleOldMatsToNewMats > 0 && !double.IsNaN(scaleOldMatsToNewMats) && !double.IsInfinity(scaleOldMatsToNewMats))
                            {
                                newRec.ScaleAbsolute(scaleOldMatsToNewMats);
                            }


                            newRecs.Add(newRec);
                            // The copy is added to the nesting before any support is rebuilt,
                            // because CreateSupport needs both ends present.
                            AddReconstruction(newRec, false, false, null);
                            loadedObjects[rec] = newRec;
                            if (Scene != null)
                            {
                                ZoomToFullNestingScene();
                                Scene.EnforceDrawNow();
                            }
                        }
                    }
                    if (Scene != null)
                    {
                        ZoomToFullNestingScene();
                        Scene.EnforceDrawNow();
                    }

                    // Second pass: each copied reconstruction is pointed at the copy of its
                    // stabilizer, and each copied stabilizer at the copy of its reconstruction. A
                    // partner that was not copied becomes null instead of pointing into the source
                    // nesting.
                    foreach (ViewerObject vo in loadedObjects.Keys)
                    {
                        Reconstruction reconstruction = vo as Reconstruction;
                        Reconstruction newReconstruction = loadedObjects[vo] as Reconstruction;
                        if (reconstruction != null && newReconstruction != null)
                        {
                            Stabilizer reconstructionStabilizer = reconstruction as Stabilizer;
                            Stabilizer newReconstructionStabilizer = newReconstruction as Stabilizer;
                            if (reconstructionStabilizer == null)
                            {
                                Reconstruction stabilizer = reconstruction.Stabilizer;
                                if (stabilizer != null)
                                {
                                    if (loadedObjects.ContainsKey(stabilizer))
                                        newReconstruction.Stabilizer = loadedObjects[stabilizer] as Stabilizer;
                                    else
                                        newReconstruction.Stabilizer = null;
                                }
                            }
                            else if (newReconstructionStabilizer != null)
                            {
                                Reconstruction stabilizerReconstruction = reconstructionStabilizer.Reconstruction;
                                if (stabilizerReconstruction != null)
                                {
                                    if (loadedObjects.ContainsKey(stabilizerReconstruction))
                                        newReconstructionStabilizer.Reconstruction = loadedObjects[stabilizerReconstruction] as Reconstruction;
                                    else
                                        newReconstructionStabilizer.Reconstruction = null;
                                }
                            }

                            if (Scene != null)
                            {
                                ZoomToFullNestingScene();
                                Scene.EnforceDrawNow();
                            }

                        }
                    }

                    

                    List<Reconstruction> allReconstructionsWithMaterialBlock = new List<Reconstruction>(oldNesting.Reconstructions);
                    allReconstructionsWithMaterialBlock.Add(oldNesting.MaterialBlock);
                    // Third pass: supports are rebuilt from the source reconstructions' support
                    // lists. A support shared by two reconstructions comes up twice, and the map
                    // check makes sure only one copy is made.
                    foreach (Reconstruction rec in oldNesting.Reconstructions)
                    {
                        if (rec != null && !rec.IsDisposedViewerObject)
                        {
                            foreach (Support sup in rec.Supports)
                            {
                                try
                                {
                                    if (sup != null && !sup.IsDisposedViewerObject)
                                    {
                                        if (!loadedObjects.ContainsKey(sup))
                                        {
                                             Reconstruction supFrom = sup.FromReconstruction;
                                            Reconstruction supTo = sup.ToReconstruction;
                                            // A support is skipped if either end is missing or
                                            // disposed, or has no copy, for example an end on a
                                            // reconstruction that was skipped because it was
                                            // disposed.
                                            if (supFrom == null || supTo == null || supFrom.IsDisposedViewerObject ||
                                                supTo.IsDisposedViewerObject)
                                                continue;
                                            if (!loadedObjects.ContainsKey(supFrom) || !loadedObjects.ContainsKey(supTo))
                                                continue;

                                            // The new support uses the same global end points and
                                            // diameter, and the source support is passed along as
                                            // the template.
                                            Support newSup = CreateSupport(loadedObjects[supFrom], sup.FromLocationGlobal, loadedObjects[supTo], sup.ToLocationGlobal, sup.Diameter, 0,
                                                sup, sup.DiameterMinimumAllowed);
                                            if (newSup != null)
                                            {
                                                loadedObjects[sup] = newSup;
                                                // new Support was added to the new Nesting
                                            }
                                            else
                                            {
                                                // Recording null marks the support as tried, so a
                                                // failed copy is not attempted again when the
                                                // support comes up from its other end.
                                                loadedObjects[sup] = null;
                                                // support was not added to the new Nesting
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An error while copying one support is reported and logged,
                                    // and the loop goes on with the next support, so one bad
                                    // support does not stop the merge.
                                    ErrorReporting.HandleException(ex, true);
                                    // could not load Support
                                    loadedObjects[sup] = null;
                                    Viewer.LogPrintf("Nesting couldnt load support, exc=" + ex);
                                }

                                if (Scene != null)
                                {
                                    ZoomToFullNestingScene();
                                    Scene.EnforceDrawNow();
                                }
                            }
                        }
                    }


                    if (placeReconstructions)
                    {
                        // Only the reconstructions that were here before the merge are placed
                        // again; the merged copies keep their copied positions.
                        foreach (Reconstruction rec in oldRecs)
                        {
                            PlaceReconstruction(rec);
                            if (Scene != null)
                            {
                                ZoomToFullNestingScene();
                                Scene.EnforceDrawNow();
                            }
                        }
                    }

                    // The blocks' stored factor is set to this nesting's scale again, because the
                    // copied blocks may carry the source nesting's value.
                    if (m_MaterialBlock != null)
                        m_MaterialBlock.__ScaleFactorCurrentlySetValueWithoutScaling(ScalingFactor);
                    if (m_MaterialBlockBeforeFirstStampOut != null)
                        m_MaterialBlockBeforeFirstStampOut.__ScaleFactorCurrentlySetValueWithoutScaling(ScalingFactor);
                    if (Scene != null)
                    {
                        ZoomToFullNestingScene();
                        Scene.EnforceDrawNow();
                    }
                }
            }
            
            return newRecs;
        }
        /// <summary>
        /// Links the stabilizer and its reconstruction both ways before adding it, so code that
        /// runs from AddReconstruction sees the link. A null stabilizer is ignored; a null
        /// reconstruction gives a stabilizer without an owner.
        /// </summary>
        public void AddStabilizer(Stabilizer stab, Reconstruction recOfStab)
        {
            if (stab == null)
                return;
            stab.Reconstruction = recOfStab;
            if (recOfStab != null)
            {
                recOfStab.Stabilizer = stab;
            }
            stab.IsAddedToViewer = true;
            // to be able to move the stabilizer from pedestal to the buccal piece (e.g. bridge, offset of adjacent crown), we must not set the IsMouseCollider false
            stab.IsMouseCollider = MouseColliderState.Partwise;

            // The mesh accelerators are built before adding, because later nearest-point searches
            // on the pedestal use them.
            stab.InitMeshAccelerators();
            AddReconstruction(stab, false, false, null);
        }

        /// <summary>
        /// Restores the material block mesh to the copy saved before the first stamp-out. The list
        /// of reconstructions stamped out since the last revert is cleared even when nothing is
        /// restored.
        /// </summary>
        public void RemoveReconstructionMaterialFromBlock_Revert()
        {
            m_ReconstructionsStampedOutSinceLastRevert = null;
            // Nothing is restored when either mesh is empty or missing, so a revert never leaves
            // the block with no triangles.
            if (MaterialBlock != null && m_MaterialBlockBeforeFirstStampOut != null && m_MaterialBlockBeforeFirstStampOut.TriangleCount > 0 &&
                MaterialBlock.TriangleCount > 0)
            {
                if (MaterialBlockBeforeFirstStampOut != MaterialBlock)
                {
                    // Render effects are removed while the mesh is replaced and then rebuilt, so
                    // they match the new geometry.
                    RemoveRenderEffects();
                    {
                        // CopyMeshFrom can replace the file name, so the block's own name is saved
                        // first and set back afterwards.
                        string filename = MaterialBlock.FileName;
                        MaterialBlock.CopyMeshFrom(m_MaterialBlockBeforeFirstStampOut);
                        MaterialBlock.FileName = filename;
                        MaterialBlock.UpdateTexture();
                    }

                    UpdateRenderEffects();
                    // Nesting colors of reconstructions can depend on the block, so every
                    // reconstruction is recolored after the block changes.
                    foreach (Reconstruction rec in Reconstructions)
                    {
                        rec.UpdateNestingColors();
                    }
                }
            }
        }
        /// <summary>
        /// Builds a stabilizer for one reconstruction, first removing any stabilizer it already
        /// has. It returns the new stabilizer, or one already linked through a support. It returns
        /// null for unsuitable input, for cancel, when the library delegate gives nothing, or on
        /// error.
        /// </summary>
        public Stabilizer CreateStabilizer(Reconstruction rec, bool toggleBuccalSide, bool? UseCreateStabilizerDelegate = null, bool createHourGlassHolder = true)
        {
            if (rec is FixedReconstructions || (rec != null && !rec.IsConnectable))
                return null;
            // Null reconstructions, stabilizers, material blocks and reconstructions that are not
            // connectable get no stabilizer.
            if (rec == null || rec is Stabilizer || rec is MaterialBlock || !rec.IsConnectable)
                return null;

            // A caller that already shows the hourglass can pass false; using(null) is allowed and
            // disposes nothing.
            HourGlassHolder hgh = null;
            if (createHourGlassHolder)
                hgh = new HourGlassHolder();

            using (hgh)
            {

                using (new UpdateRendereEffectsHolder(this))
                {
                    try
                    {
                        rec.UpdateDistanceMarkerState(false);

                        // The supports and pending mesh changes are brought up to date first, so
                        // the stabilizer is built on current geometry.
                        rec.UpdateSupports();
                        rec.ProcessMeshChangedEvents();
                        foreach (Support spt in rec.Supports)
                        {
                            spt.ProcessMeshChangedEvents();
                        }

                        // These stay at their defaults (null, zero, NaN, zero) unless an existing
                        // stabilizer gives values to keep. The stabilizer constructor and the
                        // delegate then receive them.
                        bool? recWasLoadedFromStabilizerLibrary = null;
                        Vec3 oldDirToPreserve = Vec3.Zero;
                        Vec3 oldCenterPointToPreserve = Vec3.NaN;
                        Vec3 oldPedestalDirToPreserve = Vec3.Zero;
                        // Goes over a snapshot, because RemoveReconstruction changes the
                        // Reconstructions collection that Stabilizers is built from.
                        foreach (Stabilizer stabNow in new List<Stabilizer>(Stabilizers))
                        {
                            if (stabNow.Reconstruction == rec)
                            {
                                recWasLoadedFromStabilizerLibrary = stabNow.StabilizerLoadedFromLibrary;
                                
                                // ask to use strange orientation  (restoring from file, and then this issue)
                                Vec3 dirUsedByStabilizerNow = stabNow.StabilizerDirectionUsedForCalculation;
                                // The user is asked at most once per call, because
                                // oldDirToPreserve stops being zero once Yes is chosen. An old
                                // direction that is zero or invalid is not offered.
                                if (!dirUsedByStabilizerNow.isNaN_Or_Infinity && !dirUsedByStabilizerNow.isZeroVector && oldDirToPreserve.isZeroVector)
                                {
                                    var result =
                                    ExoMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerUseRotationQuestion"], ConfigBase.Translation["Nesting.CreateStabilizers"], MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                                    // Cancel returns null before the old stabilizer is removed, so
                                    // the nesting is left unchanged. Choosing No still removes it
                                    // but keeps none of its direction.
                                    if (result == MessageBoxResult.Cancel)
                                    {
                                        return null;
                                    }
                                    else if(result == MessageBoxResult.Yes)
                                    {
                                        // remove old stabilizer, but later set its properties to the new one
                                        oldDirToPreserve = dirUsedByStabilizerNow;
                                        oldCenterPointToPreserve = stabNow.StabilizerDirectionUsedForCalculationPedestalCenter;
                                        oldPedestalDirToPreserve = stabNow.StabilizerDirectionUsedForCalculationPedestalDir;
                                    }
                                }
                                
                                using (HourGlassHolder hgh2 = new HourGlassHolder())
                                {
                                    // The old stabilizer is removed whatever was answered, but any
                                    // direction and pedestal values saved above outlive it.
                                    RemoveReconstruction(stabNow);
                                }
                            }
                        }

                        using (HourGlassHolder hgh2 = new HourGlassHolder())
                        {
                            // If a support of the reconstruction still ends at a stabilizer after
                            // the removals, that stabilizer is returned and no new one is made.
                            // The finally block still runs.
                            foreach (Support sup in rec.Supports)
                            {
                                if (sup.FromReconstruction is Stabilizer)
                                {
                                    return sup.FromReconstruction as Stabilizer;
                                }
                                if (sup.ToReconstruction is Stabilizer)
                                {
                                    return sup.ToReconstruction as Stabilizer;
                                }
                            }
                            rec.ProcessMeshChangedEvents();
                            foreach (Support spt in rec.Supports)
                            {
                                spt.ProcessMeshChangedEvents();
                            }
                        }


                        Stabilizer stab = null;
                        // Choosing the delegate: an explicit UseCreateStabilizerDelegate argument
                        // decides first. Otherwise the library flag of a removed stabilizer
                        // decides. With neither, the delegate is used whenever one is set.
                        CreateStabilizerDelegate createStabilizerDel = CreateStabilizerDelegate;
                        if (createStabilizerDel != null)
                        {
                            if (UseCreateStabilizerDelegate != null)
                            {
                                if (!UseCreateStabilizerDelegate.Value)
                                    createStabilizerDel = null;
                            }
                            else if (recWasLoadedFromStabilizerLibrary != null)
                            {
                                if (!recWasLoadedFromStabilizerLibrary.Value)
                                    createStabilizerDel = null;
                            }
                        }


                        if (createStabilizerDel != null)
                        {
                            // Create Stabilizer from library
                            stab = createStabilizerDel.Invoke(rec, rec.Nesting, toggleBuccalSide, oldDirToPreserve, oldPedestalDirToPreserve, oldCenterPointToPreserve);
                            // A library delegate that returns null ends the call with null and
                            // adds nothing.
                            if(stab == null)
                                return null;
                        }
                        else
                        {
                            // CreateStabilizer
                            using (HourGlassHolder hgh2 = new HourGlassHolder())
                            {
                                stab = new Stabilizer(rec, rec.Nesting, toggleBuccalSide, oldDirToPreserve);
                            }
                        }

                        // A delegate may have added its stabilizer already, so adding is skipped
                        // then to avoid adding it twice.
                        if (!stab.IsAddedToNesting)
                        {
                            AddStabilizer(stab, rec);
                        }


                        using (HourGlassHolder hgh2 = new HourGlassHolder())
                        {
                            if (!stab.IsInvalidStabilizer)
                            {
                                // Largest horizontal distance allowed between a support's block
                                // end and the nearest pedestal point. Only X and Y count, so a
                                // pedestal point 2 away sideways and 10 lower still gets the
                                // support.
                                const double tooFar = 3;
                                Dictionary<Support, MaterialBlock> adaptedFromMaterialBlocks = new Dictionary<Support, MaterialBlock>();
                                // Iterates a copy, because RemoveSupport below can change
                                // rec.Supports.
                                List<Support> l = new List<Support>(rec.Supports);
                                foreach (Support sup in l)
                                {
                                    if (sup.ToReconstruction is MaterialBlock)
                                    {
                                        adaptedFromMaterialBlocks[sup] = sup.ToReconstruction as MaterialBlock;


                                        // Looks for the nearest point on the stabilizer's rendered
                                        // pedestal, with no distance limit; the tooFar check below
                                        // does the limiting.
                                        ObjectPartInfo pip = stab.findNearestPoint(sup.ToLocationGlobal, double.MaxValue,
                                        FeatureLabel.Stabilizer_pedestal | FeatureLabel.Rendered, FeatureLabel.Unknown);

                                        if (pip != null)
                                        {
                                            // tooFar = stablizer to pedestall too far away
                                            if ((pip.LocationGlobal - sup.ToLocationGlobal).LengthXY < tooFar)
                                            {
                                                // The block end of the support is moved onto the
                                                // pedestal. If the support cannot update to the new
                                                // end, Update gives a non-default result and the
                                                // support is removed.
                                                sup.ToReconstruction = stab;
                                                sup.ToLocationGlobal = pip.LocationGlobal;


                                                // auto repair direction of the support, since the stabilizer's creation changed the supports directly to the Custom Object (like a bridge)
                                                if (sup.Update(true) != default(RetVal))
                                                {
                                                    RemoveSupport(sup);
                                                }
                                            }

                                        }
                                    }
                                    else if (sup.FromReconstruction is MaterialBlock)
                                    {
                                        // The same rerouting as above, for supports whose start is
                                        // on the material block.
                                        adaptedFromMaterialBlocks[sup] = sup.FromReconstruction as MaterialBlock;
                                        ObjectPartInfo pip = stab.findNearestPoint(sup.FromLocationGlobal, double.MaxValue,
                                        FeatureLabel.Stabilizer_pedestal | FeatureLabel.Rendered, FeatureLabel.Unknown);

                                        if (pip != null)
                                        {
                                            // tooFar = stablizer to pedestal too far away
                                            if ((pip.LocationGlobal - sup.FromLocationGlobal).LengthXY < tooFar)
                                            {
                                                sup.FromReconstruction = stab;
                                                sup.FromLocationGlobal = pip.LocationGlobal;


                                                // auto repair direction of the support, since the stabilizer's creation changed the supports directly to the Custom Object (like a bridge)
                                                if (sup.Update(true) != default(RetVal))
                                                {
                                                    RemoveSupport(sup);
                                                }
                                            }
                                        }
                                    }
                                }

                                // the supports that were connected to via this pedestal (from->to or to->from direction), must be registered at the Stabilizer instead
                                // because we already added the stabilizer to the nesting, use "stab.RegisterSupport(sup)" directly instead of "nesting.AddSupport"
                                foreach (Support sup in adaptedFromMaterialBlocks.Keys)
                                {
                                    // Only supports that now end at the stabilizer move their
                                    // registration from the old block to it. Supports that stayed
                                    // on the block, because they were too far, remain registered
                                    // there.
                                    if (sup.FromReconstruction == stab || sup.ToReconstruction == stab)
                                    {
                                        adaptedFromMaterialBlocks[sup].UnregisterSupport(sup);
                                        stab.RegisterSupport(sup);
                                    }
                                }
                            }
                        }

                        // The reconstruction is linked to the new stabilizer even when the
                        // stabilizer is invalid. Supports are made only for a valid one.
                        rec.Stabilizer = stab;
                        if (!stab.IsInvalidStabilizer)
                        {
                            using (HourGlassHolder hgh2 = new HourGlassHolder())
                            {
                                CreateSupports(stab);
                            }
                        }

                        if (OnCreatedStabilizer != null)
                        {
                            // Listeners hear about the stabilizer only after its supports exist,
                            // and not when the call ends early or fails.
                            OnCreatedStabilizer(this, stab);
                        }

                        return stab; // new Stabilizer was created
                    }
                    catch (Stabilizer.DidNotFindUsableSupportsException)
                    {
                        // The case of no usable supports gets only the problem message, while any
                        // other error is also passed to error reporting. Both give null.
                        ExoMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"]);
                    }
                    catch (Exception e)
                    {
                        ErrorReporting.HandleException(e);
                        ExoMessageBox.Show(ConfigBase.Translation["Nesting.StabilizerProblem"]);
                    }
                    finally
                    {
                        // Runs on every exit, including the early returns, so the supports' colors
                        // show the final state.
                        foreach (Support spt in rec.Supports)
                        {
                            spt.UpdateNestingColors();
                        }
                    }
                    return null;
                }

            }
        }
        /// <summary>
        /// all materialblocks, stabilizers, reconstructions, supports 
        /// </summary>
        public List<ViewerObject> AllObjects
        {
            // Returns a new list each time: reconstructions (which include stabilizers) first,
            // then supports, then the material block if one is set.
            get
            {
                List<ViewerObject> objs = new List<ViewerObject>();
                foreach (var rec in m_Reconstructions)
                {
                    objs.Add(rec);
                }
                foreach (var sup in m_Supports)
                {
                    objs.Add(sup);
                }

                if(MaterialBlock!=null)
                  objs.Add(MaterialBlock);

                return objs;
            }
        }

        /// <summary>
        /// All recons, supports, material block are updated to fit the real mesh positims.
        /// removes the prior tfs since the prior world space is witten into mesh.
        /// </summary>
        public void ApplyTransformationToAllMeshes()
        {
            // The list is built once, before the loop, so changes made while baking do not affect
            // which objects are visited.
            List<ViewerObject> objs = AllObjects;
            if (objs == null || objs.Count == 0)
                return;

            using (new HourGlassHolder())
            {
                foreach (var vo in objs)
                {
                    vo.ApplyTransformationToMesh();
                }
                if (MaterialBlock != null)
                    MaterialBlock.ApplyTransformationToMesh();
            }
        }

        /// <summary>
        /// All Reconstruction, which are connected with supports to a given reconstruction.
        /// </summary>
        /// <param name="includeMaterialBlockTypes">If true, material blocks are added to the result list. else they are dropped</param>
        public static List<Reconstruction> FindAllConnectedReconstructions(Reconstruction recStart, bool includeMaterialBlockTypes, bool includeStabilizer)
        {
            // Breadth-first search over supports, using the result list as its queue. Objects of
            // an excluded type are not added, so the search does not go through them.
            List<Reconstruction> reconstructions = new List<Reconstruction>();

            if (recStart == null)
                return reconstructions;

            // If the start is a material block and blocks are excluded, the list stays empty and
            // the method returns empty.
            if (recStart is MaterialBlock == false || includeMaterialBlockTypes == true)
                reconstructions.Add(recStart);

            var already = new HashSet<Reconstruction>();

            already.Add(recStart);

            // A stabilizer start with stabilizers excluded returns only itself, without following
            // its supports.
            if (!includeStabilizer && recStart is Stabilizer)
                return reconstructions;

            // The count is read on every pass, so reconstructions added inside the loop are
            // visited too. For example, A joined to B, and B joined to the block, gives [A, B]
            // when blocks are excluded.
            for (int a = 0; a < reconstructions.Count; a++)
            {
                Reconstruction r = reconstructions[a];

                foreach (Support cSup in r.Supports)
                {
                    Reconstruction rFound = null;
                    // Takes the other end of the support. A support that names r at neither end is
                    // skipped.
                    if (cSup.FromReconstruction == r)
                        rFound = cSup.ToReconstruction;
                    else if (cSup.ToReconstruction == r)
                        rFound = cSup.FromReconstruction;
                    else
                        continue;

                    if (rFound != null && !already.Contains(rFound))
                    {
                        // Excluded stabilizers are never put in the visited set, so they are
                        // checked again each time they come up but never added.
                        if (includeStabilizer || rFound is Stabilizer == false)
                        {
                            // An excluded material block is marked visited but not queued, so
                            // reconstructions reachable only through the block are not returned.
                            already.Add(rFound);

                            if (rFound is MaterialBlock == false || includeMaterialBlockTypes)
                                reconstructions.Add(rFound);
                        }
                    }
                }
            }
            return reconstructions;
        }
    }
}
