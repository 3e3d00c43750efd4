/*
 * Holds the reconstruction's nested data types and its holder-clamp and proximity helpers.
 * MergedAttachment and Part are serializable value records of attachment and part geometry.
 * GetTransformed maps them into another frame, and several properties classify a part by surface
 * type, tooth number, type strings and reco type. The holder-clamp open-area members store a start
 * and end angle as mesh metadata and build context-menu toggles and sliders that write those
 * angles. They color the mesh through texture slot 0, which is later recognised by its texture
 * name. NearToObjectMarker shows an arrow and a distance label while two reconstructions are
 * closer than a minimum distance, and holds an illumination on the first one meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using DentalBaseDotNet;
using DentalGUIHelper;
using System.ComponentModel;
using DentalHelperLib;
using DentalConfig;
using DentalData;

namespace DentalNesting
{
    public partial class Reconstruction : DentalBaseDotNet.ViewerObject
    {
        /// <summary>
        /// Serializable value record of one attachment: local axes, center, an optional zero point,
        /// source file data, a placement matrix and an oriented bounding box. Because it is a
        /// struct, assignment copies it, so GetTransformed returns a changed copy and leaves the
        /// original as it was.
        /// </summary>
        [Serializable()]
        public struct MergedAttachment
        {
            public int? Number;
            public Vec3 AxisX;
            public Vec3 AxisY;
            public Vec3 AxisZ;
            public Vec3 Center;
            /// <summary>
            /// Optional reference point; a NaN or infinite value counts as absent, and
            /// CenterForDisplay then falls back to Center.
            /// </summary>
            public Vec3 Zero;
            public string Filename;
            public bool Subtract;
            /// <summary>
            /// Nullable type code; only the value 5 is tested here, by IsDrillHole, and null is
            /// treated as 0.
            /// </summary>
            public int? IsAttachmentBoltType;
            public string FileHashSHA;
            /// <summary>
            /// Placement matrix; GetTransformed left-multiplies it, so repeated transforms
            /// accumulate with the newest one outermost.
            /// </summary>
            public Matrix4 Matrix;
            /// <summary>
            /// Oriented box whose planes along plus and minus AxisZ give the drill hole ends; an
            /// empty box switches the drill-hole properties off.
            /// </summary>
            public OBox3 BoundingBox;
            public bool? IsTextAttachment;
            public string Text;

            /// <summary>
            /// True only when the type code is 5 and the box is not empty; the emptiness check
            /// keeps DrillHoleBottom and DrillHoleTop from asking an empty box for planes.
            /// </summary>
            public bool IsDrillHole
            {
                get
                {
                    return (IsAttachmentBoltType ?? 0) == 5 && !BoundingBox.IsEmpty;
                }
            }

            /// <summary>
            /// Projects Center onto the box plane returned for -AxisZ; when the part is not a drill
            /// hole the result is Vec3.NaN, so callers must test for NaN before using it.
            /// </summary>
            public Vec3 DrillHoleBottom
            {
                get
                {
                    return IsDrillHole ? BoundingBox.GetPlane(-AxisZ).projectPoint(Center) : Vec3.NaN;
                }
            }

            /// <summary>
            /// Same projection onto the plane for +AxisZ; the distance between DrillHoleTop and
            /// DrillHoleBottom gives the hole length along the axis.
            /// </summary>
            public Vec3 DrillHoleTop
            {
                get
                {
                    return IsDrillHole ? BoundingBox.GetPlane(AxisZ).projectPoint(Center) : Vec3.NaN;
                }
            }

            /// <summary>
            /// Starts from a full copy of this value, so Number, Filename, Subtract, hash, text and
            /// flags carry over unchanged. Axes go through MultDirMatrix (direction only, no
            /// translation), while Center and Zero use point multiplication, so a translation moves
            /// the points but not the axes. The axes are not renormalised here, so a scaling matrix
            /// changes their length.
            /// </summary>
            public MergedAttachment GetTransformed( Matrix4 mat )
            {
                MergedAttachment aux = new MergedAttachment();

                aux = this;
                aux.AxisX = mat.MultDirMatrix(AxisX);
                aux.AxisY = mat.MultDirMatrix(AxisY);
                aux.AxisZ = mat.MultDirMatrix(AxisZ);
                aux.Center = (mat * Center);
                aux.Zero = (mat * Zero);
                aux.Matrix = mat * Matrix;
                // The box is transformed with the same matrix, so the drill-hole planes stay
                // consistent with the moved AxisZ and Center.
                aux.BoundingBox = BoundingBox.GetTransformed(mat);

                return aux;
            }

            /// <summary>
            /// Gibt Zero zurück wenn vorhanden ansonsten Center. Wird für Marker auf dem Screen verwendet
            /// </summary>
            public Vec3 CenterForDisplay
            {
                get
                {
                    return (!Zero.isNaN_Or_Infinity) ? Zero : Center;
                }
            }
        }

        /// <summary>
        /// Serializable per-part record of a reconstruction: naming and project data, surface type,
        /// box, center of gravity, several axes, tooth numbering and nesting bookkeeping. The
        /// classification properties below are derived from surfaceType, ToothNumber, typeString,
        /// recoType and ToothPartType.
        /// </summary>
        [Serializable()]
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
            /// Read by its tens digit (1 to 4 accepted) and units digit (1 to 8 accepted) in
            /// IsAttachment and HasMeaningFullCenter; for example 36 gives 3 and 6 and passes,
            /// while 19 fails on the units digit.
            /// </summary>
            public int ToothNumber;
            public int[] ToothNumbers;
            public bool? HasRelevantAxisInsertion;
            public bool? HasRelevantAxisOcclusal;
            /// <summary>
            /// Fallback index that ToothIndexOnJaw returns when ToothSorter rejects ToothNumber.
            /// </summary>
            public int ElementIndexInBridge;
            /// <summary>
            /// Used as the suffix of the mesh point-array key
            /// SubObject_MarginPreparation_&lt;id&gt; in IsManualMarginDefinitionPending.
            /// </summary>
            public int SubObjectID;
            public Vec3 centerOfBottom;
            public string NestingProcessorDateTime;
            public string NestingQueueFileName;
            public ToothPartType? ToothPartType;
            /// <summary>
            /// Lazy cache for HasVirtualGingivaDesign; NonSerialized, so a deserialized part
            /// computes it again. Because Part is a struct, the cached value lives only in the copy
            /// whose getter filled it.
            /// </summary>
            [NonSerialized()]
            private bool? _HasVirtualGingivaDesignCache;
            public bool? HasWaxupBottom;
            public bool? HasPremillAbutmentDesign;
            

            /// <summary>
            /// Copies all fields, then maps the points (centerOfGravity, centerOfBottom) with
            /// translation and each axis as a direction renormalised to unit length. The box is
            /// transformed only when it is not empty, so an empty box stays empty. Name, tooth,
            /// project and type fields keep their values.
            /// </summary>
            public Part GetTransformed(Matrix4 mat)
            {
                Part aux = new Part();

                aux = this;
                aux.surfaceType = surfaceType;
                aux.name = name;
                aux.ToothNumber = ToothNumber;
                if (!box.IsEmpty) aux.box = box.GetTransformed(mat);
                aux.centerOfGravity = mat * centerOfGravity;
                aux.axisM = mat.MultDirMatrix(axisM).GetNormalized();
                aux.axisB = mat.MultDirMatrix(axisB).GetNormalized();
                aux.axisO = mat.MultDirMatrix(axisO).GetNormalized();
                aux.axisInsertion = mat.MultDirMatrix(axisInsertion).GetNormalized();
                aux.axisInsertionForBridge = mat.MultDirMatrix(axisInsertionForBridge).GetNormalized();
                aux.axisSecondary = mat.MultDirMatrix(axisSecondary).GetNormalized();
                aux.centerOfBottom = mat * centerOfBottom;

                return aux;
            }

            /// <summary>
            /// Requires a tens digit of ToothNumber in 1 to 4 and a units digit in 1 to 8, then
            /// checks that surfaceType lies in the enum range componentid_saveas to
            /// componentid_getattachmentbottommill. This depends on the numeric order of those
            /// SurfaceType members. Example: 47 with componentid_saveas gives true, while 50
            /// returns false before the type is looked at.
            /// </summary>
            public bool IsAttachment
            {
                get
                {
                    int elem = ToothNumber / 10;
                    if (elem <= 0 || elem >= 5) return false;

                    int toothPos = ToothNumber % 10;
                    if (toothPos <= 0 || toothPos >= 9) return false;

                    if (surfaceType >= SurfaceType.componentid_saveas && surfaceType <= SurfaceType.componentid_getattachmentbottommill)
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// True for exactly three surface types; all three also make IsBottomMillPart true.
            /// </summary>
            public bool IsCrownBorderPart
            {
                get
                {
                    return surfaceType == SurfaceType.rs_btminsert_bk || surfaceType == SurfaceType.rs_btminsert_bk_materialblock || surfaceType == SurfaceType.rs_sclimer_bk;
                }
            }

            /// <summary>
            /// Pure membership test over eight surface types; the tooth number is not consulted.
            /// </summary>
            public bool IsConnectedPart
            {
                get
                {
                    return surfaceType == SurfaceType.rs_waxy_bk || surfaceType == SurfaceType.rs_espe_bk || surfaceType == SurfaceType.rs_sup_bk ||
                           surfaceType == SurfaceType.rs_pinext_bk || surfaceType == SurfaceType.rs_pin_bk || surfaceType == SurfaceType.rs_kiz_bk ||
                           surfaceType == SurfaceType.rs_autoconnect || surfaceType == SurfaceType.rs_autoconnect_old;
                }
            }

            /// <summary>
            /// True for five surface types: the three crown border types plus rs_waxupbottom and
            /// rs_gingivabottom. Every other surface type yields false.
            /// </summary>
            public bool IsBottomMillPart
            {
                get
                {
                    if (surfaceType == SurfaceType.rs_btminsert_bk) return true;

                    if (surfaceType == SurfaceType.rs_btminsert_bk_materialblock ||
                        surfaceType == SurfaceType.rs_sclimer_bk ||
                        surfaceType == SurfaceType.rs_waxupbottom || surfaceType == SurfaceType.rs_gingivabottom)
                        return true;

                    int elem = ToothNumber / 10;
                    if (elem <= 0 || elem >= 5) return false;

                    return false; // OPEN-4135 Pontic nicht mehr auf half nesten
                }
            }

            /// <summary>
            /// The two bottom-insert types always count as meaningful. Any other part must pass the
            /// same tooth-digit checks as IsAttachment, and then fails if the lowercase enum name
            /// contains bottom, gingiva, border, margin or waxup. Because this matches on the
            /// enum's ToString, renaming a SurfaceType member changes the result. Example:
            /// rs_waxupbottom on tooth 21 passes the digit checks and then returns false through
            /// "bottom".
            /// </summary>
            public bool HasMeaningFullCenter
            {
                get
                {
                    if (surfaceType == SurfaceType.rs_btminsert_bk || surfaceType == SurfaceType.rs_btminsert_bk_materialblock) return true;

                    int elem = ToothNumber / 10;
                    if (elem <= 0 || elem >= 5) return false;

                    int toothPos = ToothNumber % 10;
                    if (toothPos <= 0 || toothPos >= 9) return false;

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
            /// True for three listed surface types, or when typeString contains "pontic" in any
            /// casing; a null or empty typeString only skips the text test.
            /// </summary>
            public bool IsPontic
            {
                get
                {
                    Part p = this;
                    return p.surfaceType == SurfaceType.rs_bridge_bk || p.surfaceType == SurfaceType.rs_bridge_connector_bk || p.surfaceType == SurfaceType.rs_crown_peek_bk ||
                           (!string.IsNullOrEmpty(p.typeString) && p.typeString.ToLowerInvariant().Contains("pontic"));
                }
            }

            /// <summary>
            /// For a tooth number that ToothSorter accepts, returns the last two decimal digits of
            /// its extended form; otherwise returns ElementIndexInBridge.
            /// </summary>
            public int ToothIndexOnJaw
            {
                get
                {
                    if (ToothSorter.VALID_TOOTH_NUMBER(ToothNumber))
                        return ToothSorter.TOOTH_NUMBER_TO_EXTENDED(ToothNumber) % 100;

                    return ElementIndexInBridge;
                }
            }

            /// <summary>
            /// Computed once, then cached: true when typeString contains GINGIVAMODEL in any
            /// casing, surfaceType is rs_generic, or ToothPartType is GingivaModelDesign100. Later
            /// changes to those fields are not seen while the cache holds a value.
            /// </summary>
            public bool HasVirtualGingivaDesign
            {
                get
                {
                    if (_HasVirtualGingivaDesignCache != null) return _HasVirtualGingivaDesignCache.Value;

                    if ((typeString != null && typeString.ToUpperInvariant().Contains("GINGIVAMODEL")) ||
                        surfaceType == SurfaceType.rs_generic ||
                        ToothPartType == DentalData.ToothPartType.GingivaModelDesign100)
                    {
                        _HasVirtualGingivaDesignCache = true;
                        return true;
                    }

                    _HasVirtualGingivaDesignCache = false;
                    return false;
                }
            }

            /// <summary>
            /// The first test is an enum range check from
            /// componentid_reco55_partialframe_addmodelbase to componentid_framemargin_vestibular
            /// and depends on enum order; the second tests ToothPartType explicitly. For recoType
            /// 55, incomplete or unmatched data also counts as partial. Other reco types end with
            /// false.
            /// </summary>
            public bool IsPartialFrameworkPart
            {
                get
                {
                    if (surfaceType >= SurfaceType.componentid_reco55_partialframe_addmodelbase &&
                        surfaceType <= SurfaceType.componentid_framemargin_vestibular)
                        return true;

                    if (ToothPartType == DentalData.ToothPartType.PartialDesign224)
                        return true;

                    // Fallback: wenn gar keine activeMarginDefinition ausgeführt wurde dann werden solche Daten evtl. nicht gefüllt, daher hier ein Zusätzlicher Fallback
                    if (recoType == 55)
                    {
                        // Checked first so that ToLowerInvariant never sees a null typeString and
                        // the cast further down never sees a null ToothPartType.
                        if (string.IsNullOrWhiteSpace(typeString) || ToothPartType == null) return true;
                        if (typeString.ToLowerInvariant().Contains("partial")) return true;

                        // A ToothPartType that is not in the Reconstructions collection also
                        // counts as partial for this reco type.
                        if (!DentalData.ToothPartTypeCollection.Reconstructions.Contains((DentalData.ToothPartType)ToothPartType)) return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Visualisiert auf der Reconstruction die Bereiche, in denen der Holder klemmen darf, bzw. schaltet die Visualisierung wieder ab.
        /// </summary>
        public DentalBaseDotNet.RetVal HolderClampOpenArea_VisualizeAreas(bool onOff)
        {
            // Deleted viewer objects and temporarily hidden nestings return their own status codes
            // before any texture is touched.
            if (IsDisposedViewerObject || IsDisposedViewerObjectIgnoreingViewerReference) return DentalBaseDotNet.RetVal.DENTAL_IS_DELETED;

            if (Nesting.IsTemporaryHiddenNesting) return DentalBaseDotNet.RetVal.DENTAL_IS_TEMP_HIDDEN;

            // Switching off, or having no open-area definition in use, clears texture slot 0. The
            // result is OK when visualization was requested but does not apply, and NOTHING_TO_DO
            // for a plain switch-off.
            if (!HolderClampOpenAreaDefinitionUsedInReconstruction || !onOff)
            {
                SetTexture(0, false);

                return onOff ? DentalBaseDotNet.RetVal.OK : DentalBaseDotNet.RetVal.NOTHING_TO_DO;
            }

            DentalBaseDotNet.GreenBody.HolderClampOpenAreaDefinition holderClampAreaDefinition = HolderClampOpenArea_GetDefinitionUsedInReconstructionForCpp();
            // Without a definition object the texture is cleared and OK is returned, the same as
            // the not-applicable case above.
            if (holderClampAreaDefinition == null)
            {
                SetTexture(0, false);
                return DentalBaseDotNet.RetVal.OK;
            }

            // Wird auch in der Reco angeguckt ob Effekt ok ist, daher hier einmal enforcen das es ausgeführt wird.
            if (DentalData.Config.ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile)
            {
                SetRenderEffect(null);
            }
            else
            {
                if (RenderEffectEnabled)
                {
                    SetRenderEffectParameter("use_aux_textures", 1);
                    ReapplyRenderEffectOnNextDraw();
                }
            }

            Color impossibleColor = DentalData.Config.ColorParams.GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.ImpossibleArea");       // Sollte nicht mehr passieren können, rein zur Sicherheit eine Colorisation einstellen
            Color possibleButAvoidedColor = DentalData.Config.ColorParams.GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.PossibleAreaButAvoidedByUser");
            // The three configured colors go to the definition's visualizer in the order
            // impossible, possible and used, then possible but avoided by the user.
            Color possibleColor = DentalData.Config.ColorParams.GetColor("Nesting.ReconstructionHolderClampOpenAreaDefinitionUsedInReconstructionEnabled.PossibleAreaAndUsed");

            SetTexture(0, false);     // Visualisierung verhindern falls vorher exakt der gleiche Filemode Effekt auf die Reco angewendet wurde

            // The definition writes the coloring into this reconstruction; its status code is
            // passed through unchanged as the method's result.
            DentalBaseDotNet.RetVal e = holderClampAreaDefinition.VisualizePointsInMeshThatAreInAllowedOpenArea(this, true, true, impossibleColor, possibleColor, possibleButAvoidedColor);

            ITexture auxTexture = GetTexture(0);

            if (auxTexture != null)
            {
                // The fixed name tags the texture so that
                // HolderClampOpenArea_VisualizeAreasIsActive can recognise it; both places must
                // use the identical string.
                auxTexture.Name = "GreenBodyHolderClampOpenAreaDefinition_VisualizePointsInMeshThatAreInAllowedOpenArea_VisualizePointsInMeshThatAreInAllowedOpenArea";
            }

            return e;
        }

        /// <summary>
        /// True only when slot 0 is enabled and holds a texture with the name set by
        /// HolderClampOpenArea_VisualizeAreas; any other texture in that slot reads as inactive.
        /// </summary>
        public bool HolderClampOpenArea_VisualizeAreasIsActive
        {
            get
            {
                if (!IsTextureEnabled(0)) return false;             // Muss nicht unbedingt enabled sein, es geht ja nur darum zu testen ob der Aktuelle Typ an Texturing eingestellt ist

                ITexture auxTexture = GetTexture(0);

                if (auxTexture == null || auxTexture.Name != "GreenBodyHolderClampOpenAreaDefinition_VisualizePointsInMeshThatAreInAllowedOpenArea_VisualizePointsInMeshThatAreInAllowedOpenArea") return false;

                return true;
            }
        }

        /// <summary>
        /// Ist für den Winkel andere Wert NAN dann wird der Standardrichtungsvektor vom Nesting verwendet
        /// </summary>
        public double HolderClampOpenArea_StartAngle
        {
            get
            {
                
                // Reads the angle from mesh metadata; a missing entry (null) and a stored NaN both
                // fall back to the nesting parameter default, so with nothing stored the getter
                // returns that default.
                double v = GetMeshData_Double(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle) ?? double.NaN;
                if (double.IsNaN(v))
                {
                    v = this.Nesting.GetNestingParameterOrDefault(NestingParam.HolderClampOpenAreaDefinitionDistanceMarkerDefaultAngle);
                }
                return v;
            }
            set
            {
                // Setting NaN removes the metadata entry instead of storing NaN, which brings back
                // the default fallback.
                if (double.IsNaN(value))
                {
                    ClearMeshData(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle);
                    return;
                }

                SetMeshData_Double(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_StartAngle, value);
            }
        }

        /// <summary>
        /// Ist für den Winkel andere Wert NAN dann wird der Startvektor verwendet
        /// </summary>
        public double HolderClampOpenArea_EndAngle
        {
            get
            {
                // Falls back to the effective start angle, which may itself be the nesting
                // default, so with nothing stored both ends coincide. Example: a stored start of
                // 30 and no end gives an end of 30.
                double v = GetMeshData_Double(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle) ?? double.NaN;
                if( double.IsNaN(v))
                {
                    v = HolderClampOpenArea_StartAngle;
                }
                return v;
            }
            set
            {
                // NaN clears the entry, and the end then follows the start again.
                if (double.IsNaN(value))
                {
                    ClearMeshData(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle);
                    return;
                }
                SetMeshData_Double(HolderClampOpenArea_MarkPointsInMeshThatAreInAllowedOpenArea_MetaData_EndAngle, value);
            }
        }

        /// <summary>
        /// Returns null unless the nesting allows open-area definitions and this object's type is
        /// exactly Reconstruction, not a subclass. Otherwise it returns a toggle item followed by
        /// up to two angle sliders. The nullable argument filters the sliders: null yields both,
        /// false only the start slider, true only the end slider.
        /// </summary>
        public List<ToolStripItem> HolderClampOpenArea_ContextMenuCreateEntries(bool? restrictToIsStartPointThenFalseOrIsEndPointThenTrue)
        {
            if (this.Nesting.NestingClampHolderOpenAreaDefinitionAllowed && this.GetType() == typeof(Reconstruction))
            {
                List<ToolStripItem> allMenusToAdd = new List<ToolStripItem>();

                Reconstruction self = this;

                // The label shows the current state; the click handler flips the usage through the
                // nesting and then forces an immediate redraw.
                ToolStripMenuItem menuToogle = new ToolStripMenuItem(ConfigBase.Translation[self.HolderClampOpenAreaDefinitionUsedInReconstruction ? "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.ContextMenu.Enabled" : "Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions.ContextMenu.Disabled"], (Image)null, delegate(object sender, EventArgs args)
                {
                    if (self != null)
                    {
                        this.Nesting.SetHolderClampOpenAreaDefinitionUsedInReconstruction(self, !self.HolderClampOpenAreaDefinitionUsedInReconstruction, true, true, false);
                        self.Viewer.EnforceDrawNow();
                    }
                });

                // A bold font marks the toggle as the headline while the matching GUI mode is
                // active.
                if (this.Nesting.NestingGUIMode == NestingGUIMode.DefineHolderClampOpenAreaDefinitionOnReconstructions) menuToogle.Font = SolverenToolStripRenderer.DefaultMenuItemFontHeadlineBold;

                menuToogle.Image = ConfigBase.Icon.GetBitmap("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructions", true);
                menuToogle.ImageScaling = ToolStripItemImageScaling.None;
                menuToogle.Tag = self;
                menuToogle.Checked = self.HolderClampOpenAreaDefinitionUsedInReconstruction;

                allMenusToAdd.Add(menuToogle);

                menuToogle.Enabled = !this.IsPositionFixed && !(this.IsInCNCFile ?? false) && this.Nesting.NestingGUIMode != NestingGUIMode.ModifyFileObjects;  // Nur für Objekte die nicht in CNC sind und deren Position nicht fixiert ist

                for (int i=0;i<2;++i)
                {
                    // Start und Endmarke können separat außerhalb ihrer expliziten Unterpunkte aufgerufen werden um ggf. beim gesamten Adden im Kontextmenü dies jeweils zu ermöglichen
                    // Daher werden hier die gleichen Menüpunkte, jeweils für beide Marken erstellt aber mit Restriktion returned. In den Details ist es jeweils identity oder nicht. Refactoring der Sub-Kontextmenüs sehr schwierig.

                    bool forThisRestriction = (i == 0);

                    // Iteration 0 builds the start-angle slider and iteration 1 the end-angle
                    // slider. The start slider is skipped only when the argument is true, the end
                    // slider only when it is false.
                    if( !restrictToIsStartPointThenFalseOrIsEndPointThenTrue.HasValue || restrictToIsStartPointThenFalseOrIsEndPointThenTrue.Value != forThisRestriction)
                    {
                        ValueSliderForWindowsFormsToolStrip ctrlTxtBoxInfo = new ValueSliderForWindowsFormsToolStrip();

                        string auxPointOrEndText = forThisRestriction ? "StartPoint" : "EndPoint";

                        // The getters already apply their fallbacks, so dist is usually a number;
                        // a NaN is still handled below with a default of 0 and an empty slider
                        // value.
                        double dist = forThisRestriction ? HolderClampOpenArea_StartAngle : HolderClampOpenArea_EndAngle;

                        ctrlTxtBoxInfo.Description = ConfigBase.Translation["Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructionsContextMenuSlider." + auxPointOrEndText];
                        // The tooltip shows the angle rounded to whole degrees.
                        ctrlTxtBoxInfo.ToolTipText = ConfigBase.Translation.StringFormat("Nesting.NestingDefineHolderClampOpenAreaDefinitionOnReconstructionsContextMenuSlider." + auxPointOrEndText + ".ToolTip", Math.Round(dist, 0));
                        ctrlTxtBoxInfo.Unit = "°";
                        ctrlTxtBoxInfo.DefaultValue = double.IsNaN(dist) ? 0 : dist;
                        ctrlTxtBoxInfo.MinWidth = 250.0;
                        ctrlTxtBoxInfo.Width = 250;
                        ctrlTxtBoxInfo.Decimals = 0;
                        ctrlTxtBoxInfo.Tag = self;

                        // Und Wert
                        ctrlTxtBoxInfo.ConfigureSlider(0.0, 120.0, double.IsNaN(dist) ? (double?)null : (double?)dist, false, null, null);

                        // The slider range is set to 0 to 120 degrees. Objects in a CNC file,
                        // fixed reconstructions and the file-modification GUI mode get a disabled
                        // slider without a change handler.
                        if (this.IsInCNCFile == true || this is FixedReconstructions || this.Nesting.NestingGUIMode == NestingGUIMode.ModifyFileObjects)
                        {
                            ctrlTxtBoxInfo.IsEnabled = false;
                        }
                        else
                        {
                            ctrlTxtBoxInfo.ValueChanged += (sender, e) =>
                            {
                                // Cleared or NaN values are ignored, so clearing the slider never
                                // erases a stored angle.
                                if (e == null || e.NewValue == null || double.IsNaN(e.NewValue.Value)) return;

                                using (new HourGlassHolder())
                                {
                                    if (forThisRestriction)
                                    {
                                        double auxEndDist = self.HolderClampOpenArea_EndAngle;              // Muss zuerst ausgelesen werden wenn es NaN liefert weil Fallback, denn wenn beim Zugriff auf den Wert für Start direkt das EndAngle geändert würde wäre es bereits überschrieben
                                        self.HolderClampOpenArea_StartAngle = e.NewValue.Value;

                                        // Falls vorher auf Fallback gestanden hat den Fallbackwert immer noch nehmen, sonst kommt NaN zurück nachdem die Start Angle gesetzt wird und das wäre nicht wie erwartet
                                        if (!double.IsNaN(auxEndDist) && auxEndDist != self.HolderClampOpenArea_EndAngle)
                                        {
                                            // Writes the earlier end back only when setting the
                                            // start changed the end, which happens when the end
                                            // was following the start fallback; this keeps the old
                                            // end fixed. Example: start 30 with no end stored,
                                            // slider set to 50: the end reads 30 before and 50
                                            // after, so 30 is stored explicitly.
                                            self.HolderClampOpenArea_EndAngle = auxEndDist;
                                        }
                                    }
                                    else
                                    {
                                        self.HolderClampOpenArea_EndAngle = e.NewValue.Value;
                                    }
                                    
                                    self.Nesting.NestingInvalidateWrittenStatus();                        // Positionen könnten sich ändern
                                    // Called after the angle is written, so the recomputed
                                    // distance markers see the new value.
                                    self.UpdateDistanceMarkerStateForceUpdateSoon();                        // Precompute muss auch neu stattfinden damit die Marker neu berechnet werden
                                }
                            };
                        }
                        allMenusToAdd.Add(ctrlTxtBoxInfo);
                    }
                }

                return allMenusToAdd;
            }

            return null;
        }

        /// <summary>
        /// Event handler: a change of any nesting parameter refreshes the surface visualization
        /// mode.
        /// </summary>
        private void NestingParamChanged(object sender, EventArgs args)
        {
            UpdateSurfaceVisualizationModeIfNeeded(true);
        }

        /// <summary>
        /// True wenn ein Mockup-Zahn vorhanden ist, für den noch keine Margin-Präparation definiert wurde.
        /// 
        /// Liefert null wenn grundsätzlich keine ToothPartParts vorhanden sind
        /// </summary>
        public bool? IsManualMarginDefinitionPending
        {
            get
            {
                if (m_Parts == null || m_Parts.Count == 0) return null;                                         // Für vr ist typischer Weise nicht der Fall

                if (IsInCNCFile ?? false) return null;                                                          // Nichts prüfen bei Readonly Files

                if (DentalData.Config.ApplicationSettings.NestingMockupToothAllowed && DentalData.Config.ApplicationSettings.NestingMockupToothRequiresMargin)
                {
                    // Pending when at least one part has recoType 61 and no part has a non-empty
                    // margin point array under SubObject_MarginPreparation_<SubObjectID>. A margin
                    // stored for any part clears the flag for all. The property never returns
                    // false: every case that is not pending yields null.
                    if (m_Parts.Any(p => p.recoType == 61) && !m_Parts.Any(p => GetMeshData_PointArraySize("SubObject_MarginPreparation_" + p.SubObjectID) > 0))
                        return true;
                }

                return null;
            }
        }

        /// <summary>
        /// Owns an arrow marker, a text marker and an illumination handle. Update creates the
        /// markers lazily and shows or hides them, and Dispose releases all three. The illumination
        /// field is NonSerialized, so a deserialized marker holds none.
        /// </summary>
        [Serializable]
        public class NearToObjectMarker : IDisposable
        {
            [NonSerialized()] ViewerObject.IlluminationAcquiration acq;
            double minimumDistance;
            
            ArrowObject m_Arrow;
            TextObject m_Text;

            /// <summary>
            /// Each member is set to null after disposal, so a second call does nothing and a later
            /// Update would create new markers.
            /// </summary>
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
            /// All work is done by Update; with null or non-reconstruction objects the marker
            /// starts with no scene objects.
            /// </summary>
            public NearToObjectMarker(ObjectPartInfo firstObject, ObjectPartInfo secondObject, double minimumDistance)
            {
                Update(firstObject, secondObject, minimumDistance);
            }

            public void Update(ObjectPartInfo firstObject, ObjectPartInfo secondObject, double minimumDistance)
            {
                this.minimumDistance = minimumDistance;                

                // Null objects, or viewer objects that are not Reconstruction, return early and
                // leave existing markers and illumination as they are.
                if (firstObject == null || secondObject == null) return;

                Reconstruction rec1 = firstObject.ViewerObject as Reconstruction;
                Reconstruction rec2 = secondObject.ViewerObject as Reconstruction;
                if (rec1 == null || rec2 == null) return;

                Vec3 deltaVec = secondObject.LocationGlobal - firstObject.LocationGlobal;
                double dist = deltaVec.Length;

                // When a material block is involved, the vector is projected onto a plane built
                // from the machine Z axis before measuring. Two locations that differ only along
                // that axis project to nearly zero, and the distance is then raised above the
                // minimum so that no marker shows.
                if (rec1 is MaterialBlock || rec2 is MaterialBlock)
                {
                    // Hier muss der distance marker von der Z-Achse aus berechnet werden
                    deltaVec = new DentalBaseDotNet.CPlane(rec1.Nesting.MachineAxisZ, 0).projectVector(deltaVec);
                    dist = deltaVec.Length;
                    if (dist < 0.01) dist = minimumDistance + 1; // Setze wert auf einen Wert größer als min, da rohling parallel ausgerichtet ist zur z-Achse        
                }
                

                
                // Only a finite vector closer than minimumDistance shows the markers; otherwise
                // they are hidden but kept for reuse, and any illumination is released.
                if (!deltaVec.isNaN_Or_Infinity && dist < minimumDistance)
                {
                    Scene mainRecoViewer = rec1.Scene;
                    // Created once at the origin and repositioned below, so repeated updates reuse
                    // the same scene objects.
                    if (m_Arrow == null) m_Arrow = mainRecoViewer.AddArrowMarker(new Vec3(0, 0, 0), new Vec3(0, 0, 0), Color.Red);
                    if (m_Text == null) m_Text = mainRecoViewer.AddTextMarker(new Vec3(0, 0, 0), "", 1.5, Color.Red);                    

                    // The label sits midway between the two unprojected global locations, and the
                    // arrow runs from the first to the second.
                    Vec3 location = (firstObject.LocationGlobal + secondObject.LocationGlobal) * 0.5;

                    m_Text.Visible = true;
                    m_Arrow.Visible = true;
                    m_Text.Location = location;
                    m_Arrow.Start = firstObject.LocationGlobal;
                    m_Arrow.End = secondObject.LocationGlobal;

                    // der abstand soll farbig markiert sein. also rot für zu nah und grün für min dist erreicht.
                    Color color = DentalBaseNatives.FalseColor(minimumDistance - dist, 0, minimumDistance);

                    // The color comes from the false-color scale of minimumDistance - dist over
                    // 0..minimumDistance: a gap near zero maps to the top of the range, a gap just
                    // under the minimum to the bottom.
                    m_Arrow.SetColorDiffuseAndSpecular(color);
                    m_Arrow.LineThickness = 4;
                    m_Text.SetColorDiffuseAndSpecular(color);
                    
                    // The label shows dist rounded to two decimals, which is the projected value
                    // when a material block is involved.
                    m_Text.Text = Math.Round(dist, 2).ToString();

                    rec1.IlluminationColorBusyAdd = Color.Red;
                    // The previous acquisition is released before acquiring again, so at most one
                    // illumination is held per marker while the objects are too close.
                    if (acq != null) acq.Dispose();
                    acq = rec1.AcquireIllumination(ViewerObject.IlluminationAcquirationType.PaintSolid);
                }
                else
                {
                    if (m_Arrow != null) m_Arrow.Visible = false;
                    if (m_Text != null) m_Text.Visible = false;
                    if (acq != null)
                    {
                        acq.Dispose();
                        acq = null;
                    }
                }
            }
        }

        void ToggleVisualizeParts(object sender, EventArgs args)
        {
            VisualizeParts = !VisualizeParts;
        }

        private void OnCurrentMachineDefinitionChanged(object sender, EventArgs args)
        {
            UpdateSurfaceVisualizationModeIfNeeded(true);
        }

        /// <summary>
        /// Inverts VisualizeParts, the same effect as ToggleVisualizeParts.
        /// </summary>
        private void OnResetPartsVisible(object sender, EventArgs args)
        {
            VisualizeParts = !VisualizeParts;
        }
    }
}
