/*
 * Part of the Reconstruction viewer object that turns its parts' axes, plus any merged
 * attachments, into on-screen angle markers. It also keeps the height, width and distance-marker
 * state the nesting reads. UpdateAxisVisualizers first picks which parts deserve an axis, in
 * several passes of falling importance. It then resolves a main direction and an optional second
 * direction for each, drops near-duplicates, and measures each direction's tilt against machine X
 * and Y to colour it against the machine's A and B limits. Markers come from the shared
 * _AngleObjects list, reused slot by slot through a running counter and trimmed at the end, so
 * after a full run the list holds exactly the markers that run placed. NestingHeight caches the
 * bounding-box height and both widths together, keyed on the object's last change time, and the
 * width properties refill through it.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        /// <summary>
        /// Einmallige Anzeige von verbundenen tooth center axes (%-Zeichen)
        /// </summary>
        public bool ShowMainAxisProperty
        {
            // A non-null per-object override wins; while it is null, the nesting-wide
            // AlwaysShowMainAxisProperty decides.
            get
            {
                if (_ShowMainAxisPropertyException != null)
                {
                    return _ShowMainAxisPropertyException.Value;
                }
                return Nesting.AlwaysShowMainAxisProperty;
            }
        }


        /// <summary>
        /// Wenn gesetzt, wird diese Schrauben keine PartMarker erhalten, und der Support-Abstand wird nicht von der Breite gewonnen, an der sich die Schraube anfindet
        /// </summary>
        public virtual bool SupportDisableSnapToBorder
        {
            get
            {
                // An explicit value stored through the setter always takes precedence over the
                // derived default below.
                if (_SupportDisableSnapToBorder != null)
                    return _SupportDisableSnapToBorder.Value;

                // Without an explicit value, snapping is disabled only when the nesting's default
                // support-to-crown-border distance is NaN or infinite, that is, not a usable
                // number; a finite distance, or no nesting at all, gives false.
                if (this.Nesting != null)
                {
                    double distance = Nesting.GetNestingParameterOrDefault(NestingParam.SupportDistanceToCrownBorderDefault);
                    if (double.IsNaN(distance) || double.IsInfinity(distance))
                        return true;
                }
                return false;
            }
            set
            {
                _SupportDisableSnapToBorder = value;
            }
        }






        /// <summary>
        /// Berechnet die Winkel von Insertion axis (secondary axis), tooth center axis (occlusal axis) etc.
        /// Setzt _AngleObjects und erzeugt AngleObjects
        /// </summary>
        public void UpdateAxisVisualizers()
        {
            // Nothing is touched while the nesting is temporarily hidden or while material-block
            // loading has visuals locked; existing markers stay as they are, because the trimming
            // at the end is skipped too.
            if(Nesting.IsTemporaryHiddenNesting || Nesting.IsLoadingMaterialBlockUpdateVisualsLocked)            
                return;

            // Material blocks never get axis markers, and they return before any existing
            // _AngleObjects are trimmed.
            if(this is MaterialBlock)
                return;


            // Without a machine descriptor both limits stay 90 degrees, the largest value the tilt
            // formula below can produce, so with the tolerance nothing is flagged as out of
            // limits.
            MachineDescriptor md = Nesting.CurrentMachineDescriptor;
            double machineangleA = 90;
            double machineangleB = 90;
            if (md != null) 
            {
                machineangleA = md.MachineAngleA; machineangleB = md.MachineAngleB;
            }
            
            // Running index into _AngleObjects: each marker placed in this call takes the slot at
            // this index and advances it, and the final loop disposes every slot at or beyond it.
            int CurrentAngleObject = 0;
            


            // Any of these conditions means no axes are shown; CurrentAngleObject stays 0, so the
            // trimming loop after the branch also disposes whatever is still left in
            // _AngleObjects.
            if (!ShowMainAxisProperty || IsDisposedViewerObject || !Visible || TriangleCount == 0 || !Config.ApplicationSettings.NestingShowAngles)
            {
                DeleteAxisVisualizers();
            }
            else
            {
                // Created lazily; the list persists between calls so marker objects can be reused
                // instead of recreated each time.
                if (_AngleObjects == null)
                    _AngleObjects = new List<AngleObject>();


                // Selection phase: parts are collected in passes of rising quality number,
                // important axes first, and each selected part is paired with the pass that picked
                // it.
                List<Part> Parts = PartsInGlobalCS;
                List<KeyValuePair<Part,int>> PartsWithQuality = new List<KeyValuePair<Part, int>>();

                // Bookkeeping shared across all passes: tooth numbers already covered, jaw indices
                // of covered toothless bridge elements, bridge element indices that got a
                // screw-channel, crown-border or bottom-mill axis, and positions in Parts already
                // selected.
                HashSet<int> toothNumbersVisualized = new HashSet<int>();
                HashSet<int> toothNumbersVisualizedPonticElements = new HashSet<int>();
                HashSet<int> specialPartsVisualized = new HashSet<int>();
                HashSet<int> specialkeypartsvisualized = new HashSet<int>();
                // hasPonticz records that a pontic was seen; ponticbridgerpart switches on the
                // extra pass in which pontics are no longer skipped.
                bool hasPonticz = false;

                bool ponticbridgerpart=false;

                // Upper bound of the pass loop; raising it inside the loop adds a pass, because
                // the for condition is re-read on every iteration.
                int minquality = 4;
                //Check Parts
                for (int quality = 0; quality < minquality; quality++)
                {
                    // indexvar is the part's position in Parts, the key specialkeypartsvisualized
                    // uses so a part selected in one pass is not selected again in a later one.
                    int indexvar = -1;
                    foreach (Part _part  in Parts)
                    {
                        Part part = _part;
                        ++indexvar;
                        if (specialkeypartsvisualized.Contains(indexvar) && part.surfaceType!=SurfaceType.ScrewChannel_PA)
                            continue;
                        // Parts with a tooth number go through the pontic and per-tooth checks.
                        // Toothless bridge elements, except connector surfaces, are skipped when
                        // their element index is above 1 and they are not a pontic connection,
                        // screw channel or occlusal-clearing surface. They are also skipped when
                        // their jaw index is already covered and they are neither a pontic
                        // connection nor an active screw channel.
                        if (part.ToothNumber > 0)
                        {
                            // Pontics are skipped in the normal passes and reach the checks below
                            // only once the extra pontic pass is active.
                            if (part.IsPontic)
                            {
                                hasPonticz = true;
                                if (!ponticbridgerpart)
                                    continue; 
                            }
                            // For a numbered tooth, once one axis of that tooth number is
                            // selected, further ordinary parts of it are skipped. Pontic
                            // connections, connector surfaces, active screw channels, parts with a
                            // relevant occlusal axis, and crown-border and bottom-mill parts are
                            // still considered.
                            if (part.surfaceType != SurfaceType.PonticConnectionSurface && (int)part.surfaceType != (int)TypeOfCrowdSurface.ConnectorSurface && toothNumbersVisualized.Contains(part.ToothNumber) && part.surfaceType != SurfaceType.ScrewChannel_PA
                                && part.HasRelevantAxisOcclusal != true && !part.IsCrownBorderPart && !part.IsBottomMillPart)
                            {
                                continue; //bei normalen Patientenstümpfen: wenn alles vom Stumpf visualisiert ist, dann muss es kein weiteres Mal sein.
                            }
                        }
                        else
                        {
                            //bei Brückengliedern gibts weniger Segmente
                            if ((int)part.surfaceType != (int)TypeOfCrowdSurface.ConnectorSurface
                                && ((part.ElementIndexInBridge > 1 && part.surfaceType != SurfaceType.PonticConnectionSurface && part.surfaceType != SurfaceType.ScrewChannel_PA && part.surfaceType != SurfaceType.ScrewChannel && part.surfaceType != SurfaceType.ToothMillingSurfaceOcclusalClearing)
                                    || (part.surfaceType != SurfaceType.PonticConnectionSurface && toothNumbersVisualizedPonticElements.Contains(part.ToothIndexOnJaw) && part.surfaceType != SurfaceType.ScrewChannel_PA)))
                                continue;
                        }

                        // Bottom-mill parts and active screw channels are the only parts allowed
                        // into pass 0.
                        bool isbottomorscrewpart = part.IsBottomMillPart || part.surfaceType == SurfaceType.ScrewChannel_PA;

                        //erst mal die importanten visualisieren, quality 0-2, dann erst die ergänzenden Achsen, quality 3.                    
                        if (quality != 0 || isbottomorscrewpart)
                        {
                            // Acceptance per pass: pontic connections, active screw channels and
                            // connector surfaces pass in any allowed pass. Other parts need pass 2
                            // or higher unless they have a tooth number from 1 to 49 or a bridge
                            // element index above 0. Occlusal-clearing surfaces without a relevant
                            // occlusal axis need pass 3, and drill holes need pass 4, which exists
                            // only as the extra pontic pass. Example: a drill hole with tooth 0
                            // and element 0 fails passes 1 to 3.
                            if (part.surfaceType == SurfaceType.PonticConnectionSurface || part.surfaceType == SurfaceType.ScrewChannel_PA || (int)part.surfaceType == (int)TypeOfCrowdSurface.ConnectorSurface
                                || ((quality > 1 || (part.ToothNumber > 0 && part.ToothNumber < 50) || part.ElementIndexInBridge > 0)
                                    && (quality > 2 || part.surfaceType != SurfaceType.ToothMillingSurfaceOcclusalClearing || part.HasRelevantAxisOcclusal == true)
                                    && (quality > 3 || part.surfaceType != SurfaceType.DrillHole)))
                            {
                                // Active screw channels are not entered into these sets, so they
                                // never block other parts of their tooth or jaw position.
                                if (part.surfaceType != SurfaceType.ScrewChannel_PA)
                                {
                                    if (part.ToothNumber > 0)
                                    {
                                        toothNumbersVisualized.Add(part.ToothNumber);
                                    }
                                    else
                                    {
                                        toothNumbersVisualizedPonticElements.Add(part.ToothIndexOnJaw);
                                    }
                                    specialkeypartsvisualized.Add(indexvar);
                                }
                                // Records the bridge element index of screw-channel, crown-border
                                // and bottom-mill axes; the drawing phase uses it to suppress the
                                // main axis of other parts of that element.
                                if (part.surfaceType == SurfaceType.ScrewChannel_PA || part.IsCrownBorderPart || part.IsBottomMillPart)
                                {
                                    specialPartsVisualized.Add(part.ElementIndexInBridge);
                                }
 
                                // List order is selection order, which is also drawing order and
                                // so the order in which markers claim _AngleObjects slots.
                                PartsWithQuality.Add( new KeyValuePair<Part, int>(part, quality) );
                            }
                        }
                    }
                    // If every pass found nothing but the object has pontics, the pontic pass is
                    // enabled once: pontics stop being skipped and one more pass runs. Example:
                    // four empty passes on a pontic-only bridge raise minquality to 5, so pass 4
                    // runs with ponticbridgerpart true.
                    if (quality == minquality-1 && hasPonticz && !ponticbridgerpart &&  PartsWithQuality.Count == 0)
                    {
                        ponticbridgerpart = true;
                        minquality++;
                    }
                }




                // Already drawn axes as (direction, location) pairs, used to drop a later axis
                // that nearly coincides with an earlier one.
                List<KeyValuePair<Vec3, Vec3>> visualziedAxes = new List<KeyValuePair<Vec3, Vec3>>();
                foreach(KeyValuePair<Part,int> partandtype in PartsWithQuality)
                {
                    Part part = partandtype.Key;              

                    // The main direction falls back from the insertion axis to the bridge
                    // insertion axis and then to axisO, whenever the current choice is zero or not
                    // finite.
                    Vec3 axis = part.axisInsertion;
                    //friendly overriddes:
                    Vec3 friendlyOverride = Vec3.Zero;
                    // Second direction: the secondary axis when usable, otherwise axisO for
                    // attachment-type surfaces; for everything else it stays zero and is then not
                    // shown.
                    if (!part.axisSecondary.isNaN_Or_Infinity && !part.axisSecondary.isZeroVector)
                    {
                        friendlyOverride = part.axisSecondary;
                    }
                    else {
                        if (!part.axisO.isNaN_Or_Infinity && !part.axisO.isZeroVector)
                        {
                            if (part.IsAttachment || part.surfaceType == SurfaceType.AttachmentKeeper || part.surfaceType == SurfaceType.AttachmentKeeperBall || (int)part.surfaceType == (int)TypeOfCrowdSurface.AttFlapInternal
                                || (int)part.surfaceType == (int)TypeOfCrowdSurface.AttCircle || (int)part.surfaceType == (int)TypeOfCrowdSurface.AttLoop)
                            {
                                friendlyOverride = part.axisO;
                            }
                            
                        }
                            
                    }

                    //three-quarter-axes:
                    if (ponticbridgerpart && part.IsPontic)
                    {
                        // In the pontic pass, pontics prefer the bridge insertion axis over their
                        // own insertion axis.
                        if (!part.axisInsertionForBridge.isNaN_Or_Infinity && !part.axisInsertionForBridge.isZeroVector)
                        {
                            axis = part.axisInsertionForBridge;
                        }
                    }
                    if (axis.isZeroVector || axis.isNaN_Or_Infinity)
                    {
                        axis = part.axisInsertionForBridge;
                    }
                    if (axis.isZeroVector || axis.isNaN_Or_Infinity)
                    {
                        axis = part.axisO;
                    }


                    // A part whose every candidate axis is zero or not finite gets no marker at
                    // all.
                    if ( !axis.isZeroVector && !axis.isNaN_Or_Infinity)
                    {
                        // The second direction is drawn only when it is usable and not practically
                        // the main axis. For unit vectors, a dot product within 0.0001 of 1 means
                        // the same direction, while an opposite direction (dot -1) still counts as
                        // different.
                        bool showfriendlyOverride = (!friendlyOverride.isNaN_Or_Infinity && !friendlyOverride.isZeroVector && Math.Abs(axis.Dot(friendlyOverride) - 1) > 0.0001);


                        //Schraubenkanalrichtungsänderung, 
                        bool isscrewangled = false;

                        // Active screw channels always draw a second direction: axisO, or the
                        // secondary axis when the element's screw channel is angulated. An unknown
                        // angulation counts as not angulated.
                        if (part.surfaceType == SurfaceType.ScrewChannel_PA)
                        {
                            bool? isanglesfixe = IsScrewChannelAngulatedOfElementIndexInBridge(part.ElementIndexInBridge);
                            isscrewangled = isanglesfixe.GetValueOrDefault(false); ;
                            friendlyOverride = part.axisO;
                            if (isscrewangled)
                            {
                                showfriendlyOverride = true;
                                friendlyOverride = part.axisSecondary;
                            }
                            showfriendlyOverride = true;
                        }
                        else if (part.surfaceType == SurfaceType.ScrewChannel)
                        {
                            // Plain screw channels only learn whether they are angulated; a null
                            // answer leaves isscrewangled false.
                            bool? isanglesfixe = IsScrewChannelAngulatedOfElementIndexInBridge(part.ElementIndexInBridge);
                            if (isanglesfixe != null)
                            {
                                isscrewangled =isanglesfixe.Value;
                            }
                        }


                        if ((int)part.surfaceType == (int)TypeOfCrowdSurface.InternalSurface)
                        {
                            showfriendlyOverride = true; //we always want to see it for bars
                        }

                        // kk 0 draws the main axis and kk 1 the second direction; the branches
                        // below may skip either iteration.
                        for (int kk = 0; kk < (showfriendlyOverride ? 2 : 1); kk++)
                        {
                            bool flipscrewdirection = false;

                            // For an active screw channel the main axis is drawn only when the
                            // channel is angulated, and then it is reversed.
                            if (part.surfaceType == SurfaceType.ScrewChannel_PA && kk == 0)
                            {
                                if (!isscrewangled)
                                {
                                    continue; 
                                }
                                flipscrewdirection = true;  //for active screws - we always get them flipped
                            }
                            else if (part.surfaceType == SurfaceType.ToothMillingSurfaceOcclusalClearing)
                            {
                                if (kk == 0)
                                    continue; //bei Teeth wollen wir darstellen, wie stark die Kaurelevanten Feinheiten rausgefriesen sind
                                // Occlusal-clearing surfaces therefore show only the second
                                // direction, and only when the part has a relevant occlusal axis.
                                if (part.HasRelevantAxisOcclusal != true)
                                    continue;
                            }
                            else if (part.surfaceType == SurfaceType.PonticConnectionSurface || (int)part.surfaceType == (int)TypeOfCrowdSurface.AttCircle || (int)part.surfaceType == (int)TypeOfCrowdSurface.AttLoop || (int)part.surfaceType == (int)TypeOfCrowdSurface.ConnectorSurface)
                            {

                            }
                            else if (kk == 1 && showfriendlyOverride )  //shown_friendlyOverride wird nur dann als true gesetzt, wenn ohnehin andere richtung sinnvoll wäre
                            {

                            }else if(part.ElementIndexInBridge > 0 && kk==0 && showfriendlyOverride && !part.IsBottomMillPart && !part.IsCrownBorderPart   && specialPartsVisualized.Contains(part.ElementIndexInBridge)) //bei BB-prozudierten Stumpf-Inleys haben wir das ElementIndexInBridge schon belegt
                            {
                                // A bridge element whose index already has a screw-channel,
                                // crown-border or bottom-mill axis does not draw its own main axis
                                // again when it also has a second direction; bottom-mill and
                                // crown-border parts themselves are exempt.
                                continue;
                            }

                            
                            // An angulated plain screw channel shows only its main axis, reversed;
                            // its second direction is dropped.
                            if (part.surfaceType == SurfaceType.ScrewChannel)
                            {
                                if (isscrewangled)
                                {
                                    if (kk == 1)
                                        continue;

                                    flipscrewdirection = true;
                                }

                            }

                            // kk picks the main axis or the second direction; any reversal is
                            // applied right after.
                            Vec3 direction_to_visualize = (kk == 0 ? axis : friendlyOverride);

                            // Reversed screw directions get a 5-unit arrow instead of 10 and use
                            // machine -Z, which selects the opposite bounding-box plane for the
                            // second-direction placement below.
                            double pointerlengthbeforeinverting = 10;
                            Vec3 normalplaneorthogonal = Nesting.MachineAxisZ;

                            if (flipscrewdirection)
                            {
                                pointerlengthbeforeinverting = 5;
                                direction_to_visualize = -direction_to_visualize;
                                normalplaneorthogonal = -normalplaneorthogonal;
                            }

                            Vec3 location = part.centerOfGravity;

                            // Duplicate test: an earlier axis within about 2.56 degrees (dot at
                            // least 0.999) whose segment, from its location along its direction,
                            // reports a distance under 2 to this location makes this one a
                            // duplicate. Duplicates take no marker slot.
                            bool isduplicateofotherpart = false;
                            foreach (KeyValuePair<Vec3, Vec3> vizz in visualziedAxes)
                            {
                                if (vizz.Key.Dot(direction_to_visualize) >= 0.999)
                                {
                                    if (new LineSegment(vizz.Value, vizz.Value + vizz.Key).distanceTo(location, true) < 2)
                                    {
                                        isduplicateofotherpart = true;
                                        break;
                                    }
                                }
                            }
                            if (!isduplicateofotherpart)
                            {
                                // Only non-duplicates are recorded, so each drawn axis serves as
                                // the reference for later ones.
                                visualziedAxes.Add(new KeyValuePair<Vec3, Vec3>(direction_to_visualize, location));


                                // Tilt in degrees: anga is 90 minus the angle to machine Y, that
                                // is, how far a unit direction leans toward Y, and angb likewise
                                // toward X. Abs makes the sign irrelevant, and Min(1, ...) keeps
                                // rounding from pushing Acos out of range. Example: tilting 20
                                // degrees from Z toward Y gives dot 0.342 with Y, Acos gives 70,
                                // so anga is 20 and angb is 0.
                                double anga = 90 - Math.Acos(Math.Min(1, Math.Abs(direction_to_visualize.Dot(Nesting.MachineAxisY)))) * 180 / Math.PI;
                                double angb = 90 - Math.Acos(Math.Min(1, Math.Abs(direction_to_visualize.Dot(Nesting.MachineAxisX)))) * 180 / Math.PI;



                                // Degrees an angle may exceed the machine limit before it is
                                // flagged as out of range.
                                double tolerance = 0.4;

                                // Symmetric machines (A equal to B), unless asymmetric display is
                                // forced by the setting, get one marker per direction, referenced
                                // to the larger tilt; otherwise the else branch uses one marker
                                // per machine axis.
                                if (!Config.ApplicationSettings.NestingShowMillingAxesAsymmetricOnAllMachines && machineangleA == machineangleB)
                                {
                                    bool isoutaf = false;
                                    // Example: with limits of 30 and 30, an angle of 30.3 still
                                    // passes and 30.5 is flagged.
                                    if (anga > machineangleA + tolerance || angb > machineangleB + tolerance)
                                    {
                                        isoutaf = true;
                                    }
                                    // Non-screw parts always get a marker. An active screw channel
                                    // gets one when it is out of limits, or else when the setting
                                    // for its kind (angulated or not) does not restrict display to
                                    // out-of-limit cases.
                                    if (part.surfaceType != SurfaceType.ScrewChannel_PA || isoutaf || ((isscrewangled || !Config.ApplicationSettings.NestingShowScrewChannelAnglesOnlyIfOutsideLimits) && (!isscrewangled || !Config.ApplicationSettings.NestingShowScrewChannelAnglesOnlyIfOutsideLimitsAngulatedScrewChannels)))

                                    {
                                        // The reference axis is whichever machine axis has the
                                        // larger tilt; ties go to Y.
                                        Vec3 dominantangleComponentNotCompleted = anga >= angb ? Nesting.MachineAxisY : Nesting.MachineAxisX;

                                        AngleObject ao = null;
                                        // Slot reuse: take the next existing AngleObject,
                                        // replacing it if it was disposed, or append a new one
                                        // once the list is exhausted; the counter advances either
                                        // way.
                                        if (_AngleObjects.Count <= CurrentAngleObject)
                                        {
                                            ao = new AngleObject(Scene);
                                            _AngleObjects.Add(ao);
                                        }
                                        else
                                        {
                                            ao = _AngleObjects[CurrentAngleObject];
                                            if (ao.IsDisposedViewerObject)
                                                _AngleObjects[CurrentAngleObject] = ao = new AngleObject(Scene); ;
                                        }

                                        CurrentAngleObject++;



                                        ao.SetOrientation(Nesting.MachineAxisZ, dominantangleComponentNotCompleted);
                                        // Colour code: the first arrow is blue. Text and direction
                                        // arrow turn red when out of limits; otherwise they are
                                        // gray for the second direction (yellow for active screw
                                        // channels) and green for the main axis.
                                        ao._ColorArrow1 = System.Drawing.Color.Blue;
                                        if (kk == 1)
                                        {
                                            if (isoutaf)
                                            {
                                                ao._ColorText = System.Drawing.Color.Red;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Red;
                                            }
                                            else if (part.surfaceType == SurfaceType.ScrewChannel_PA)
                                            {
                                                ao._ColorText = System.Drawing.Color.Yellow;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Yellow;
                                            }
                                            else
                                            {
                                                ao._ColorText = System.Drawing.Color.Gray;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Gray;
                                            }
                                        }
                                        else
                                        {
                                            if (isoutaf)
                                            {
                                                ao._ColorText = System.Drawing.Color.Red;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Red;
                                            }
                                            else
                                            {
                                                ao._ColorArrowTestDir = System.Drawing.Color.Green;
                                                ao._ColorText = System.Drawing.Color.Green;
                                            }
                                        }

                                        if (kk == 1)
                                        {

                                            // Second-direction placement: the location is
                                            // projected onto the bounding-box plane facing
                                            // normalplaneorthogonal and the midpoint of the two
                                            // points is taken. The marker is then placed at the
                                            // point of the axis line nearest that midpoint.
                                            CPlane testplane = this.BoundingBox.GetPlane(normalplaneorthogonal);
                                            ao._HideFlag = 3;
                                            ao.TestDirection = direction_to_visualize;
                                            ao._ArrowLength = pointerlengthbeforeinverting;
                                            ao._TestDirectionInverted = true;
                                            Vec3 intersectionLoc = location;
                                            Vec3 projectedIntersectLoc = testplane.projectPoint(intersectionLoc);
                                            Vec3 dispLoc = (intersectionLoc + projectedIntersectLoc) * 0.5;
                                            ao.Location = new LineSegment(intersectionLoc, intersectionLoc + direction_to_visualize).nearestPoint(dispLoc, true);
                                            ao._TextSize = 5;
                                            ao._pointPlane = new CPlane();
                                        }
                                        else
                                        {
                                            // Main-axis placement is at the part's centre of
                                            // gravity. The direction is tested against the
                                            // material block's top plane, or against its bottom
                                            // plane with the direction inverted when the screw
                                            // axis is reversed.
                                            ao._HideFlag = 2;
                                            ao.TestDirection = direction_to_visualize;
                                            if (flipscrewdirection)
                                            {
                                                ao._HideFlag = 3;
                                                ao._TestDirectionInverted = true;
                                                ao._pointPlane = Nesting.MaterialBlockBottomPlane;
                                            }
                                            else
                                            {
                                                ao._TestDirectionInverted = false;
                                                ao._pointPlane = Nesting.MaterialBlockTopPlane;
                                            }
                                            // A plane whose normal is nearly perpendicular to the
                                            // direction runs parallel to the axis and cannot be
                                            // met by it, hence the empty plane.
                                            if (Math.Abs(ao._pointPlane.Normal.Dot(direction_to_visualize)) <= 0.0001)
                                            {
                                                ao._pointPlane = new CPlane(); //not available //then use contour

                                            }
                                            ao._ArrowLength = pointerlengthbeforeinverting;
                                            ao.Location = location;
                                            ao._TextSize = 5;
                                        }
                                        ao.UpdateGUI();
                                    }
                                }
                                else
                                {
                                    // Per-axis display: xy 0 measures against machine X and limit
                                    // B, and xy 1 against machine Y and limit A.
                                    for (int xy = 0; xy < 2; xy++)
                                    {
                                        if (kk == 1)
                                        {
                                            // Because >= and == bind tighter than ^, this skips
                                            // whenever (anga >= angb) differs from (xy == 1), so
                                            // the second direction draws only the dominant
                                            // component. Example: anga 12 and angb 5 skip xy 0 and
                                            // draw xy 1.
                                            if (anga >= angb ^ xy == 1)
                                                continue;
                                        }

                                        AngleObject ao = null;
                                        if (_AngleObjects.Count <= CurrentAngleObject)
                                        {
                                            ao = new AngleObject(Scene);
                                            _AngleObjects.Add(ao);
                                        }
                                        else
                                        {
                                            ao = _AngleObjects[CurrentAngleObject];
                                            if (ao.IsDisposedViewerObject)
                                                _AngleObjects[CurrentAngleObject] = ao = new AngleObject(Scene); ;
                                        }

                                        CurrentAngleObject++;


                                        bool isoutaf = false;
                                        if (xy == 0)
                                        {
                                            ao.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisX);

                                            if (angb > machineangleB + tolerance)
                                                isoutaf = true;
                                        }
                                        else
                                        {
                                            ao.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisY);
                                            if (anga > machineangleA + tolerance)
                                                isoutaf = true;
                                        }

                                        // Per-axis colours are yellow for X and orange for Y. Out
                                        // of limits turns the text red; for a main axis within
                                        // limits, only the direction arrow turns green and the
                                        // text keeps its axis colour.
                                        ao._ColorArrow1 = System.Drawing.Color.Blue;
                                        if (xy == 0)
                                        {
                                            ao._ColorArrow2 = System.Drawing.Color.Yellow;
                                            ao._ColorText = System.Drawing.Color.Yellow;
                                        }
                                        else
                                        {
                                            ao._ColorArrow2 = System.Drawing.Color.Orange;
                                            ao._ColorText = System.Drawing.Color.Orange;
                                            ao._HideFlag = 5;
                                        }
                                        if (kk == 1)
                                        {
                                            if (isoutaf)
                                            {
                                                ao._ColorText = System.Drawing.Color.Red;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Red;
                                            }
                                            else if (part.surfaceType == SurfaceType.ScrewChannel_PA)
                                            {
                                                ao._ColorText = System.Drawing.Color.Yellow;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Yellow;
                                            }
                                            else
                                            {
                                                ao._ColorArrowTestDir = System.Drawing.Color.Gray;
                                                ao._ColorText = System.Drawing.Color.Gray;
                                            }
                                        }
                                        else
                                        {
                                            if (isoutaf)
                                            {
                                                ao._ColorText = System.Drawing.Color.Red;
                                                ao._ColorArrowTestDir = System.Drawing.Color.Red;
                                            }
                                            else
                                            {
                                                ao._ColorArrowTestDir = System.Drawing.Color.Green;
                                            }
                                        }

                                        if (kk == 1)
                                        {

                                            CPlane testplane = this.BoundingBox.GetPlane(normalplaneorthogonal);
                                            ao._HideFlag = 3;
                                            ao.TestDirection = direction_to_visualize;
                                            ao._ArrowLength = pointerlengthbeforeinverting;
                                            ao._TestDirectionInverted = true;
                                            Vec3 intersectionLoc = location;
                                            Vec3 projectedIntersectLoc = testplane.projectPoint(intersectionLoc);
                                            Vec3 dispLoc = (intersectionLoc + projectedIntersectLoc) * 0.5;
                                            // Unlike the single-marker branch, the marker stays at
                                            // the midpoint itself instead of being moved onto the
                                            // axis line.
                                            ao.Location = dispLoc;
                                            ao._TextSize = 5;
                                            ao._pointPlane = new CPlane();
                                        }
                                        else
                                        {
                                            ao.TestDirection = direction_to_visualize;
                                            if (flipscrewdirection)
                                            {
                                                ao._HideFlag = 3;
                                                ao._TestDirectionInverted = true;
                                                ao._pointPlane = Nesting.MaterialBlockBottomPlane;
                                            }
                                            else
                                            {
                                                ao._TestDirectionInverted = false;
                                                ao._pointPlane = Nesting.MaterialBlockTopPlane;
                                            }
                                            if (Math.Abs(ao._pointPlane.Normal.Dot(direction_to_visualize)) <= 0.0001)
                                            {
                                                ao._pointPlane = new CPlane(); //not available //then use contour

                                            }
                                            ao._ArrowLength = pointerlengthbeforeinverting;
                                            ao.Location = location;
                                            ao._TextSize = 5;
                                        }
                                        ao.UpdateGUI();
                                    }
                                }
                            }
                        }
                    }
                }

                // Merged attachments are drawn after the parts and continue the same slot counter,
                // but only when any exist and the setting is on.
                if (m_MergedAttachmentsInLocalCS != null && m_MergedAttachmentsInLocalCS.Count > 0)
                {
                    if (Config.ApplicationSettings.NestingShowMergedAttachments)
                    {
                        double tolerance = 0.4;
                        foreach (MergedAttachment ma in MergedAttachmentsInGlobalCS)
                        {
                            Vec3 direction_to_visualize = ma.AxisZ;
                            // Same tilt formulas as for parts, applied to the attachment's own Z
                            // axis.
                            double anga = 90 - Math.Acos(Math.Min(1, Math.Abs(direction_to_visualize.Dot(Nesting.MachineAxisY)))) * 180 / Math.PI;
                            double angb = 90 - Math.Acos(Math.Min(1, Math.Abs(direction_to_visualize.Dot(Nesting.MachineAxisX)))) * 180 / Math.PI;


                            bool isdrillhole = ma.IsDrillHole;

                            // Placement reference: the object's bounding-box plane toward machine
                            // Z, or for a drill hole the plane of its own box along its axis.
                            CPlane testplane = this.BoundingBox.GetPlane(Nesting.MachineAxisZ);
                            if (isdrillhole)
                            {
                                OBox3 drillholebox = ma.BoundingBox;
                                testplane = drillholebox.GetPlane(ma.AxisZ);
                            } 

                            // Drill holes always take the single-marker path, whatever the machine
                            // symmetry; attachment markers use dark red and dark turquoise instead
                            // of the part colours.
                            if ((!Config.ApplicationSettings.NestingShowMillingAxesAsymmetricOnAllMachines && machineangleA == machineangleB) || isdrillhole)
                            {
                                bool isoutaf = false;
                                if (anga > machineangleA + tolerance || angb > machineangleB + tolerance)
                                {
                                    isoutaf = true;
                                }


                                Vec3 dominantangleComponentNotCompleted = anga >= angb ? Nesting.MachineAxisY : Nesting.MachineAxisX;

                                AngleObject ao = null;
                                if (_AngleObjects.Count <= CurrentAngleObject)
                                {
                                    ao = new AngleObject(Scene);
                                    _AngleObjects.Add(ao);
                                }
                                else
                                {
                                    ao = _AngleObjects[CurrentAngleObject];
                                    if (ao.IsDisposedViewerObject)
                                        _AngleObjects[CurrentAngleObject] = ao = new AngleObject(Scene); ;
                                }

                                CurrentAngleObject++;



                                ao.SetOrientation(Nesting.MachineAxisZ, dominantangleComponentNotCompleted);
                                ao._ColorArrow1 = System.Drawing.Color.Blue;
                                if (isoutaf)
                                {
                                    ao._ColorText = System.Drawing.Color.DarkRed;
                                    ao._ColorArrowTestDir = System.Drawing.Color.DarkRed;
                                }
                                else
                                {
                                    ao._ColorArrowTestDir = System.Drawing.Color.DarkTurquoise;
                                    ao._ColorText = System.Drawing.Color.DarkTurquoise;
                                }

                                ao._HideFlag = 3; //if merged has volume, mustnt be drawn from inside
                                double pointerlengthbeforeinverting = 10; //10mm pointer length.
                                ao.TestDirection = direction_to_visualize;
                                ao._ArrowLength = pointerlengthbeforeinverting;
                                ao._TestDirectionInverted = true; //because pointer to outside
                                Vec3 intersectionLoc = ma.CenterForDisplay;


                                Vec3 projectedIntersectLoc = testplane.projectPoint(intersectionLoc);
                                // For a drill hole the arrow spans from its display centre to that
                                // plane, instead of the fixed 10.
                                if (isdrillhole)
                                {
                                    ao._ArrowLength = intersectionLoc.distanceTo(projectedIntersectLoc);
                                }


                                ao.Location = ma.CenterForDisplay;
                                ao._TextSize = 5;
                                ao.UpdateGUI();
                            }
                            else
                            {
                                for (int xy = 0; xy < 2; xy++)
                                {
                                    // Same dominant-axis rule as the parts' second direction: only
                                    // the X or the Y marker with the larger tilt is drawn, so each
                                    // merged attachment here takes one slot.
                                    if ((anga >= angb ^ xy == 1))
                                        continue;

                                    AngleObject ao = null;
                                    if (_AngleObjects.Count <= CurrentAngleObject)
                                    {
                                        ao = new AngleObject(Scene);
                                        _AngleObjects.Add(ao);
                                    }
                                    else
                                    {
                                        ao = _AngleObjects[CurrentAngleObject];
                                        if (ao.IsDisposedViewerObject)
                                            _AngleObjects[CurrentAngleObject] = ao = new AngleObject(Scene); ;
                                    }

                                    CurrentAngleObject++;


                                    bool isoutaf = false;
                                    if (xy == 0)
                                    {
                                        ao.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisX);

                                        if (angb > machineangleB + tolerance)
                                            isoutaf = true;
                                    }
                                    else
                                    {
                                        ao.SetOrientation(Nesting.MachineAxisZ, Nesting.MachineAxisY);
                                        if (anga > machineangleA + tolerance)
                                            isoutaf = true;
                                    }

                                    ao._ColorArrow1 = System.Drawing.Color.Blue;
                                    if (xy == 0)
                                    {
                                        ao._ColorArrow2 = System.Drawing.Color.Yellow;
                                        ao._ColorText = System.Drawing.Color.Yellow;
                                    }
                                    else
                                    {
                                        ao._ColorArrow2 = System.Drawing.Color.Orange;
                                        ao._ColorText = System.Drawing.Color.Orange;
                                        ao._HideFlag = 5;
                                    }



                                    if (isoutaf)
                                    {
                                        ao._ColorText = System.Drawing.Color.DarkRed;
                                        ao._ColorArrowTestDir = System.Drawing.Color.DarkRed;
                                    }
                                    else
                                    {
                                        ao._ColorArrowTestDir = System.Drawing.Color.DarkTurquoise;
                                        ao._ColorText = System.Drawing.Color.DarkTurquoise;
                                    }

                                    ao._HideFlag = 3;
                                    ao.TestDirection = direction_to_visualize;
                                    ao._ArrowLength = 10;
                                    ao._TestDirectionInverted = true;


                                    Vec3 intersectionLoc = ma.CenterForDisplay;


                                    Vec3 projectedIntersectLoc = testplane.projectPoint(intersectionLoc);
                                    if (isdrillhole)
                                    {
                                        ao._ArrowLength = intersectionLoc.distanceTo(projectedIntersectLoc);
                                    }


                                    ao.Location = ma.CenterForDisplay;
                                    ao._TextSize = 5;
                                    ao.UpdateGUI();
                                }
                            }
                        }
                    }
                }
            }
                // Trim: slots from the end down to CurrentAngleObject are disposed and removed,
                // back to front so the indices stay valid. Example: 7 objects with 4 used disposes
                // indices 6, 5 and 4.
                if (_AngleObjects != null)
                {
                    for (int xz = _AngleObjects.Count; xz-- > CurrentAngleObject;)
                    {
                        _AngleObjects[xz].Dispose();
                        _AngleObjects.RemoveAt(xz);
                    }
                }
            
        }




        /// <summary>
        /// Wenn das sichtbar ist (oberhalb des jeweiligen Maximums)
        /// </summary>
        public System.Nullable<bool> ShowDistanceMarker
        {
            get{
                // An object not in the nesting reports false regardless of its stored value.
                if (!this.IsAddedToNesting)
                    return false; 
                // With no per-object value, the global always-show setting turns the marker on;
                // otherwise the stored value, possibly null, is returned.
                if (_ShowDistanceMarker == null && Config.ApplicationSettings.NestingAlwaysShowDistanceMarkers)
                    return true;

                return _ShowDistanceMarker; 
            }
            set{
                // Null counts as true for the comparison, so a refresh runs only when the
                // effective state changes. Example: null to true just stores the value, while true
                // to false refreshes without forcing recreation.
                if(_ShowDistanceMarker.GetValueOrDefault(true) != value.GetValueOrDefault(true)){
                    _ShowDistanceMarker = value;
                    UpdateDistanceMarkerState(false);
                }
                else
                    _ShowDistanceMarker = value;
            }
        }


        /// <summary>
        /// Reconstructions count as nesting colliders by default; subclasses can override this.
        /// </summary>
        public virtual bool IsNestingCollider { get { return true; } }
        public int DistanceMarkerLastProblemCount
        {
            get
            {
                return _DistanceMarkerLastProblemCount;
            }
        }



        public virtual bool CreateSupportsRequired
        {
            get
            {
                // Supports are needed only for connectable objects that are not
                // FixedReconstructions and have no supports yet; a non-empty support list means
                // none are needed.
                if (IsConnectable == false || this is FixedReconstructions)
                    return false; 
                if (m_Supports == null || m_Supports.Count == 0)
                    return true;
                return false;
            }
        }



        public string NestingHeightString()
        {
            // Formats the cached height together with that height divided back by the current
            // scale factor.
            double mh = NestingHeight;
            return NestingHeightString(mh, ToNestingHeightUnscaled(mh));          
        }
        public static string NestingHeightString(double maxHeight, double maxHeightUnscaled)
        {
            // Tolerance spacing is added only when a height is above 0.1, so the 0 reported for a
            // disposed or vertex-less object stays 0.
            if (maxHeight > 0.1 || maxHeightUnscaled > 0.1)
            {
                maxHeight = maxHeight + Config.ApplicationSettings.NestingReconstructionHeightToleranceSpacing;
                maxHeightUnscaled = maxHeightUnscaled + Config.ApplicationSettings.NestingReconstructionHeightToleranceSpacing;
            }


            // Values equal after rounding to two decimals show one number; otherwise
            // NestingGUIHideScaledFlag picks scaled (>0), unscaled (<0) or both. Example: 12.3456
            // and 10.288 with spacing 0.2 give 12.55 and 10.49, shown as 12.55 (10.49) when the
            // flag is 0.
            if (Math.Round(maxHeightUnscaled, 2) == Math.Round(maxHeight, 2))
            {
                return Math.Round(maxHeightUnscaled, 2) + "";
            }
            else if (Config.ApplicationSettings.NestingGUIHideScaledFlag > 0)
                return Math.Round(maxHeight, 2) + "";
            else if (Config.ApplicationSettings.NestingGUIHideScaledFlag < 0)
                return Math.Round(maxHeightUnscaled, 2) + "";
            else
                return Math.Round(maxHeight, 2) + " (" + Math.Round(maxHeightUnscaled, 2) +")";
        }
        public double ToNestingHeightUnscaled(double NestingHeight)
        {
            // An unusable factor (zero, negative or NaN), or one within 0.0001 of 1, is treated as
            // 1, so the height comes back unchanged. Example: 12 with factor 1.2 gives 10.
            double fac = ScaleFactorCurrently;
            if (fac <= 0 || double.IsNaN(fac) || Math.Abs(fac - 1) < 0.0001)
            {
                fac = 1;
            }
            return NestingHeight / fac;
        }


        public double NestingHeight
        {
            get
            {
                // Disposed or empty meshes report 0 and mark the cache invalid, so the next valid
                // call recomputes.
                if (IsDisposedViewerObject || VertexCount == 0)
                {
                    _NestingHeightCache = double.NaN;
                    return 0;
                }
                ulong time = 0;
                // Recomputes when the height cache is invalid or zero, when either width cache is
                // NaN, or when LastChangedTimeInMs differs from the stored stamp. Because ||
                // short-circuits, time is read only after the height checks pass; if one of them
                // triggers, 0 is stored as the stamp and the next call recomputes once more to
                // record the real time.
                if (double.IsNaN(_NestingHeightCache) || double.IsInfinity(_NestingHeightCache)
                     || _NestingHeightCache == 0
                     || (time = this.LastChangedTimeInMs) != _NestingHeightCache_LastChangedTIMEVALUE
                     || double.IsNaN(_NestingWidthMaxCache)
                     || double.IsNaN(_NestingWidthMinCache)
                    )
                {
                    _NestingHeightCache_LastChangedTIMEVALUE = time;

                    // Oriented box with Z as the height axis; its axis lengths are doubled, so
                    // they are used as half-extents. Example: half-lengths (5, 3, 4) give height
                    // 8, widest 10 and narrowest 6.
                    OBox3 obb = this.GetBoundingBoxO_XY(Vec3.AxisZ);

                    Vec3 alens = obb.AxisLengths;
                    double height = alens.z * 2;
                    double unscaled = height;

                    _NestingHeightCache = unscaled; //soll nicht anders sehen als im MU
                    _NestingWidthMaxCache = Math.Max(alens.x, alens.y) * 2;
                    _NestingWidthMinCache = Math.Min(alens.x, alens.y) * 2;

                    
                }
                return _NestingHeightCache;
            }
        }

        /// <summary>
        /// Grösstes Delta ohne Berücksichtigung einer möglichen Schräge der Höhe
        /// </summary>
        public double NestingWidthMax
        {
            get
            {
                // Same invalidation as NestingHeight, except that all three caches are cleared.
                if (IsDisposedViewerObject || VertexCount == 0)
                {
                    _NestingHeightCache = double.NaN;
                    _NestingWidthMaxCache = double.NaN;
                    _NestingWidthMinCache = double.NaN;
                    return 0;
                }
                // A NaN width is refilled by reading NestingHeight, which recomputes the height
                // and both widths together.
                if (double.IsNaN(_NestingWidthMaxCache)){
                    //UBitwillen - Refresh beides
                    _NestingHeightCache = NestingHeight;
                }
                return _NestingWidthMaxCache;
            }
        }
        /// <summary>
        /// Kleinstes Delta ohne Berücksichtigung einer möglichen Schräge der Höhe
        /// </summary>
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
                // Same refill path as NestingWidthMax.
                if (double.IsNaN(_NestingWidthMinCache)){
                    //UBitwillen - Refresh beides
                    _NestingHeightCache = NestingHeight;
                }
                return _NestingWidthMinCache;
            }
        }


        public bool IsAddedToNesting
        {
            get
            {
                // Membership requires a nesting, being added to the viewer, and no disposal done
                // or in progress.
                if (Nesting == null || !IsAddedToViewer || IsDisposedViewerObject || IsDisposedViewerObjectOrIsDisposalInProgress)
                    return false;
                if (this is MaterialBlock)
                {
                    // A material block counts only when it occupies one of the nesting's three
                    // material-block slots; any other reconstruction must be listed in
                    // Nesting.Reconstructions.
                    return Nesting.MaterialBlock == this || Nesting.MaterialBlockBeforeFirstStampOut == this || Nesting.MaterialBlockBorderDummyTop == this;
                }
                else
                    return Nesting.Reconstructions.Contains(this);
            }
        }




        public void DeleteDistanceMarker()
        {
            if (m_DistanceMarker != null)
            {
                // Disposes the marker and clears the reference, so a second call does nothing.
                m_DistanceMarker.Dispose();
                m_DistanceMarker = null;
            }
        }
        public void UpdateDistanceMarkerState(bool forceRecreate = false)
        {
            bool cshow = false;

            // Convenience overload: runs the full update and discards the reported shown state.
            UpdateDistanceMarkerState(forceRecreate, out cshow);
        }

    }
}
