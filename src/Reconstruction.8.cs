/*
 * Keeps a reconstruction's axis-angle visualizers and several nesting-related properties up to
 * date. UpdateAxisVisualizers first picks which parts' axes to show in up to five increasingly
 * permissive passes. It then measures each chosen axis's tilt towards the machine X and Y axes
 * against the machine's A and B limits, places coloured AngleObject arrows, and adds arrows for
 * merged attachments. The arrows live in the _AngleObjects pool, which each call reuses in order
 * and trims at the end. The other members report distance-marker visibility, support needs, border
 * snapping and membership in the nesting. They also keep the nesting height and widths in caches
 * keyed to the object's last change time, which NestingHeightString formats as scaled and unscaled
 * values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;
using DentalData;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        /// <summary>
        /// Is true if the visualizers for the axis of the object should be shown.
        /// </summary>
        public bool ShowMainAxisProperty
        {
            // A per-object override in _ShowMainAxisPropertyException wins when it is set;
            // otherwise the nesting-wide AlwaysShowMainAxisProperty decides. UpdateAxisVisualizers
            // reads this to decide whether to keep or delete the arrows.
            get
            {
                if (_ShowMainAxisPropertyException != null)
                {
                    return _ShowMainAxisPropertyException.Value;
                }
                return this.Nesting.AlwaysShowMainAxisProperty;
            }
        }
        /// <summary>
        /// Call this function to update the position of the visualizers showing the angle between the main axis of the sub-elements of this object ans the machine axis.
        /// </summary>
        public void UpdateAxisVisualizers()
        {
            // While the nesting is temporarily hidden or a material block load has locked visual
            // updates, the existing visualizers are left as they are. The trailing cleanup is
            // skipped too, so nothing is disposed in that state.
            if (this.Nesting.IsTemporaryHiddenNesting || this.Nesting.IsLoadingMaterialBlockUpdateVisualsLocked)
            {
                return;
            }
            if (this is MaterialBlock)
            {
                return; //material block is updated by nesting
            }
            MachineDescriptor machine = this.Nesting.CurrentMachineDescriptor;
            // Without a machine descriptor both limits stay at 90 degrees. Because the tilt angles
            // computed below never exceed 90, no arrow is flagged as out of tolerance in that
            // case. Unless the asymmetric setting is on, the equal limits also select the
            // single-visualizer display.
            double machineAngleA = 90; double machineAngleB = 90;
            if (machine != null)
            {
                machineAngleA = machine.MachineAngleA;
                machineAngleB = machine.MachineAngleB;
            }
            // Counts how many entries of the pooled _AngleObjects list this call has used. Every
            // branch that draws reuses or creates the entry at this index and then increments it.
            // The loop at the end disposes every entry from this index on.
            int _AngleObjectsIndex = 0;
            // Axes are deleted when they are not to be shown, when the object is disposed, hidden
            // or has no triangles, or when the application setting is off. _AngleObjectsIndex
            // stays 0 on this path, so the final loop also disposes any objects still left in the
            // list.
            if (!ShowMainAxisProperty || IsDisposedViewerObject || Visible == false || TriangleCount == 0 || !DentalData.Config.ApplicationSettings.NestingShowAngles)
            {
                DeleteAxisVisualizers();
            }
            else
            {
                if (_AngleObjects == null)
                {
                    // The pool is created on the first call that shows axes and is kept across
                    // calls, so later calls can reuse its AngleObjects.
                    _AngleObjects = new List<AngleObject>();
                }
                // Selection phase: the part list is scanned once per level, each pass (levelC)
                // admitting more part kinds. Every admitted part is stored in selected together
                // with the level that picked it, although the display phase reads only the part.
                var _PartsInLocalCS = this.PartsInGlobalCS;
                List<KeyValuePair<Part, int>> selected = new List<KeyValuePair<Part, int>>();
                // These sets hold teeth that already have a selected part: by tooth number when it
                // is positive, otherwise by index on the jaw. Later passes use them to skip
                // further ordinary parts of the same tooth.
                HashSet<int> MaxLevelForToothIndex = new HashSet<int>();
                HashSet<int> MaxLevelForToothNumber = new HashSet<int>();
                // Holds the bridge element indices that already have a screw channel, crown border
                // part or bottom mill part selected. The display phase uses it to drop the primary
                // axis of other parts of the same element.
                HashSet<int> _ElementIndexInBridgeSelected = new HashSet<int>();
                // Holds the list positions already selected. Screw channels are never added here,
                // so they pass this check on every level. Their repeated entries have the same
                // axis and location, so the nearby-parallel-axis check in the display phase drops
                // the later arrows.
                HashSet<int> usedIndices = new HashSet<int>();
                // isBridge records whether any pontic was met. Once showAroundTooth is set,
                // pontics are admitted and prefer the bridge insertion axis.
                bool isBridge = false;
                bool showAroundTooth = false;
                int maxLevel = 4; //if everything has conflicts, also check these axis. [0] = core. [1] = crown over core. [2] = pontic over crown. [3] = under Pontic
                int levelC = 0;
                // Runs one pass per level. maxLevel can grow by one inside the loop for bridges,
                // and this condition picks up the new bound.
                for (; levelC < maxLevel; levelC++)
                {
                    // _index mirrors the part's position in _PartsInLocalCS, so usedIndices
                    // recognises the same part on later passes.
                    int _index = -1;
                    foreach (var part in _PartsInLocalCS)
                    {
                        _index++;

                        if (usedIndices.Contains(_index) && part.surfaceType != SurfaceType.ScrewChannel)
                        {
                            continue;
                        }

                        // A pontic with a positive tooth number only marks the reconstruction as a
                        // bridge until showAroundTooth is on. Once its tooth has a selected part,
                        // a part is still admitted only if it is an abutment library part, a screw
                        // channel, a part with a relevant occlusal axis, a crown border part or a
                        // bottom mill part.
                        if (part.ToothNumber > 0)
                        {
                            if (part.IsPontic)
                            {
                                isBridge = true;
                                if (showAroundTooth == false)
                                {
                                    continue;
                                }
                            }
                            if (!(part.surfaceType == SurfaceType.AbutmentLibrary // axis 0 is correct by definition
                                || part.surfaceType == SurfaceType.AbutmentLibrarySeparateAbutmentCrown)
                                && MaxLevelForToothNumber.Contains(part.ToothNumber)
                                && part.surfaceType != SurfaceType.ScrewChannel && part.HasRelevantAxisOcclusal != true && part.IsCrownBorderPart == false && part.IsBottomMillPart == false
                                )
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // A part without a positive tooth number is skipped in two cases,
                            // neither of which applies to separate abutment crowns. The first is a
                            // bridge element beyond index 1 that is not an abutment library part,
                            // screw channel, crown or angulated abutment screw channel. The second
                            // applies to parts other than abutment library parts and screw
                            // channels: a part with the same jaw index is already selected.
                            if (part.surfaceType != SurfaceType.AbutmentLibrarySeparateAbutmentCrown
                                && ((part.ElementIndexInBridge > 1
                                      && part.surfaceType != SurfaceType.AbutmentLibrary
                                      && part.surfaceType != SurfaceType.ScrewChannel
                                      && part.surfaceType != SurfaceType.Crown
                                      && part.surfaceType != SurfaceType.AbutmentLibraryAngulatedScrewChannel)
                                  || (part.surfaceType != SurfaceType.AbutmentLibrary
                                      && MaxLevelForToothIndex.Contains(part.ToothIndexOnJaw)
                                      && part.surfaceType != SurfaceType.ScrewChannel)
                            ))
                            {
                                continue;
                            }
                        }
                        // Level 0 admits only bottom mill parts and screw channels; every other
                        // part waits for a later pass.
                        bool allowAbutmentLibrarySeparateScrewChannelCrown = part.IsBottomMillPart || part.surfaceType == SurfaceType.ScrewChannel;
                        if (levelC == 0 && !allowAbutmentLibrarySeparateScrewChannelCrown)
                        {
                            continue;
                        }
                        // Because && binds tighter than ||, abutment library, screw channel and
                        // separate abutment crown parts always pass. Other parts need level 2 or
                        // higher, or a tooth number from 1 to 49, or a bridge element index above
                        // 0. Crowns without a relevant occlusal axis also need level 3 or higher.
                        // ToAttachment parts need level 4, which only runs after maxLevel has been
                        // raised for a bridge.
                        if (!(part.surfaceType == SurfaceType.AbutmentLibrary
                              || part.surfaceType == SurfaceType.ScrewChannel
                              || part.surfaceType == SurfaceType.AbutmentLibrarySeparateAbutmentCrown
                              || (levelC > 1 ||
                                 ((part.ToothNumber > 0 && part.ToothNumber < 50)
                                  ||part.ElementIndexInBridge > 0))
                              && (levelC > 2 ||
                                 part.surfaceType != SurfaceType.Crown || part.HasRelevantAxisOcclusal == true)
                              && (levelC > 3 ||
                                 part.surfaceType != SurfaceType.ToAttachment)
                              ))
                        {
                            continue;
                        }
                        // A non-screw-channel part claims its tooth and its list position here.
                        // The checks above then skip this part on later passes, along with most
                        // further parts of the same tooth.
                        if (part.surfaceType != SurfaceType.ScrewChannel)//core has axis of crown
                        {
                            if (part.ToothNumber > 0)
                            {
                                MaxLevelForToothNumber.Add(part.ToothNumber);
                            }
                            else
                            {
                                MaxLevelForToothIndex.Add(part.ToothIndexOnJaw);
                            }
                            usedIndices.Add(_index);
                        }
                        if (part.surfaceType == SurfaceType.ScrewChannel || part.IsCrownBorderPart || part.IsBottomMillPart)
                        {
                            _ElementIndexInBridgeSelected.Add(part.ElementIndexInBridge);
                        }

                        // Example: a bottom mill part is taken on level 0, and its tooth is then
                        // claimed for all later passes.
                        selected.Add(new KeyValuePair<Part, int>(part, levelC));
                    }
                    // If all passes selected nothing but a pontic was seen, pontics are allowed
                    // and maxLevel rises by one, so one extra pass with levelC 4 runs. Because
                    // showAroundTooth is then true, this extension happens at most once.
                    if (levelC == maxLevel - 1 && isBridge && showAroundTooth == false && selected.Count == 0)
                    {
                        showAroundTooth = true;
                        maxLevel++;
                    }
                }


                // Stores the direction and location of every axis accepted so far. Later axes that
                // nearly coincide with one of them are skipped.
                var angleObjectsAdded = new List<KeyValuePair<Vec3, Vec3>>();
                foreach (var selectedPartAndLevel in selected)
                {
                    Part part = selectedPartAndLevel.Key;
                    // The primary axis falls back from the insertion axis to the bridge insertion
                    // axis, then to axisO, whenever the current choice is zero or not finite.
                    // Pontics picked in the extra bridge pass prefer the bridge insertion axis.
                    Vec3 useAxis = part.axisInsertion;
                    Vec3 useAxis2 = Vec3.Zero; //second axis for visualisation with both axes

                    // The second axis is the secondary axis when it is valid. Otherwise it is
                    // axisO, but only for attachments, screw holes, veneers, bars and the two
                    // bruxer kinds. For every other part it stays zero and is not shown.
                    if (!part.axisSecondary.isNaN_Or_Infinity && !part.axisSecondary.isZeroVector)
                    {
                        useAxis2 = part.axisSecondary;
                    }
                    else if (part.axisO.isNaN_Or_Infinity == false && part.axisO.isZeroVector == false && ((part.IsAttachment || part.surfaceType == SurfaceType.ScrewHole || part.surfaceType == SurfaceType.Veneer || part.surfaceType == SurfaceType.Bar || part.surfaceType == SurfaceType.Bruxer || part.surfaceType == SurfaceType.Bruxmolar)))
                    {
                        useAxis2 = part.axisO;
                    }
                    if (showAroundTooth && part.IsPontic && !part.axisInsertionForBridge.isNaN_Or_Infinity && !part.axisInsertionForBridge.isZeroVector)
                    {
                        useAxis = part.axisInsertionForBridge;
                    }
                    if (useAxis.isZeroVector || useAxis.isNaN_Or_Infinity)
                    {
                        useAxis = part.axisInsertionForBridge;
                    }
                    if (useAxis.isZeroVector || useAxis.isNaN_Or_Infinity)
                    {
                        useAxis = part.axisO;//fallback
                    }
                    if (!useAxis.isZeroVector && !useAxis.isNaN_Or_Infinity)
                    {
                        // This uses the signed dot product, so only a second axis pointing the
                        // same way is hidden. For example, a dot of 0.99995 lies within 0.0001 of
                        // 1 and hides it, while an opposite axis with dot -1 differs by 2 and is
                        // shown.
                        bool showSecondAxis = !useAxis2.isNaN_Or_Infinity && !useAxis2.isZeroVector && Math.Abs(useAxis.Dot(useAxis2) - 1) > 0.0001; //if dot product of usaAxis and useAxis2 is nearly 1 both axes aRE nearly the same.
                        bool screwChannelAngulated = false;
                        // Screw channels always get a second pass. The second axis is axisO, or
                        // the secondary axis when this bridge element's channel is angulated.
                        if (part.surfaceType == SurfaceType.ScrewChannel)
                        {
                            screwChannelAngulated = (IsScrewChannelAngulatedOfElementIndexInBridge(part.ElementIndexInBridge)) == true;
                            useAxis2 = part.axisO;
                            if (screwChannelAngulated)
                            {
                                showSecondAxis = true;
                                useAxis2 = part.axisSecondary;
                            }
                            showSecondAxis = true;
                        }
                        else if (part.surfaceType == SurfaceType.AbutmentLibraryAngulatedScrewChannel)
                        {
                            // For angulated abutment screw channel parts only the flag is read
                            // here. Further down it decides whether the primary axis is flipped
                            // and the second one dropped.
                            screwChannelAngulated = (IsScrewChannelAngulatedOfElementIndexInBridge(part.ElementIndexInBridge)) == true;
                        }
                        if (part.surfaceType == SurfaceType.Telescope)
                        {
                            showSecondAxis = true;
                        }
                        // Sets the number of axis passes: aI 0 shows the primary axis (useAxis)
                        // and aI 1 the second axis (useAxis2).
                        int maxLevelC = (showSecondAxis ? 2 : 1);

                        for (int aI = 0; aI < maxLevelC; aI++)
                        {
                            bool flipAxis = false;
                            // A non-angulated screw channel shows only its second axis; an
                            // angulated one also shows its primary axis, flipped.
                            if (part.surfaceType == SurfaceType.ScrewChannel && aI == 0)
                            {
                                if (screwChannelAngulated)
                                {
                                    flipAxis = true;
                                }
                                else
                                {
                                    continue; //do not further show the main axis of the screw channel angle tolerance
                                }
                            }
                            else if (part.surfaceType == SurfaceType.Crown)
                            {
                                if (aI == 0)
                                {
                                    continue; //do not show the the normal axis of crowns
                                }
                                if (part.HasRelevantAxisOcclusal != true)
                                {
                                    continue;//do not show the occlusal axis of crowns. Only in occlusal building mode
                                }
                            }
                            else if (!(part.surfaceType == SurfaceType.AbutmentLibrary || part.surfaceType == SurfaceType.Bruxer || part.surfaceType == SurfaceType.Bruxmolar || part.surfaceType == SurfaceType.AbutmentLibrarySeparateAbutmentCrown) && (aI == 1 && !showSecondAxis || part.ElementIndexInBridge > 0 && aI == 0 && showSecondAxis && part.IsBottomMillPart == false && part.IsCrownBorderPart == false && _ElementIndexInBridgeSelected.Contains(part.ElementIndexInBridge)))
                            {
                                // Applies to part kinds other than abutment library, bruxer,
                                // bruxmolar and separate abutment crown. It skips the primary axis
                                // of a bridge element shown with a second axis when the same
                                // element index already has a screw channel, crown border or
                                // bottom mill part selected, unless this part is itself a crown
                                // border or bottom mill part.
                                continue;
                            }
                            // For an angulated abutment screw channel only the primary axis is
                            // shown, and it is flipped.
                            if (part.surfaceType == SurfaceType.AbutmentLibraryAngulatedScrewChannel)
                            {
                                if (screwChannelAngulated)
                                {
                                    if (aI == 1)
                                    {
                                        continue;//do not further show the main axis-
                                    }
                                    flipAxis = true; //not really necessary, just to be sure a default primary axis, ideally pointing up in the jaws is correct.
                                }
                            }
                            // A flipped arrow is drawn at half length (5 instead of 10) and points
                            // the opposite way. The bounding-box marker direction is mirrored from
                            // machine Z to -Z to match.
                            Vec3 CheckDirection = aI == 0 ? useAxis : useAxis2;
                            double arrowMaxLength = 10;
                            Vec3 maxWidthMarkerDir = this.Nesting.MachineAxisZ; //marker visualizing machine limits over axis adjacent surfaces
                            if (flipAxis)
                            {
                                arrowMaxLength = 5;
                                CheckDirection = -CheckDirection;  //the crown axis always pointing up in the jaw is better then pointing down.
                                maxWidthMarkerDir = -maxWidthMarkerDir;// machineAxisZ
                            }


                            ////Limit the angle by axis parallelity and nearness to another nearly parallel axis object.
                            Vec3 location = part.centerOfGravity;
                            // An axis is suppressed when an earlier one points within about 2.6
                            // degrees of the same direction (dot of at least 0.999 for unit
                            // vectors). The part's centre of gravity must also lie within 2.0 of
                            // the segment built from the earlier location and direction.
                            bool skipAxis = false;
                            foreach (var aIAdded in angleObjectsAdded)
                            {
                                if (aIAdded.Key.Dot(CheckDirection) >= 0.999)
                                {
                                    var ls = new LineSegment(aIAdded.Value, aIAdded.Value + aIAdded.Key);
                                    if (ls.distanceTo(location, true) < 2.0)
                                    {
                                        skipAxis = true;
                                        break;
                                    }
                                }
                            }
                            if (!skipAxis)
                            {
                                // The axis is recorded before the tolerance and visibility checks
                                // below. An axis that ends up not drawn, such as a screw channel
                                // within limits, still blocks nearby parallel axes.
                                angleObjectsAdded.Add(new KeyValuePair<Vec3, Vec3>(CheckDirection, location));
                                // Each angle is 90 degrees minus the angle between the axis and
                                // the machine axis, which is the tilt out of the plane
                                // perpendicular to that machine axis. Abs ignores the direction's
                                // sign, and Min(1, ...) keeps Acos from returning NaN when
                                // rounding pushes the dot above 1. Example: the axis (0, 0.342,
                                // 0.940) against MachineAxisY (0, 1, 0) gives acos(0.342) = 70
                                // degrees, so the tilt is 20.
                                double angleAxYAxZ = 90 - (Math.Acos(Math.Min(1, Math.Abs(CheckDirection.Dot(this.Nesting.MachineAxisY)))) * 180 / Math.PI);
                                double angleAxXAxZ = 90 - (Math.Acos(Math.Min(1, Math.Abs(CheckDirection.Dot(this.Nesting.MachineAxisX)))) * 180 / Math.PI);

                                // A tilt is flagged only when it exceeds the machine limit by more
                                // than 0.4 degrees. With a limit of 25, a tilt of 25.3 stays
                                // normal and 25.5 is flagged.
                                double machineLimitToleranceDeg = 0.4;

                                // Single-visualizer display: with the asymmetric setting off and
                                // equal A and B limits, each axis gets one AngleObject. It is
                                // oriented by machine Z and by machine Y or X, whichever shows the
                                // larger tilt (Y on a tie).
                                if (DentalData.Config.ApplicationSettings.NestingShowMillingAxesAsymmetricOnAllMachines == false && machineAngleA == machineAngleB)
                                {
                                    //show the max rotation default if the two angles A and B are the same. (C general does not matter)
                                    bool toleranceReachedOnMachine = false;
                                    // The Y tilt is checked against limit A and the X tilt against
                                    // limit B; exceeding either one flags the axis.
                                    if (angleAxYAxZ > machineAngleA + machineLimitToleranceDeg
                                        || angleAxXAxZ > machineAngleB + machineLimitToleranceDeg)
                                    {
                                        toleranceReachedOnMachine = true;
                                    }
                                    // A screw channel axis within limits is hidden only when the
                                    // matching only-outside-limits setting for angulated or
                                    // non-angulated channels is on. Every other part kind is drawn
                                    // on this path.
                                    if (part.surfaceType != SurfaceType.ScrewChannel
                                        || toleranceReachedOnMachine
                                        || screwChannelAngulated && DentalData.Config.ApplicationSettings.NestingShowScrewChannelAnglesOnlyIfOutsideLimitsAngulatedScrewChannels == false
                                        || screwChannelAngulated == false && DentalData.Config.ApplicationSettings.NestingShowScrewChannelAnglesOnlyIfOutsideLimits == false
                                       )
                                    {
                                        Vec3 useMachineMaxWidthDirection = angleAxYAxZ >= angleAxXAxZ ? this.Nesting.MachineAxisY : this.Nesting.MachineAxisX; //this is only approximated, tilting also affects lateral limits

                                        // Pool reuse: the entry at _AngleObjectsIndex is taken and
                                        // replaced if it has been disposed. A new AngleObject for
                                        // the scene is appended when the list is shorter. Every
                                        // drawing branch repeats this pattern.
                                        AngleObject angleObject = null;
                                        if (_AngleObjects.Count <= _AngleObjectsIndex)
                                        {
                                            angleObject = new AngleObject(Scene);
                                            _AngleObjects.Add(angleObject);
                                        }
                                        else
                                        {
                                            angleObject = _AngleObjects[_AngleObjectsIndex];
                                            if (angleObject.IsDisposedViewerObject)
                                            {
                                                _AngleObjects[_AngleObjectsIndex] = angleObject = new AngleObject(Scene);
                                            }
                                        }
                                        _AngleObjectsIndex++;
                                        angleObject.SetOrientation(this.Nesting.MachineAxisZ, useMachineMaxWidthDirection);
                                        angleObject._ColorArrow1 = Color.Blue;
                                        // Text and test arrow share one colour. It is red when the
                                        // tolerance is exceeded. Otherwise a second axis is yellow
                                        // for screw channels and gray for other parts, and a
                                        // primary axis is green.
                                        if (aI == 1) //if there are two axes  aI==0 is the primary axis
                                        {
                                            if (toleranceReachedOnMachine)
                                            {
                                                angleObject._ColorText = Color.Red;
                                                angleObject._ColorArrowTestDir = Color.Red;
                                            }
                                            else
                                            {
                                                if (part.surfaceType == SurfaceType.ScrewChannel)
                                                {
                                                    angleObject._ColorText = Color.Yellow;
                                                    angleObject._ColorArrowTestDir = Color.Yellow;
                                                }
                                                else
                                                {
                                                    angleObject._ColorText = Color.Gray;
                                                    angleObject._ColorArrowTestDir = Color.Gray;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (toleranceReachedOnMachine)
                                            {
                                                angleObject._ColorText = Color.Red;
                                                angleObject._ColorArrowTestDir = Color.Red;
                                            }
                                            else
                                            {
                                                angleObject._ColorArrowTestDir = Color.Green;
                                                angleObject._ColorText = Color.Green;
                                            }
                                        }
                                        // The second-axis marker starts halfway between the centre
                                        // of gravity and its projection onto the bounding-box
                                        // plane for maxWidthMarkerDir. It is then moved to its
                                        // nearest point on the segment from the centre along
                                        // CheckDirection, so it stays on the axis.
                                        if (aI == 1) //aI==0 is the primary axis.
                                        {
                                            CPlane boundingBoxPlane = this.BoundingBox.GetPlane(maxWidthMarkerDir);
                                            angleObject._HideFlag = 3; //1 when tilted 2 when not tilted ; 3 always when arrowMaxLength != 0
                                            angleObject.TestDirection = CheckDirection; //directionArrow
                                            angleObject._ArrowLength = arrowMaxLength;
                                            angleObject._TestDirectionInverted = true;

                                            Vec3 Center = location;
                                            Vec3 Projected = boundingBoxPlane.projectPoint(Center);
                                            Vec3 CenterNew = (Center + Projected) * 0.5;
                                            Vec3 CenterNew2 = new LineSegment(Center, Center + CheckDirection).nearestPoint(CenterNew, true);
                                            angleObject.Location = CenterNew2;
                                            angleObject._TextSize = 5;
                                            angleObject._pointPlane = default;
                                        }
                                        else  //aI==0
                                        {
                                            // For the primary axis, _HideFlag is 2 normally and 3,
                                            // with an inverted test direction, when flipped. The
                                            // point plane is the material block's bottom plane for
                                            // flipped axes and its top plane otherwise.
                                            angleObject._HideFlag = 2;
                                            angleObject.TestDirection = CheckDirection;
                                            if (flipAxis)
                                            {
                                                angleObject._HideFlag = 3;
                                                angleObject._TestDirectionInverted = true;

                                                //renders the dummy on top of the bottom center, so the bottom center is correctly measured. Also useful for screw channels of SurfaceType.AbutmentLibraryAngulatedScrewChannel
                                                angleObject._pointPlane = this.Nesting.MaterialBlockBottomPlane;
                                            }
                                            else
                                            {
                                                angleObject._TestDirectionInverted = false;
                                                angleObject._pointPlane = this.Nesting.MaterialBlockTopPlane; //renders the dummy on top of the upper center, so the upper center is correctly measured.
                                            }
                                            // A point plane whose normal is perpendicular to the
                                            // arrow (|dot| of at most 0.0001) is cleared to
                                            // default, because a line along the arrow would run
                                            // parallel to it.
                                            if (Math.Abs(angleObject._pointPlane.Normal.Dot(CheckDirection)) <= 0.0001)
                                            {
                                                angleObject._pointPlane = default(CPlane);
                                            }
                                            angleObject._ArrowLength = arrowMaxLength;
                                            angleObject.Location = location; //now center of gravity is measured
                                            angleObject._TextSize = 5;
                                        }
                                        // UpdateGUI runs after every property is set, so the
                                        // visualizer is rebuilt from the final values.
                                        angleObject.UpdateGUI();
                                    }

                                }
                                else
                                {
                                    //show the milling axis for all machine axes!
                                    for (int j = 0; j < 2; j++) //j = 0 orientate towards the Cx Axis j=1 orientate towards the CY Axis
                                    {
                                        // Relational and equality operators bind tighter than ^,
                                        // so this skips j 0 when the Y tilt is at least the X tilt
                                        // and skips j 1 otherwise. A second axis therefore keeps
                                        // only the machine axis with the larger tilt. For example,
                                        // a Y tilt of 12 and an X tilt of 5 leave only the Y
                                        // visualizer.
                                        if (aI == 1 && (angleAxYAxZ >= angleAxXAxZ ^ j == 1))
                                        {
                                            continue; //Only show the smaller angle to the best orientated axis for the secondary axis (aI==1). Otherwise the two axes are shown next to each other
                                        }
                                        AngleObject angleObject = null;
                                        if (_AngleObjects.Count <= _AngleObjectsIndex)
                                        {
                                            angleObject = new AngleObject(Scene);
                                            _AngleObjects.Add(angleObject);
                                        }
                                        else
                                        {
                                            angleObject = _AngleObjects[_AngleObjectsIndex];
                                            if (angleObject.IsDisposedViewerObject)
                                            {
                                                _AngleObjects[_AngleObjectsIndex] = angleObject = new AngleObject(Scene);
                                            }
                                        }
                                        _AngleObjectsIndex++;
                                        bool toleranceReachedOnMachine = false;
                                        if (j == 0) //x axis
                                        {
                                            angleObject.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisX);
                                            if (angleAxXAxZ > machineAngleB + machineLimitToleranceDeg)
                                            {
                                                toleranceReachedOnMachine = true;
                                            }
                                        }
                                        else //y axis default
                                        {
                                            angleObject.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisY);
                                            if (angleAxYAxZ > machineAngleA + machineLimitToleranceDeg)
                                            {
                                                toleranceReachedOnMachine = true;
                                            }
                                        }
                                        // Yellow marks the X orientation and orange the Y
                                        // orientation. The tolerance colours below override the
                                        // text colour, except for a primary axis within limits,
                                        // whose text keeps the yellow or orange.
                                        angleObject._ColorArrow1 = Color.Blue;
                                        if (j == 0)
                                        {
                                            angleObject._ColorArrow2 = Color.Yellow;
                                            angleObject._ColorText = Color.Yellow;
                                        }
                                        else
                                        {
                                            angleObject._ColorArrow2 = Color.Orange;
                                            angleObject._ColorText = Color.Orange;
                                            angleObject._HideFlag = 5; //when other axis is optimal and not tilted
                                        }
                                        if (aI == 1) //aI==0 is the primary axis.
                                        {
                                            if (toleranceReachedOnMachine)
                                            {
                                                angleObject._ColorText = Color.Red;
                                                angleObject._ColorArrowTestDir = Color.Red;
                                            }
                                            else if (part.surfaceType == SurfaceType.ScrewChannel)
                                            {
                                                angleObject._ColorText = Color.Yellow;
                                                angleObject._ColorArrowTestDir = Color.Yellow;
                                            }
                                            else
                                            {
                                                angleObject._ColorArrowTestDir = Color.Gray;
                                                angleObject._ColorText = Color.Gray;
                                            }
                                        }
                                        else
                                        {
                                            if (toleranceReachedOnMachine)
                                            {
                                                angleObject._ColorText = Color.Red;
                                                angleObject._ColorArrowTestDir = Color.Red;
                                            }
                                            else
                                            {
                                                angleObject._ColorArrowTestDir = Color.Green;
                                            }
                                        }
                                        // Placement matches the single-visualizer branch, except
                                        // that the second-axis marker stays at the midpoint and is
                                        // not moved back onto the axis.
                                        if (aI == 1) //aI==0 is the primary axis.
                                        {
                                            CPlane boundingBoxPlane = this.BoundingBox.GetPlane(maxWidthMarkerDir);
                                            angleObject._HideFlag = 3; //1 if tilted 2 when not tilted;  3 always when arrowMaxLength != 0
                                            angleObject.TestDirection = CheckDirection; //directionArrow
                                            angleObject._ArrowLength = arrowMaxLength;
                                            angleObject._TestDirectionInverted = true;

                                            Vec3 Center = location;
                                            Vec3 Projected = boundingBoxPlane.projectPoint(Center);
                                            angleObject.Location = (Center + Projected) * 0.5;
                                            angleObject._TextSize = 5;
                                            angleObject._pointPlane = default;
                                        }
                                        else  //aI==0
                                        {
                                            angleObject.TestDirection = CheckDirection;
                                            if (flipAxis)
                                            {
                                                angleObject._HideFlag = 3;
                                                angleObject._TestDirectionInverted = true;
                                                angleObject._pointPlane = this.Nesting.MaterialBlockBottomPlane; //renders the dummy on top of the bottom center, so the bottom center is correctly measured. Also useful for screw channels of SurfaceType.AbutmentLibraryAngulatedScrewChannel
                                            }
                                            else
                                            {
                                                angleObject._TestDirectionInverted = false;
                                                angleObject._pointPlane = this.Nesting.MaterialBlockTopPlane; //renders the dummy on top of the upper center, so the upper center is correctly measured.
                                            }

                                            if (Math.Abs(angleObject._pointPlane.Normal.Dot(CheckDirection)) <= 0.0001)
                                            {
                                                angleObject._pointPlane = default;
                                            }
                                            angleObject._ArrowLength = arrowMaxLength;
                                            angleObject.Location = location;
                                            angleObject._TextSize = 5;
                                        }
                                        angleObject.UpdateGUI();
                                    }
                                }
                            } //skipAxis

                        } //aI

                    } //useAxis

                } //part


                // Merged attachments are drawn when there are any and the setting is on. They
                // continue the same _AngleObjectsIndex, so their visualizers follow the part
                // arrows in the pool.
                if (m_MergedAttachmentsInLocalCS != null && m_MergedAttachmentsInLocalCS.Count > 0 && DentalData.Config.ApplicationSettings.NestingShowMergedAttachments)
                {
                    double machineLimitToleranceDeg = 0.4;
                    foreach (var mergedAttachment in MergedAttachmentsInGlobalCS)
                    {
                        // Attachments use their own Z axis and the same tilt formula as part axes.
                        // They are never flipped and are not checked against nearby parallel axes.
                        Vec3 mergedAxisZ = mergedAttachment.AxisZ;
                        double angleAxYAxZ = 90 - (Math.Acos(Math.Min(1, Math.Abs(mergedAxisZ.Dot(this.Nesting.MachineAxisY)))) * 180 / Math.PI);
                        double angleAxXAxZ = 90 - (Math.Acos(Math.Min(1, Math.Abs(mergedAxisZ.Dot(this.Nesting.MachineAxisX)))) * 180 / Math.PI);
                        bool isDrillHole = mergedAttachment.IsDrillHole;
                        // The reference plane is the reconstruction's bounding-box plane for
                        // machine Z. A drill hole instead uses its own bounding-box plane along
                        // its axis, and its arrow length becomes the distance from the display
                        // centre to that plane.
                        CPlane boundingBoxPlane = this.BoundingBox.GetPlane(this.Nesting.MachineAxisZ);
                        if (isDrillHole)
                        {
                            OBox3 bb = mergedAttachment.BoundingBox;
                            boundingBoxPlane = bb.GetPlane(mergedAttachment.AxisZ); //project os->top and top->down if the axis is z
                        }
                        // Drill holes take the single-visualizer path even on machines whose A and
                        // B limits differ.
                        if ((DentalData.Config.ApplicationSettings.NestingShowMillingAxesAsymmetricOnAllMachines == false && machineAngleA == machineAngleB) || isDrillHole)
                        {

                            bool toleranceReachedOnMachine = false;
                            if (angleAxYAxZ > machineAngleA + machineLimitToleranceDeg
                                || angleAxXAxZ > machineAngleB + machineLimitToleranceDeg)
                            {
                                toleranceReachedOnMachine = true;
                            }
                            Vec3 useMachineMaxWidthDirection = angleAxYAxZ >= angleAxXAxZ ? this.Nesting.MachineAxisY : this.Nesting.MachineAxisX; //this is only approximated, tilting also affects lateral limits

                            AngleObject angleObject = null;
                            if (_AngleObjects.Count <= _AngleObjectsIndex)
                            {
                                angleObject = new AngleObject(Scene);
                                _AngleObjects.Add(angleObject);
                            }
                            else
                            {
                                angleObject = _AngleObjects[_AngleObjectsIndex];
                                if (angleObject.IsDisposedViewerObject)
                                {
                                    _AngleObjects[_AngleObjectsIndex] = angleObject = new AngleObject(Scene);
                                }
                            }
                            _AngleObjectsIndex++;
                            angleObject.SetOrientation(this.Nesting.MachineAxisZ, useMachineMaxWidthDirection);
                            angleObject._ColorArrow1 = Color.Blue;
                            // Attachments use dark red and dark turquoise, unlike the red, green
                            // and gray of part axes.
                            if (toleranceReachedOnMachine)
                            {
                                angleObject._ColorText = Color.DarkRed;
                                angleObject._ColorArrowTestDir = Color.DarkRed;
                            }
                            else
                            {
                                angleObject._ColorArrowTestDir = Color.DarkTurquoise;
                                angleObject._ColorText = Color.DarkTurquoise;
                            }
                            angleObject._HideFlag = 3; //1 when tilted 2 when not tilted ; 3 always when arrowMaxLength != 0
                            angleObject.TestDirection = mergedAxisZ; //directionArrow
                            angleObject._ArrowLength = 10;
                            angleObject._TestDirectionInverted = true;
                            Vec3 Center = mergedAttachment.CenterForDisplay;
                            Vec3 Projected = boundingBoxPlane.projectPoint(Center);
                            if (isDrillHole)
                            {
                                angleObject._ArrowLength = Center.distanceTo(Projected);
                            }
                            angleObject.Location = mergedAttachment.CenterForDisplay;
                            angleObject._TextSize = 5;
                            angleObject.UpdateGUI();
                        }
                        else
                        {
                            //show the milling axis for all machine axes!
                            for (int j = 0; j < 2; j++) //j = 0 orientate towards the Cx Axis j=1 orientate towards the CY Axis
                            {
                                // There is no aI test here, so each attachment keeps only the
                                // machine axis with the larger tilt and draws one visualizer on
                                // this path too.
                                if (angleAxYAxZ >= angleAxXAxZ ^ j == 1)
                                {
                                    continue;
                                }

                                AngleObject angleObject = null;
                                if (_AngleObjects.Count <= _AngleObjectsIndex)
                                {
                                    angleObject = new AngleObject(Scene);
                                    _AngleObjects.Add(angleObject);
                                }
                                else
                                {
                                    angleObject = _AngleObjects[_AngleObjectsIndex];
                                    if (angleObject.IsDisposedViewerObject)
                                    {
                                        _AngleObjects[_AngleObjectsIndex] = angleObject = new AngleObject(Scene);
                                    }
                                }
                                _AngleObjectsIndex++;
                                bool toleranceReachedOnMachine = false;
                                if (j == 0) //x axis
                                {
                                    angleObject.SetOrientation(this.Nesting.MachineAxisZ, this.Nesting.MachineAxisX);
                                    if (angleAxXAxZ > machineAngleB + machineLimitToleranceDeg)
                                    {
                                        toleranceReachedOnMachine = true;
                                    }
                                }
                                else //y axis default
                                {
                                    angleObject.SetOrientation(this.Nesting.MachineAxisZ, this.Nesting.MachineAxisY);
                                    if (angleAxYAxZ > machineAngleA + machineLimitToleranceDeg)
                                    {
                                        toleranceReachedOnMachine = true;
                                    }
                                }
                                angleObject._ColorArrow1 = Color.Blue;
                                if (j == 0)
                                {
                                    angleObject._ColorArrow2 = Color.Yellow;
                                    angleObject._ColorText = Color.Yellow;
                                }
                                else
                                {
                                    angleObject._ColorArrow2 = Color.Orange;
                                    angleObject._ColorText = Color.Orange;
                                    angleObject._HideFlag = 5; //when other axis is optimal and not tilted
                                }
                                if (toleranceReachedOnMachine)
                                {
                                    angleObject._ColorText = Color.DarkRed;
                                    angleObject._ColorArrowTestDir = Color.DarkRed;
                                }
                                else
                                {
                                    angleObject._ColorArrowTestDir = Color.DarkTurquoise;
                                    angleObject._ColorText = Color.DarkTurquoise;
                                }
                                angleObject._HideFlag = 3; //1 when tilted 2 when not tilted ; 3 always when arrowMaxLength != 0
                                angleObject.TestDirection = mergedAxisZ; //directionArrow
                                angleObject._ArrowLength = 10;
                                angleObject._TestDirectionInverted = true;
                                Vec3 Center = mergedAttachment.CenterForDisplay;
                                Vec3 Projected = boundingBoxPlane.projectPoint(Center);
                                if (isDrillHole)
                                {
                                    angleObject._ArrowLength = Center.distanceTo(Projected);
                                }
                                angleObject.Location = mergedAttachment.CenterForDisplay;
                                angleObject._TextSize = 5;
                                angleObject.UpdateGUI();
                            }

                        }

                    }
                }
            }

            // Disposes and removes the pooled visualizers this call did not use. It walks
            // backwards so RemoveAt never shifts an entry still to be visited. For example, 7
            // entries with an index of 4 disposes entries 6, 5 and 4.
            if (_AngleObjects != null)
            {
                for (int _AngleObjectsIndexI = _AngleObjects.Count - 1; _AngleObjectsIndexI >= _AngleObjectsIndex; _AngleObjectsIndexI--) //delete rest if new ones used severab indices
                {
                    _AngleObjects[_AngleObjectsIndexI].Dispose();
                    _AngleObjects.RemoveAt(_AngleObjectsIndexI);
                }
            }
        }

        /// <summary>
        /// The default value is null. It is overwritten by LAConstructionCreator when it decides how useful it is to change the information.
        /// Standard value false if this is not set an FixedReconstruction or the Reconstruction has to be added to the Nesting.
        /// </summary>
        public System.Nullable<bool> ShowDistanceMarker
        {
            // A reconstruction not added to the nesting always reads false. With no explicit
            // value, the global always-show setting gives true. Otherwise the stored value is
            // returned, and it may still be null.
            get
            {
                if (!IsAddedToNesting)
                {
                    return false;
                }
                if (_ShowDistanceMarker == null && DentalData.Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers)
                {
                    return true;
                }
                return _ShowDistanceMarker;
            }
            set
            {
                // Null counts as true on both sides, so only a change of the effective value
                // refreshes the marker. Going from null to true just stores the value, while null
                // to false stores it and calls UpdateDistanceMarkerState(false).
                if ((_ShowDistanceMarker ?? true) != (value ?? true))
                {
                    _ShowDistanceMarker = value;
                    UpdateDistanceMarkerState(false);
                }
                else
                {
                    _ShowDistanceMarker = value;
                }
            }
        }

        /// <summary>
        /// Is virtual. The MaterialBlok derives from reconstruction, but does not collide with other objects.
        /// </summary>
        public virtual bool IsNestingCollider
        {
            //overwritten in MaterialBlock
            get
            {
                return true;
            }
        }

        /// <summary>
        /// how many errors / warnings was the reconstruction involved during the last problem query in LACC. 0 if there was no problem in the last query or no query has yet been started regarding this reconstructions's current position.
        /// </summary>
        public int DistanceMarkerLastProblemCount
        {
            get
            {
                return _DistanceMarkerLastProblemCount;
            }
        }

        /// <summary>
        /// Returns true if the reconstruction has no supports. Support can be created if the object is a support and not placed.
        /// (virtual) is true in reconstruction. FixedReconstructions and SupportsAdder overwrite this and return false
        /// </summary>
        public virtual bool CreateSupportsRequired
        {
            get
            {
                // FixedReconstructions never need supports on this path. Other reconstructions
                // need them when they are connectable and their support list is null or empty.
                return !(this is FixedReconstructions) && IsConnectable && ((m_Supports == null || m_Supports.Count == 0));
            }
        }

        /// <summary>
        /// True if SupportsAdder -> DisableMagneticSnapToAdjacentOutlines should set the _GuiEnabled flag.   Class must implement:  bool SupportDisableSnapToBorder{get;set;}
        /// If this is true, the support can not snap to the border parameter that is set by default.
        /// This flag is not used / needed for FixedReconstructions class
        /// </summary>
        public virtual bool SupportDisableSnapToBorder
        {
            get
            {
                // An explicitly set value wins. The setter takes a plain bool, so after any
                // assignment the nesting default is no longer consulted.
                if (_SupportDisableSnapToBorder != null)
                {
                    return _SupportDisableSnapToBorder.Value;
                }
                // Without an override, snapping counts as disabled when the nesting's default
                // support distance to the crown border is NaN or infinite. It stays enabled when
                // there is no nesting or the default is finite.
                if (Nesting != null)
                {
                    var defaultParam = Nesting.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
                    if (double.IsNaN(defaultParam) || double.IsInfinity(defaultParam))
                    {
                        return true;
                    }
                }
                return false;

            }
            set
            {
                _SupportDisableSnapToBorder = value;
            }
        }
        /// <summary>
        /// Returns a string with the NestingHeight and if the scaled value is equal to the unscaled value only one value. Otherwise scaled and unscaled value.
        /// </summary>
        public string NestingHeightString()
        {
            // NestingHeight is read once, so the scaled and unscaled values come from the same
            // measurement.
            var ret = NestingHeight;
            return NestingHeightString(ret, ToNestingHeightUnscaled(ret));
        }

        /// <summary>
        /// Returns a string with the NestingHeight and if the scaled value is equal to the unscaled value only one value. Otherwise scaled and unscaled value.
        /// </summary>
        public static string NestingHeightString(double maxHeight, double maxHeightUnscaled)
        {
            // The tolerance spacing setting is added only when either height exceeds 0.1, so an
            // object of height 0 shows as 0 without spacing.
            if (maxHeight > 0.1 || maxHeightUnscaled > 0.1)
            {
                maxHeight += DentalData.Config.ApplicationSettings.NestingReconstructionHeightToleranceSpacing;
                maxHeightUnscaled += DentalData.Config.ApplicationSettings.NestingReconstructionHeightToleranceSpacing;
            }
            // The values are compared after rounding to two decimals, and ToString uses the
            // current culture's decimal separator. For example, heights 12.0 and 10.0 with a
            // spacing of 0.2 give "12.2 (10.2)" when NestingGUIHideScaledFlag is 0. A positive
            // flag shows only 12.2 and a negative one only 10.2.
            if (Math.Round(maxHeightUnscaled, 2) == Math.Round(maxHeight, 2))
            {
                return Math.Round(maxHeightUnscaled, 2).ToString();
            }
            else
            {
                if (DentalData.Config.ApplicationSettings.NestingGUIHideScaledFlag > 0)
                {
                    return Math.Round(maxHeight, 2).ToString();
                }
                if (DentalData.Config.ApplicationSettings.NestingGUIHideScaledFlag < 0)
                {
                    return Math.Round(maxHeightUnscaled, 2).ToString();
                }
                return Math.Round(maxHeight, 2).ToString() + " (" + Math.Round(maxHeightUnscaled, 2).ToString() + ")";
            }
        }
        /// <summary>
        /// Converts a scaled height back by dividing it by ScaleFactorCurrently; for example, 12
        /// with a scale of 1.2 gives 10. A scale that is not positive, is NaN, or lies within
        /// 0.0001 of 1 counts as 1, so the height comes back unchanged.
        /// </summary>
        public double ToNestingHeightUnscaled(double NestingHeight)
        {
            double scale = ScaleFactorCurrently;
            if (scale <= 0 || double.IsNaN(scale) || Math.Abs(scale - 1) < 0.0001)
            {
                scale = 1;
            }
            return NestingHeight / scale;
        }

        #region NestingHeightProperty
        /// <summary>
        /// The height of the object in Z direction. 0 if the reconstruction has no vertices.
        /// </summary>
        public double NestingHeight
        {
            get
            {
                // A disposed or empty object reports 0 and marks the height cache as unknown, so
                // the next call on a valid mesh recalculates.
                if (IsDisposedViewerObject || VertexCount == 0)
                {
                    _NestingHeightCache = double.NaN;
                    return 0;
                }
                var objectPropertyVisualizerLocal = m_ObjectPropertyVisualizer;
                // This path needs a visible object property visualizer and all three
                // height-display settings on. The height then comes from its first arrow that
                // points within about 25.8 degrees of +Z (normalized z above 0.9) and has a
                // positive value. The cache is reset, so the normal path recalculates afterwards.
                if (objectPropertyVisualizerLocal != null && !objectPropertyVisualizerLocal.IsDisposedViewerObject && objectPropertyVisualizerLocal.Visible && DentalData.Config.ApplicationSettings.NestingShowConstructionHeightDuringRotation && DentalData.Config.ApplicationSettings.NestingShowConstructionHeightDuringRotationIn2DInterface && DentalData.Config.ApplicationSettings.NestingShowConstructionHeightDuringRotationIn2DInterfaceUseObjectVisualizer)
                {
                    List<Tuple<Vec3, Vec3, double, string>> arrows = objectPropertyVisualizerLocal.ArrowProperty;
                    if (arrows != null && arrows.Count > 0)
                    {
                        foreach (var arrow in arrows)
                        {
                            Vec3 arrowDir2 = arrow.Item2;
                            Vec3 arrowDir = arrowDir2.GetNormalized();
                            if (arrowDir.Dot(Vec3.AxisZ) > 0.9 && !double.IsNaN(arrow.Item3) && arrow.Item3 > 0)
                            {
                                _NestingHeightCache = double.NaN;
                                return arrow.Item3;
                            }
                        }
                    }
                }

                // LastChangedTimeInMs is read inside the condition below, and only when the cache
                // tests before it pass.
                ulong lastChangedTimeInMs = 0;

                // The caches are recalculated when the height cache is NaN, infinite or 0, when
                // the object changed since the last calculation, or when either width cache is
                // unknown. All three caches are refreshed together.
                if (double.IsNaN(_NestingHeightCache) || double.IsInfinity(_NestingHeightCache) || _NestingHeightCache == 0 || (lastChangedTimeInMs = LastChangedTimeInMs) != _NestingHeightCache_LastChangedTIMEVALUE || double.IsNaN(_NestingWidthMaxCache) || double.IsNaN(_NestingWidthMinCache))
                {
                    _NestingHeightCache_LastChangedTIMEVALUE = lastChangedTimeInMs;
                    // The oriented box is aligned to Z, and its axis lengths are doubled, so they
                    // are used as half extents. For example, lengths (3, 5, 4) give a height of 8,
                    // NestingWidthMax 10 and NestingWidthMin 6.
                    OBox3 bb = GetBoundingBoxO_XY(Vec3.AxisZ);
                    Vec3 lengths = bb.AxisLengths;
                    double maxHeightNew = lengths.z * 2;
                    _NestingHeightCache = maxHeightNew;
                    _NestingWidthMaxCache = Math.Max(lengths.x, lengths.y) * 2;
                    _NestingWidthMinCache = Math.Min(lengths.x, lengths.y) * 2;
                }
                return _NestingHeightCache;
            }
        }
        public double NestingWidthMax
        {
            get
            {
                // A disposed or empty object returns 0 as in NestingHeight, but here all three
                // caches are cleared.
                if (IsDisposedViewerObject || VertexCount == 0)
                {
                    _NestingHeightCache = double.NaN;
                    _NestingWidthMaxCache = double.NaN;
                    _NestingWidthMinCache = double.NaN;
                    return 0;
                }
                // An unknown width cache is filled through the NestingHeight getter, which
                // refreshes all three caches together. Its result is also written to the height
                // cache.
                if (double.IsNaN(_NestingWidthMaxCache))
                {
                    _NestingHeightCache = NestingHeight; //recaluclate Nesting Height if the current value is unknown
                }
                return _NestingWidthMaxCache;
            }
        }
        public double NestingWidthMin
        {
            get
            {
                if (IsDisposedViewerObject || VertexCount == 0)
                {
                    _NestingHeightCache = double.NaN;
                    _NestingWidthMaxCache = double.NaN;
                    _NestingWidthMinCache = double.NaN;
                    return 0;
                }
                // Mirrors NestingWidthMax: reading NestingHeight fills the minimum width together
                // with the other caches.
                if (double.IsNaN(_NestingWidthMinCache))
                {
                    _NestingHeightCache = NestingHeight; //recaluclate Nesting Height if the current value is unknown
                }
                return _NestingWidthMinCache;
            }
        }
        #endregion

        public bool IsAddedToNesting
        {
            get
            {
                // Membership requires a nesting and a viewer, and an object that is neither
                // disposed nor being disposed.
                if (Nesting == null || IsAddedToViewer == false || IsDisposedViewerObject || IsDisposedViewerObjectOrIsDisposalInProgress)
                {
                    return false;
                }
                // A material block is checked against the nesting's three block slots instead of
                // the Reconstructions list. These are the current block, the block before the
                // first stamp-out and the top border dummy.
                if (this is MaterialBlock)
                {
                    return Nesting.MaterialBlock == this || Nesting.MaterialBlockBeforeFirstStampOut == this || Nesting.MaterialBlockBorderDummyTop == this;
                }
                // Any other reconstruction counts as added only while the nesting's
                // Reconstructions collection contains it.
                return Nesting.Reconstructions.Contains(this);
            }
        }
    }
}
