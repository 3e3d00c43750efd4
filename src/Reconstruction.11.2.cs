/*
 * Extends the Reconstruction viewer object in four ways: a tri-state flag for pending mockup
 * margins, two event handlers that refresh the display, and three nested types. MergedAttachment
 * holds the frame and box of one attachment, and Part holds the metadata of one mesh part; both
 * provide classification helpers and GetTransformed copies. Each GetTransformed copy starts as a
 * full struct copy and then overwrites only its geometric fields. NearToObjectMarker compares two
 * objects' global locations against a minimum distance. While they are closer, it shows a red
 * arrow and a distance label and holds a marking illumination on the first reconstruction; when
 * they move apart, it hides the marker and releases the illumination.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;
using DentalHelperLib;
using GalaSoft.MvvmLight.Messaging;

namespace DentalNesting
{
    public partial class Reconstruction : ViewerObject
    {
        /// <summary>
        /// Returns true only when mockup teeth are allowed and require a margin, at least one part
        /// is a mockup tooth, and no part at all has a non-empty margin preparation mesh keyed by
        /// "SubObject_MarginPreparation_" plus its SubObjectID. Every other case yields null, never
        /// false. For example, one mockup part without a margin plus any other part whose margin
        /// mesh has points gives null.
        /// </summary>
        public bool? IsManualMarginDefinitionPending
        {
            get
            {
                // Having no parts loaded, or a reconstruction already in a CNC file, means there
                // is nothing to define.
                if (m_Parts == null || m_Parts.Count == 0)
                    return null;
                if (IsInCNCFile == true)
                    return null;
                if (ApplicationSettings.NestingMockupToothAllowed && ApplicationSettings.NestingMockupToothRequiresMargin)
                    if (m_Parts.Any(p => p.recoType == (int)ReconstructionType.Mockup_tooth) && !m_Parts.Any(p => GetMeshData_PointArraySize("SubObject_MarginPreparation_"+ p.SubObjectID) > 0))
                        return true;
                return null;
            }
        }

        /// <summary>
        /// A machine change can alter how surfaces must be shown, so the visualization mode is
        /// re-evaluated with true passed through.
        /// </summary>
        private void OnCurrentMachineDefinitionChanged(object sender, EventArgs args)
        {
            UpdateSurfaceVisualizationModeIfNeeded(true);
        }

        /// <summary>
        /// Each event flips the current value rather than forcing it on, so two events in a row
        /// restore the original state.
        /// </summary>
        private void OnResetPartsVisible(object sender, EventArgs args)
        {
            VisualizeParts = !VisualizeParts;
        }
        
        /// <summary>
        /// Placement of one attachment: three axes, a center, an optional zero point, a matrix and
        /// an oriented bounding box, plus its file reference and optional text.
        /// </summary>
        [Serializable]
        public struct MergedAttachment
        {
            public int? Number;

            public Vec3 AxisX;
            public Vec3 AxisY;
            public Vec3 AxisZ;
            public Vec3 Center;
            public Vec3 Zero;
            public string Filename;
            public bool Subtract;
            public int? IsAttachmentBoltType;
            public string FileHashSHA;
            public Matrix4 Matrix;
            public OBox3 BoundingBox;
            public bool? IsTextAttachment;
            public string Text;

            /// <summary>
            /// A drill hole needs bolt type 5 and a non-empty box, because the top and bottom below
            /// are taken from that box.
            /// </summary>
            public bool IsDrillHole => IsAttachmentBoltType == 5 && !BoundingBox.IsEmpty;

            /// <summary>
            /// Projects Center onto the box plane selected by -AxisZ; returns Vec3.NaN for anything
            /// that is not a drill hole.
            /// </summary>
            public Vec3 DrillHoleBottom
            {
                get
                {
                    if (!IsDrillHole)
                        return Vec3.NaN;
                    return BoundingBox.GetPlane(-AxisZ).projectPoint(Center);
                }
            }

            /// <summary>
            /// Same projection as the bottom but onto the plane selected by +AxisZ.
            /// </summary>
            public Vec3 DrillHoleTop
            {
                get
                {
                    if (!IsDrillHole)
                        return Vec3.NaN;
                    return BoundingBox.GetPlane(AxisZ).projectPoint(Center);
                }
            }

            /// <summary>
            /// Copies the whole struct first, so Number, Filename, Text and the flags carry over
            /// unchanged. Axes go through MultDirMatrix, so translation is ignored for them; points
            /// get the full transform. The existing Matrix is premultiplied, which applies mat
            /// after the current placement.
            /// </summary>
            public MergedAttachment GetTransformed(Matrix4 mat)
            {
                MergedAttachment res = new MergedAttachment() {};
                res = this;
                res.AxisX = mat.MultDirMatrix(AxisX);
                res.AxisY = mat.MultDirMatrix(AxisY);
                res.AxisZ = mat.MultDirMatrix(AxisZ);
                res.Center = mat * Center;
                res.Zero = mat * Zero;
                res.Matrix = mat * Matrix;
                res.BoundingBox = BoundingBox.GetTransformed(mat);
                return res;
            }
        
            
            /// <summary>
            /// Zero is preferred; a NaN or infinite Zero falls back to Center.
            /// </summary>
            public Vec3 CenterForDisplay
            {
                get
                {
                    if (Zero.isNaN_Or_Infinity)
                        return Center;
                    return Zero;
                }
            }
        }

        /// <summary>
        /// Per-part record: names, file locations, surface and reconstruction type, box, reference
        /// points and axes, and tooth numbering.
        /// </summary>
        [Serializable]
        public struct Part
        {
            public string name;

            public string projectName;

            public string projectDir;
            public string typeString;
            public string recoTypeString;
            public int recoType;

            public string saveFileName;

            public SurfaceType surfaceType;

            public OBox3 box;

            public Vec3 centerOfGravity;

            public Vec3 axisM;

            public Vec3 axisB;

            public Vec3 axisO;

            public Vec3 axisInsertion;

            public Vec3 axisInsertionForBridge;

            public Vec3 axisSecondary;

            /// <summary>
            /// Helpers below accept a number only when its tens digit is 1 to 4 and its units digit
            /// is 1 to 8.
            /// </summary>
            public int ToothNumber;

            /// <summary>
            ///    toothNumbers used in bridges
            /// </summary>
            public int[] ToothNumbers;

            public bool? HasRelevantAxisInsertion;
            public bool? HasRelevantAxisOcclusal;

            public int ElementIndexInBridge;

            public int SubObjectID;

            public Vec3 centerOfBottom;

            public string NestingProcessorDateTime;

            public string NestingQueueFileName;

            public ToothPartType? ToothPartType;
            /// <summary>
            /// Not serialized. Because Part is a struct, a value cached here lives only in the
            /// instance the getter ran on.
            /// </summary>
            [NonSerialized] private bool? _HasVirtualGingivaDesignCache;
            /// <summary>
            /// Checks the tooth number first: 36 gives tens 3 and units 6 and passes, while 49 or
            /// 51 fails. Then surfaceType must lie in the enum range AttachmentBot to
            /// AttachmentLoop inclusive, so this depends on the enum's declaration order.
            /// </summary>
            public bool IsAttachment
            {
                get
                {
                    int type = ToothNumber / 10;
                    if (type < 1 || type >= 5)
                        return false;
                    if (ToothNumber % 10 <= 0 || ToothNumber % 10 >= 9)
                        return false;

                    if (surfaceType >= SurfaceType.AttachmentBot && surfaceType <= SurfaceType.AttachmentLoop)
                        return true;

                    return false;
                }
            }

            /// <summary>
            /// True only for the three border surface types named.
            /// </summary>
            public bool IsCrownBorderPart
            {
                get
                {
                    return surfaceType == SurfaceType.Border_Occ_Bottom || surfaceType == SurfaceType.Border_outside_Bottom ||
                           surfaceType == SurfaceType.Border_outside;
                }

            }

            /// <summary>
            /// True for surface types joining or linking elements, such as bar arches, pontics,
            /// connectors and generic attachments.
            /// </summary>
            public bool IsConnectedPart
            {
                get
                {
                    return surfaceType == SurfaceType.BarArch || surfaceType == SurfaceType.Pontic ||
                           surfaceType == SurfaceType.Pontic_Opposite || surfaceType == SurfaceType.Connector_Lock ||
                           surfaceType == SurfaceType.Connector_Rod ||
                           surfaceType == SurfaceType.Attachment_Generic ||
                           surfaceType == SurfaceType.PartConnecter || surfaceType == SurfaceType.Connector_Partial_Frame;
                }
            }

            /// <summary>
            /// True for occlusal border bottoms, preparation bottoms and mockups, and outside or
            /// inside border bottoms; all other cases end as false.
            /// </summary>
            public bool IsBottomMillPart
            {
                get
                {
                    if (surfaceType == SurfaceType.Border_Occ_Bottom)
                        return true;
                    if (surfaceType == SurfaceType.PreparationBottom || surfaceType == SurfaceType.Border_outside_Bottom ||
                        surfaceType == SurfaceType.Border_inside_Bottom || surfaceType == SurfaceType.PreparationMockup)
                        return true;

                    int type = ToothNumber / 10;
                    if (type < 1 || type >= 5)
                        return false;
                    if (ToothNumber % 10 <= 0 || ToothNumber % 10 >= 9)
                        return false;

                    return false;
                }
            }

            /// <summary>
            /// Occlusal border bottoms and preparation bottoms always qualify. Otherwise the tooth
            /// number must pass the digit check, and surface types whose enum name contains bottom,
            /// gingiva, border, margin or waxup, in any case, are rejected. For example, tooth 21
            /// with a margin type gives false, and tooth 0 gives false.
            /// </summary>
            public bool HasMeaningFullCenter
            {
                get
                {
                    if (surfaceType == SurfaceType.Border_Occ_Bottom || surfaceType == SurfaceType.PreparationBottom)
                        return true;

                    int type = ToothNumber / 10;
                    if (type < 1 || type >= 5)
                        return false;
                    if (ToothNumber % 10 <= 0 || ToothNumber % 10 >= 9)
                        return false;
                    if (surfaceType.ToString().ToLowerInvariant().Contains("bottom") ||
                        surfaceType.ToString().ToLowerInvariant().Contains("gingiva") ||
                        surfaceType.ToString().ToLowerInvariant().Contains("border") ||
                        surfaceType.ToString().ToLowerInvariant().Contains("margin") ||
                        surfaceType.ToString().ToLowerInvariant().Contains("waxup"))
                        return false;
                    return true;
                }
            }

            /// <summary>
            /// Matches pontic surface types or a typeString containing "pontic" in any letter case.
            /// </summary>
            public bool IsPontic
            {
                get
                {
                    Part m = this;
                    if (m.surfaceType == SurfaceType.Pontic || m.surfaceType == SurfaceType.UserPontic ||
                        m.surfaceType == SurfaceType.Pontic_Opposite ||
                        (!String.IsNullOrEmpty(m.typeString) && m.typeString.ToLowerInvariant().Contains("pontic")))
                        return true;
                    return false;
                }
            }

            /// <summary>
            /// Valid tooth numbers are mapped to the extended form and reduced modulo 100; any
            /// other number falls back to the element index in the bridge.
            /// </summary>
            public int ToothIndexOnJaw
            {
                get
                {
                    if (!ToothSorter.VALID_TOOTH_NUMBER(ToothNumber))
                        return ElementIndexInBridge;

                    return ToothSorter.TOOTH_NUMBER_TO_EXTENDED(ToothNumber) % 100;
                }
            }

            /// <summary>
            /// Starts from a full copy of this part. An empty box stays untouched so it remains
            /// empty. Points are fully transformed. Axes are direction-transformed and
            /// renormalized, so a scaling matrix of factor 2 still yields unit axes.
            /// </summary>
            public Part GetTransformed(Matrix4 mat)
            {
                Part p = new Part() { };
                p = this;
                p.surfaceType = this.surfaceType;
                p.name = name;
                p.ToothNumber = ToothNumber;
                if (!box.IsEmpty)
                    p.box = box.GetTransformed(mat);
                p.centerOfGravity = mat * centerOfGravity;
                p.centerOfBottom = mat * centerOfBottom;
                p.axisM = mat.MultDirMatrix(axisM).GetNormalized();
                p.axisB = mat.MultDirMatrix(axisB).GetNormalized();
                p.axisO = mat.MultDirMatrix(axisO).GetNormalized();
                p.axisInsertion = mat.MultDirMatrix(axisInsertion).GetNormalized();
                p.axisInsertionForBridge = mat.MultDirMatrix(axisInsertionForBridge).GetNormalized();
                p.axisSecondary = mat.MultDirMatrix(axisSecondary).GetNormalized();
                return p;
            }

            /// <summary>
            /// The first evaluation fixes the answer for this instance. Later changes to
            /// typeString, surfaceType or ToothPartType on the same value are not seen.
            /// </summary>
            public bool HasVirtualGingivaDesign
            {
                get
                {
                    if (_HasVirtualGingivaDesignCache != null)
                        return _HasVirtualGingivaDesignCache.Value;
                    if (typeString != null && typeString.ToUpperInvariant().Contains("GINGIVAMODEL"))
                    {
                        _HasVirtualGingivaDesignCache = true;
                        return true;
                    }

                    if (surfaceType == SurfaceType.Ignore || ToothPartType == DentalData.ToothPartType.VirtualGingivaDesign)
                    {
                        _HasVirtualGingivaDesignCache = true;
                        return true;
                    }

                    _HasVirtualGingivaDesignCache = false;
                    return false;
                }
            }

            public bool? HasWaxupBottom;

            /// <summary>
            /// Framework surface types in the enum range and Partial parts qualify. A Base
            /// reconstruction also qualifies when its type data is missing, mentions "partial", or
            /// names a type outside the reconstruction collection.
            /// </summary>
            public bool IsPartialFrameworkPart
            {
                get
                {
                    if (surfaceType >= SurfaceType.PartBaseFramework && surfaceType <= SurfaceType.PartFramework)
                        return true;
                    
                    
                    if (ToothPartType == DentalData.ToothPartType.Partial)
                        return true;
                    
                    if (recoType == (int)ReconstructionType.Base)
                    {
                        // Testing for missing values first keeps the lowercase call and the Value
                        // access below from running on null.
                        if (string.IsNullOrWhiteSpace(typeString) || ToothPartType == null)
                            return true;

                        if (typeString.ToLowerInvariant().Contains("partial"))
                            return true;

                        if (!ToothPartTypeCollection.Reconstructions.Contains(ToothPartType.Value))
                            return true;
                    }
                    
                    return false;
                }
            }
        }

        /// <summary>
        /// Owns one arrow, one text marker and one illumination acquisition. Dispose releases each
        /// and clears the reference, so a second Dispose does nothing.
        /// </summary>
        [Serializable]
        public class NearToObjectMarker : IDisposable
        {
            public void Dispose()
            {
                if (m_Arrow != null)
                {
                    m_Arrow.Dispose();
                    m_Arrow = null;
                }
                if (m_Text != null)
                {
                    m_Text.Dispose();
                    m_Text = null;
                }
                if (acq != null)
                {
                    acq.Dispose();
                    acq = null;
                }              
            }

            /// <summary>
            /// Held only while the two objects are closer than the minimum distance.
            /// </summary>
            [NonSerialized]
            ViewerObject.IlluminationAcquiration acq;

            double minimumDistance;
            DentalBaseDotNet.ArrowObject m_Arrow;
            DentalBaseDotNet.TextObject m_Text;

            /// <summary>
            /// Delegates to Update, so a pair that is out of range creates no scene objects.
            /// </summary>
            public NearToObjectMarker(ObjectPartInfo firstObject, ObjectPartInfo secondObject, double minimumDistance)
            {
                Update(firstObject, secondObject, minimumDistance);
            }

            /// <summary>
            /// The minimum distance is stored even when the early returns below leave the existing
            /// markers as they were.
            /// </summary>
            public void Update(ObjectPartInfo firstObject, ObjectPartInfo secondObject, double minimumDistance)
            {
                this.minimumDistance = minimumDistance;
                if (firstObject == null || secondObject == null)
                    return;
                Reconstruction reco1 = firstObject.ViewerObject as Reconstruction;
                Reconstruction reco2 = secondObject.ViewerObject as Reconstruction;
                if (reco1 == null || reco2 == null)
                    return;
                
                
                Vec3 locationDiff = secondObject.LocationGlobal - firstObject.LocationGlobal;
                double absDistance = locationDiff.Length;
                // When a material block is involved, the difference is projected with a plane
                // built from reco1's machine Z axis. A projected length under 0.01 becomes
                // minimumDistance + 1, for example 1.5 for a minimum of 0.5, so that pair is never
                // marked.
                if (reco1 is MaterialBlock || reco2 is MaterialBlock)
                {
                    locationDiff = new CPlane(reco1.Nesting.MachineAxisZ,0).projectVector(locationDiff);
                    absDistance = locationDiff.Length;
                    if (absDistance < 0.01)
                        absDistance = minimumDistance + 1;
                }

                // NaN or infinite differences are never marked and fall to the hiding branch.
                if (!locationDiff.isNaN_Or_Infinity && absDistance < minimumDistance)
                {
                    Scene scene = reco1.Scene;
                    // The markers are created lazily once in reco1's scene and reused on later
                    // updates.
                    if (m_Arrow == null)
                        m_Arrow = scene.AddArrowMarker(new Vec3(0, 0, 0), new Vec3(0, 0, 0), Color.Red);
                    if (m_Text == null)
                        m_Text = scene.AddTextMarker(new Vec3(0, 0, 0), "", 1.5, Color.Red);

                    // The label sits at the midpoint between the two locations.
                    Vec3 textPosition = (firstObject.LocationGlobal + secondObject.LocationGlobal) * 0.5;

                    m_Text.Visible = true;
                    m_Arrow.Visible = true;
                    m_Text.Location = textPosition;
                    m_Arrow.Start = firstObject.LocationGlobal;
                    m_Arrow.End = secondObject.LocationGlobal;

                    // The color scale runs from 0 to minimumDistance and grows as objects
                    // approach; with a minimum of 1.0 and a distance of 0.2 the value is 0.8.
                    Color valueColor = DentalBaseNatives.FalseColor(minimumDistance - absDistance, 0, minimumDistance);

                    m_Arrow.SetColorDiffuseAndSpecular(valueColor);
                    m_Arrow.LineThickness = 4;

                    m_Text.SetColorDiffuseAndSpecular(valueColor);

                    // Rounded to two decimals and formatted with the current culture, so 0.237
                    // shows as 0.24.
                    m_Text.Text = Math.Round(absDistance, 2)
                        .ToString();

                    // Only the first reconstruction gets the busy color and the illumination.
                    reco1.IlluminationColorBusyAdd = Color.Red;
                    // Each in-range update stores a new acquisition here and releases the previous
                    // one; the out-of-range branch or Dispose releases the one held, which removes
                    // the marking illumination again.
                    ViewerObject.IlluminationAcquiration previousAcq = acq;
                    acq = reco1.AcquireIllumination(IlluminationAcquirationType.Marking);
                    if (previousAcq != null)
                        previousAcq.Dispose();
                }
                else
                {
                    // The markers are hidden rather than disposed so a later in-range update can
                    // reuse them.
                    if (m_Arrow != null)
                        m_Arrow.Visible = false;
                    if (m_Text != null)
                        m_Text.Visible = false;


                    if (acq != null)
                    {
                        acq.Dispose();
                        acq = null;
                    }
                }
            }
        }
    }
}
