/*
 * Computes and applies viewer render effects for a nesting material block and the design objects
 * placed in it, all inside one static method. It first resolves the material type, color and
 * effect base names from the block descriptor, the optional color type and, failing those, the
 * teeth of a tooth part. It then loads up to two .renderEffect files, one for the block and one
 * for the constructions, trying specific paths before general ones. A shared local delegate
 * normalizes the mode, layer and color parameters of both effects before they are pushed to the
 * objects and to the GreenBody block update calls. Finally, a discrete_layers value is stored in
 * or reapplied from the caller's ref field.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Drawing;

using DentalConfig.MaterialDataset;
using DentalConfig;
using DentalBaseDotNetCSharp;
using DentalBaseDotNet;
using DentalData;
using static DentalData.Config;

namespace DentalNesting
{
    public partial class Nesting : IDisposable
    {
        #region static access
        /// <summary>
        /// objs is changed in place: objects can be removed from it and supports are appended to
        /// it, so the caller's list may differ afterwards. If objs is null when supports are given,
        /// a new local list is created, and the caller does not see it. The ref field
        /// _RenderEffect_discrete_layers carries a layer count from the first call that reads one
        /// into later calls.
        /// </summary>
        public static void UpdateRenderEffectsForViewerObjects(List<ViewerObject> objs, ViewerObject MaterialBlock, ViewerObject MaterialBlockMinusCollisionAreasOrNull, string MaterialDescriptor, MaterialBlockColorType mbct, List<Support> supports, ref double? _RenderEffect_discrete_layers, bool? overrideNestingRenderEffectsForConstructionsSupported, bool onlyVeryBasicCAMRendereffectsWithoutTruSmile = false, List<ViewerObject> CAMBlockAdditionalNeighboringReconstructions = null)
        {
            // When nesting render effects are globally off, nothing at all is changed, including
            // block opacity.
            if (!ApplicationSettings.NestingRenderEffectsSupported)
                return;
            ViewerObject MaterialBlockOrig = MaterialBlock;
            string MaterialRenderEffect = null;
            string MaterialRenderEffectDesign = null;
            string sMaterialColor = null;
            string MaterialType = null;
            int? ContourFileEmbossingFlag = null;
            // The descriptor comes from the provider by name. If the block object is itself a
            // MaterialBlock with the same descriptor name, its own descriptor instance is used
            // instead.
            MaterialBlockTypeDescriptor desc = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);
            if (MaterialBlock is MaterialBlock && string.Equals((MaterialBlock as MaterialBlock).MaterialDescriptor, MaterialDescriptor))
                desc = (MaterialBlock as MaterialBlock).MaterialDescriptorInstance;
            if (desc != null)
            {
                MaterialType = desc.MaterialType;
                sMaterialColor = desc.MaterialColor;
                MaterialRenderEffect = desc.MaterialRenderEffect;
                MaterialRenderEffectDesign = desc.MaterialRenderEffectDesign;
                ContourFileEmbossingFlag = desc.ContourFileEmbossingFlag;
            }
            // The color type always replaces the descriptor's color, but it only fills effect
            // names the descriptor left empty. Example: descriptor effect "X" with color "A1", and
            // color type effect "Y" with color "B2", give effect "X" and color "B2".
            if (mbct != null)
            {
                sMaterialColor = mbct.ColorName;
                if (string.IsNullOrEmpty(MaterialRenderEffect))
                    MaterialRenderEffect = mbct.MaterialRenderEffect;
                if (string.IsNullOrEmpty(MaterialRenderEffectDesign))
                    MaterialRenderEffectDesign = mbct.MaterialRenderEffectDesign;
            }

            ToothPart tp = MaterialBlock as ToothPart;
            // The color comes from a tooth part only when no other source gave one and all its
            // teeth share a single non-blank color name. Example: all teeth "A2" gives "ColorA2".
            // Mixed names leave it null, so the file lookup only tries uncolored names.
            if (tp != null && sMaterialColor == null)
            {
                List<string> teethcolors = tp.Teeth.Select(t => t.ToothColorRenderEffectName).Distinct().ToList();
                if (teethcolors.Count == 1 && !string.IsNullOrWhiteSpace(teethcolors[0]))
                    sMaterialColor = "Color" + teethcolors[0];
            }
            // An explicit override of true, with a block effect but no design effect, selects the
            // configured default design effect so the constructions still get one.
            if (string.IsNullOrWhiteSpace(MaterialRenderEffectDesign) && overrideNestingRenderEffectsForConstructionsSupported.GetValueOrDefault(false) && !string.IsNullOrEmpty(MaterialRenderEffect))
                MaterialRenderEffectDesign = ApplicationSettings.NestingCAMDesignDefaultRenderEffectName;

            // begin CAM_BLOCK specific hack
            bool RenderEffectsForConstructionsSupported = ApplicationSettings.NestingRenderEffectsForConstructionsSupported;
            // A non-null override replaces the global setting for the rest of the method. It
            // governs whether the design pass runs and the replacement test below.
            if (overrideNestingRenderEffectsForConstructionsSupported.HasValue)
                RenderEffectsForConstructionsSupported = overrideNestingRenderEffectsForConstructionsSupported.Value;

            bool enforceZeroLayers = false;
            bool camBlockRendeffectpartReplcatesTruSmile = false;
            // Replacement is chosen when constructions are enabled here but either disabled
            // globally (so only the override enabled them) or the only-very-basic flag is set. The
            // loaded design file must then report the name CAM_SHD, and layers are collapsed to a
            // single one.
            if (!string.IsNullOrEmpty(MaterialRenderEffectDesign) && RenderEffectsForConstructionsSupported && (!ApplicationSettings.NestingRenderEffectsForConstructionsSupported || onlyVeryBasicCAMRendereffectsWithoutTruSmile))
            {
                // replace re for design outside of the part bounds by re CAM_SHD which is customized to visualize just that. But place it on the fixed reconstructions (not on the smy cut part or bridge in progress
                camBlockRendeffectpartReplcatesTruSmile = true;
                MaterialRenderEffectDesign = "CAMDesignDefault";   // this is the default for the viewer matching what also TruSmile uses
                enforceZeroLayers = true;
            }

            // In only-very-basic mode the block base name is forced. During loading, only files
            // whose effect name is CAM_BLOCK or GLASS are then accepted for the block.
            if (!string.IsNullOrEmpty(MaterialRenderEffect) && onlyVeryBasicCAMRendereffectsWithoutTruSmile)
            {
                // force to use our simply CAM_Default render effect shader
                MaterialRenderEffect = "CAMDefault";
                enforceZeroLayers = true;
            }
            // end CAM_BLOCK specific hack

            int? modeFromGeometryTypeFor_CAM_BLOCK = null;
            // The geometry mode replaces an effect's own positive mode other than 1, 2 or 6 inside
            // the normalizer. Geometry types not listed here leave it null, so the file's mode
            // stays. Cuboidal drops to 0 when layers are collapsed.
            if (desc != null)
            {
                switch (desc.GeometryType)
                {
                    case MaterialBlockGeometryType.ContourFile:
                        modeFromGeometryTypeFor_CAM_BLOCK = 5;    //ContourFile, 2x Microcone for surface detection (std mode)  
                        break;
                    case MaterialBlockGeometryType.FixedFile:
                    case MaterialBlockGeometryType.Blank_3In1:
                    case MaterialBlockGeometryType.Triple_D_4_Pins:
                    case MaterialBlockGeometryType.Triple_D_8_Pins:
                    case MaterialBlockGeometryType.Triple_D_10_Pins:
                    case MaterialBlockGeometryType.ContourFile_IliswAsIs:
                    case MaterialBlockGeometryType.FlatFileFromPCM:
                        modeFromGeometryTypeFor_CAM_BLOCK = 4;    //FixedFile, 32x Nanocones on inner surfaces, 32x grid on outer surface   (detailed mode)
                        break;
                    case MaterialBlockGeometryType.Cuboidal:
                        if (enforceZeroLayers)
                            modeFromGeometryTypeFor_CAM_BLOCK = 0;
                        else
                            modeFromGeometryTypeFor_CAM_BLOCK = 3;    //FixedFile, open mode not detectable (just 2 simple layers for preview view from cam block template)
                        break;
                }
            }

            // These two slots are filled by the passes below: the design pass fills the
            // constructions slot, and the block pass fills the block slot. Either one stays null
            // if no file is accepted.
            DentalConfig.RenderEffectSettings.RenderEffectSettings reRenderEffectsForConstructions = null;
            DentalConfig.RenderEffectSettings.RenderEffectSettings reMaterialBlockRE = null;
            // Pass 0 loads the block effect and pass 1 the design effect. Pass 1 is skipped when
            // constructions are disabled or when there are no objects to apply it to.
            foreach (int re_part in new int[] { 0, 1 })
            {
                string MaterialRenderEffect_base = (re_part == 1) ? MaterialRenderEffectDesign : MaterialRenderEffect;
                if (string.IsNullOrEmpty(MaterialRenderEffect_base))
                    continue;
                if (re_part == 1 && !RenderEffectsForConstructionsSupported)
                    continue;
                if (re_part == 1 && (objs == null || objs.Count == 0))
                    continue;

                bool found = false;
                // Candidates run from most to least specific. The material-type subfolder comes
                // before the root folder, and in each, "<base>_<color>" comes before "<base>".
                // Example: type "T", color "A2", base "B" tries T\B_A2, T\B, B_A2, then B. The
                // first accepted file ends both loops.
                for (int rel = !string.IsNullOrEmpty(MaterialType) ? 1 : 0; rel >= 0; rel--)
                {
                    string reBlockPath = ApplicationSettings.RenderEffectsDir;
                    if (rel != 0)
                        reBlockPath = reBlockPath + "\\" + MaterialType;
                    for (int rel2 = !string.IsNullOrEmpty(sMaterialColor) ? 1 : 0; rel2 >= 0; rel2--)
                    {
                        string sreBlockRE = MaterialRenderEffect_base;
                        if (rel2 != 0)
                            sreBlockRE += "_" + sMaterialColor;

                        string reBlockRE = reBlockPath + "\\" + sreBlockRE + ".renderEffect";
                        try
                        {
                            // An error while checking the file counts the same as a missing file,
                            // and the search moves to the next candidate.
                            if (!System.IO.File.Exists(reBlockRE))
                                continue;
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        try
                        {
                            // A null load is turned into an exception so it reaches the
                            // invalid-file message. A file that loads but has an unaccepted effect
                            // name is skipped silently, and the search goes on.
                            var re = DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(reBlockRE);
                            if (re == null)
                                throw new Exception("RenderEffectSettings.Load returned null");
                            if (re_part == 1)
                            {
                                if (camBlockRendeffectpartReplcatesTruSmile && !string.Equals(re.RenderEffectName, "CAM_SHD", StringComparison.InvariantCultureIgnoreCase))
                                    continue;
                                reRenderEffectsForConstructions = re;
                            }
                            else
                            {
                                if (onlyVeryBasicCAMRendereffectsWithoutTruSmile && !string.Equals(re.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase) && !string.Equals(re.RenderEffectName, "GLASS", StringComparison.InvariantCultureIgnoreCase))
                                    continue;
                                reMaterialBlockRE = re;
                            }
                            found = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            // After the message, the remaining candidates are still tried, so an
                            // invalid specific file can still be followed by a valid general one.
                            DentalConfig.ExoMessageBox.Show("Invalid Render effect file EffectBaseName=" + MaterialRenderEffect_base + " defined in nestingmaterialblocktypes.xml for block " + (desc != null ? desc.MaterialDescriptor : MaterialDescriptor) + ". " + DentalConfig.Utils.ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
                            continue;
                        }
                    }
                    if (found)
                        break;
                }
                // The missing message appears at most once per pass. The method then carries on
                // with that slot left null.
                if (!found)
                    DentalConfig.ExoMessageBox.Show("Missing Nesting Render effect EffectBaseName=" + MaterialRenderEffect_base + " defined in nestingmaterialblocktypes.xml for block " + (desc != null ? desc.MaterialDescriptor : MaterialDescriptor));
            }

            // This collects the objects whose discrete_layers are reconciled at the end. The block
            // and objs can be added by both branches, so entries may repeat.
            List<ViewerObject> refreshObjects = new List<ViewerObject>();
            // Any block effect name other than CAM_BLOCK or GLASS (ignoring case) is renamed, so
            // the block always uses one of those shaders. Descriptor settings and then color-type
            // settings are layered on top. The color-type overlay is skipped when it is the very
            // same settings object as the descriptor's.
            if (reMaterialBlockRE != null)
            {
                // adjust RE for CAM Viewer and Nesting for ProductionBlankProcessor ... this dirty hack is done in this way, because the FDNLoaderFile classes are usually also used in other processes, especiallly in constructions, where the CAM_BlockColoring must not happen

                // 20210601 - changed to defaulting it to CAM_BLOCK in the xml as this is the default material renedering for finish as well. later also the re_reference wax and pmma can be set for dentures
                if (string.IsNullOrEmpty(reMaterialBlockRE.RenderEffectName) || (!string.Equals(reMaterialBlockRE.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(reMaterialBlockRE.RenderEffectName, "GLASS", StringComparison.InvariantCultureIgnoreCase)))
                {
                    reMaterialBlockRE.RenderEffectName = "CAM_Block";
                }
                // and push this customized RE on the material block already in the material block render effect creation
                if (desc != null && desc.MaterialRenderEffectSettings != null)
                    reMaterialBlockRE.OverrideSettingsFrom(desc.MaterialRenderEffectSettings, null, true);
                if (mbct != null && mbct.MaterialRenderEffectSettings != null && (desc == null || desc.MaterialRenderEffectSettings != mbct.MaterialRenderEffectSettings))
                    reMaterialBlockRE.OverrideSettingsFrom(mbct.MaterialRenderEffectSettings, null, true);

            }
            // This normalizer is shared by the constructions effect and the block effect and
            // changes the effect passed to it in place. It removes any double-typed "mode" and
            // ensures int parameters singleLayerOnlyHint and forceRefresh exist, with forceRefresh
            // always set to 1. It then either collapses the layers to one or reconciles
            // layer_boundaries with layer_colors. A missing int "mode" is stood in by a detached
            // parameter of value 0, so mode changes then do not reach the effect.
            System.Action<DentalConfig.RenderEffectSettings.RenderEffectSettings> fixupCAMVisualizationForAllConstructions = (se) =>
            {
                // ints
                se.DoubleParameters.RemoveAll(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));
                var moderev = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));
                if (moderev == null)
                {
                    moderev = new DentalConfig.IntParameter();
                    moderev.TypedValue = 0;
                }
                // Modes 1, 2 and 6 are kept, except in only-very-basic mode, where they become 0.
                // Any other positive mode takes the geometry mode when one is known. Example: file
                // mode 3 on a FixedFile block becomes 4.
                if (moderev.TypedValue > 0)
                {
                    if (moderev.TypedValue < 0)
                    {
                        moderev.TypedValue = 0; // make sure we don't have random numbers
                    }
                    else if (moderev.TypedValue == 1 || moderev.TypedValue == 2 || moderev.TypedValue == 6)   // 1 = colored , 2 =  costume colored
                    {
                        if (onlyVeryBasicCAMRendereffectsWithoutTruSmile)
                            moderev.TypedValue = 0; // just use mode 0
                    }
                    else
                    {
                        if (modeFromGeometryTypeFor_CAM_BLOCK != null)
                            moderev.TypedValue = modeFromGeometryTypeFor_CAM_BLOCK.Value;
                    }
                }

                // A newly created hint starts at its default value. Every exit path below then
                // sets it explicitly.
                var singleLayerOnlyHint = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "singleLayerOnlyHint", StringComparison.InvariantCultureIgnoreCase));
                if (singleLayerOnlyHint == null)
                {
                    se.IntParameters.Add(singleLayerOnlyHint = new IntParameter());
                    singleLayerOnlyHint.ShortName = "singleLayerOnlyHint";
                }
                var forceRefreshRev = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "forceRefresh", StringComparison.InvariantCultureIgnoreCase));
                if (forceRefreshRev == null)
                {
                    se.IntParameters.Add(forceRefreshRev = new IntParameter());
                    forceRefreshRev.ShortName = "forceRefresh";
                }
                forceRefreshRev.TypedValue = 1;

                // lists
                if ((enforceZeroLayers))
                {
                    // Collapse path: every layer_boundaries list becomes [1]. Every layer_colors
                    // list drops its first half (rounded down) and then keeps only its first
                    // remaining entry. Example: 6 colors keep the 4th, 1 color keeps it, and an
                    // empty list stays empty. Mode falls to 0 if either parameter kind is absent.
                    var dls = se.DoubleListParameters.FindAll(p => string.Equals(p.ShortName, "layer_boundaries", StringComparison.InvariantCultureIgnoreCase));
                    foreach (var dl in dls)
                    {
                        dl.values.Clear();
                        dl.values.Add(1);
                    }

                    var dls2 = se.ColorListParameters.FindAll(p => string.Equals(p.ShortName, "layer_colors", StringComparison.InvariantCultureIgnoreCase));
                    foreach (var dl2 in dls2)
                    {
                        int htm2l = dl2.htmlColors.Count / 2;
                        dl2.htmlColors.RemoveRange(0, htm2l);
                        if (dl2.htmlColors.Count > 0)
                            dl2.htmlColors.RemoveRange(1, dl2.htmlColors.Count - 1);
                    }

                    if (dls.Count == 0 || dls2.Count == 0)
                        moderev.TypedValue = 0;    // for this hack we have to have a camreg with these 2 extra parameters

                    singleLayerOnlyHint.TypedValue = 1;
                    return;
                }

                // Modes 3 to 5 need layer lists, so any missing boundary or color parameter is
                // created before counts are reconciled.
                if (moderev.TypedValue >= 3 && moderev.TypedValue <= 5)   //3=CAMDesign(MaxBoundingBox), 4 detailed = nanocones, 5 contourfile = microcones for receiving surface detection
                {
                    singleLayerOnlyHint.TypedValue = 0;

                    var re_layer_boundaries = se.DoubleListParameters.FirstOrDefault(p => string.Equals(p.ShortName, "layer_boundaries", StringComparison.InvariantCultureIgnoreCase));
                    if (re_layer_boundaries == null)
                    {
                        se.DoubleListParameters.Add(re_layer_boundaries = new DentalConfig.DoubleListParameter());
                    }
                    if (re_layer_boundaries.values == null)
                        re_layer_boundaries.values = new List<double>();

                    var re_colors = se.ColorListParameters.FirstOrDefault(p => string.Equals(p.ShortName, "layer_colors", StringComparison.InvariantCultureIgnoreCase));
                    if (re_colors == null)
                    {
                        se.ColorListParameters.Add(re_colors = new DentalConfig.ColorListParameter());
                    }
                    // prepare some color with 1 layer only (we look for their base color from mbct or desc )
                    Color col = Color.HotPink;
                    bool fallbackToHotPink = false;

                    // Colors that are missing, empty, or a single black entry count as undefined.
                    // They are replaced by one hot-pink entry, and the flag allows the Color2D
                    // fallbacks further down.
                    if (re_colors.colors == null || re_colors.colors.Count == 0 || (re_colors.colors.Count <= 1 && re_colors.colors[0].R == 0 && re_colors.colors[0].G == 0 && re_colors.colors[0].B == 0))
                    {
                        // fix missing colors definition
                        fallbackToHotPink = true;
                        re_colors.colors = new List<System.Drawing.Color>() { col };
                    }

                    // Counts that already differ by exactly one are left alone. Otherwise the
                    // longer list is cut to the length of the shorter one. Example: 4 colors and 2
                    // boundaries leave 2 of each, and 1 color with 3 boundaries leaves 1 of each.
                    if (re_colors.colors.Count > re_layer_boundaries.values.Count + 1)
                    {
                        re_colors.colors.RemoveRange(re_layer_boundaries.values.Count, re_colors.colors.Count - re_layer_boundaries.values.Count);
                    }
                    else if (re_colors.colors.Count < re_layer_boundaries.values.Count + 1)
                    {
                        re_layer_boundaries.values.RemoveRange(re_colors.colors.Count, re_layer_boundaries.values.Count - re_colors.colors.Count);
                    }

                    // One color or fewer means a single-layer display, so a base color is searched
                    // in order. First comes the color type's RenderEffectColor: a "#" value is
                    // parsed as HTML, and a name is looked up as MaterialColor.<name> and then
                    // ToothColor.<name> when the color-XML fallback is on. Next comes its Color2D,
                    // only after the hot-pink fallback and when that setting is on. The same two
                    // steps are then tried on the descriptor.
                    if (re_colors.colors == null || re_colors.colors.Count <= 1)
                    {
                        // get color from material block descriptor

                        bool coldefined = false;
                        if (mbct != null && !string.IsNullOrWhiteSpace(mbct.RenderEffectColor))
                        {
                            string mbcname = mbct.RenderEffectColor;
                            if (mbct.RenderEffectColor.StartsWith("#"))
                            {
                                col = ColorTranslator.FromHtml(mbct.RenderEffectColor);
                                coldefined = true;
                            }
                            else if (ApplicationSettings.NestingRenderEffectColorFallbackToColorXml)
                            {
                                if (ColorParams.TryGetColor("MaterialColor." + mbcname, out col) || ColorParams.TryGetColor("ToothColor." + mbcname, out col))
                                    coldefined = true;
                            }
                        }
                        if (!coldefined && fallbackToHotPink && mbct != null && !string.IsNullOrWhiteSpace(mbct.Color2D) && ApplicationSettings.NestingRenderEffectColorFallbackToColor2D)
                        {
                            col = ColorTranslator.FromHtml(mbct.Color2D);
                            coldefined = true;
                        }

                        if (!coldefined)
                        {
                            if (desc != null && !string.IsNullOrWhiteSpace(desc.RenderEffectColor))
                            {
                                string mbcname = desc.RenderEffectColor;
                                if (desc.RenderEffectColor.StartsWith("#"))
                                {
                                    col = ColorTranslator.FromHtml(desc.RenderEffectColor);
                                    coldefined = true;
                                }
                                else if (ApplicationSettings.NestingRenderEffectColorFallbackToColorXml)
                                {
                                    if (ColorParams.TryGetColor("MaterialColor." + mbcname, out col) || ColorParams.TryGetColor("ToothColor." + mbcname, out col))
                                        coldefined = true;
                                }
                            }
                            if (!coldefined && fallbackToHotPink && desc != null && !string.IsNullOrWhiteSpace(desc.Color2D) && ApplicationSettings.NestingRenderEffectColorFallbackToColor2D)
                            {
                                col = ColorTranslator.FromHtml(desc.Color2D);
                                coldefined = true;
                            }
                        }

                        // Slot 0 is overwritten only when a color was found or hot pink was
                        // inserted. Otherwise a single color loaded from the file is kept.
                        if (coldefined || fallbackToHotPink)
                            re_colors.SetColor(0, col);
                        singleLayerOnlyHint.TypedValue = 1;
                        return;
                    }
                }
                else
                {
                    // Modes outside 3 to 5, including 0, keep the layer lists as loaded and are
                    // marked multi-layer.
                    singleLayerOnlyHint.TypedValue = 0;
                }
                return;
            };
            // The design effect gets the same descriptor and color-type overlays as the block.
            // Then it takes the block effect's settings, minus layer colors and boundaries, so the
            // constructions follow the block's mode. When its own mode is absent or 6, the mode is
            // kept too.
            if (reRenderEffectsForConstructions != null)
            {
                var rec = reRenderEffectsForConstructions;
                Trace.WriteLine("Nesting.MaterialRenderEffectDesign=" + MaterialRenderEffectDesign + " with RE=" + rec.RenderEffectName + " for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : objs.Count.ToString()) + " ...");
                if (desc.MaterialRenderEffectSettings != null)
                    rec.OverrideSettingsFrom(desc.MaterialRenderEffectSettings, null, true);
                if (mbct != null && mbct.MaterialRenderEffectSettings != null && desc.MaterialRenderEffectSettings != mbct.MaterialRenderEffectSettings)
                    rec.OverrideSettingsFrom(mbct.MaterialRenderEffectSettings, null, true);

                if (reMaterialBlockRE != null)
                {
                    HashSet<string> shortnamesBlacklist = new HashSet<string>() { "layer_colors", "layer_boundaries" };
                    var camBlockModeParam = rec.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));
                    if (camBlockModeParam == null || camBlockModeParam.TypedValue == 6)  // only research in or 3D clinical print sanding 
                        shortnamesBlacklist.Add("mode");
                    rec.OverrideSettingsFrom(reMaterialBlockRE, false, true, shortnamesBlacklist); // do not overwrite the color and layers of the block, but do overwrite the mode from the camreginfo itself (e.g. detailed mode)
                }

                // A design effect named CAM_BLOCK (ignoring case) is switched to the CAM_SHD
                // shader before normalization.
                if (string.Equals(rec.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase))
                {
                    // use the cam_block shader hack instead
                    rec.RenderEffectName = "CAM_SHD";
                }

                // Normalization runs after all overlays, so mode and layer fixes act on the merged
                // values.
                fixupCAMVisualizationForAllConstructions(rec);

                var objs1 = new List<ViewerObject>();
                var objs2 = new List<ViewerObject>();
                // The loop iterates over a copy because objects can be removed from objs inside
                // it.
                foreach (var o in objs.ToList())
                {
                    try
                    {
                        if (o is Reconstruction recon)
                        {
                            // With the clamp-holder disable setting on, such a reconstruction
                            // loses its effect and leaves objs, so later steps skip it. Otherwise
                            // use_aux_textures is set on the shared effect, which also reaches
                            // every object handled after this one.
                            if (recon.HolderClampOpenArea_VisualizeAreasIsActive)
                            {
                                if (ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile)
                                {
                                    // remove re
                                    o.SetRenderEffect(null);
                                    objs.Remove(o);
                                    continue;
                                }
                                var use_aux_textures_rev = rec.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "use_aux_textures", StringComparison.InvariantCultureIgnoreCase));
                                if (use_aux_textures_rev == null)
                                    rec.IntParameters.Add(use_aux_textures_rev = new IntParameter() { ShortName = "use_aux_textures", TypedValue = 1 });
                                else
                                    use_aux_textures_rev.TypedValue = 1;
                            }
                            // Reconstructions not yet in a CNC file and not position-fixed, plus
                            // all non-reconstruction objects, go into the first group. Fixed ones,
                            // those in a CNC file, and FixedReconstructions go into the second.
                            // Each group gets its own block update below.
                            if (!(recon is FixedReconstructions))
                            {
                                if (recon.IsInCNCFile != true && recon.IsPositionFixed == false)
                                    objs1.Add(recon);
                                else
                                    objs2.Add(o);
                            }
                            else
                            {
                                objs2.Add(o);
                            }
                        }
                        else
                        {
                            objs1.Add(o);
                        }

                        RetVal rv;
                        // A failure on one object is reported and the loop continues with the
                        // rest.
                        rv = DentalBaseDotNetCSharp.RenderEffectSettingsHelper.SetRenderEffectSettings(o, rec, false);
                        Trace.WriteLine("Nesting.MaterialRenderEffectDesign for obj :" + o.ToString() + " , rv=" + rv.ToString());
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new Exception("Nesting.SetRenderEffectSettings crashed for: " + MaterialRenderEffectDesign, ex));
                    }
                }
                if (MaterialBlock != null)
                    refreshObjects.Add(MaterialBlock);
                if (objs != null)
                    refreshObjects.AddRange(objs);

                {
                    // The first group is passed the configured texture width and the second group
                    // width 0. Both calls use the same block and the same optional
                    // collision-reduced block.
                    var rv = DentalBaseDotNet.GreenBody.UpdateConstructionRenderEffectMaterialBlock(MaterialBlock, MaterialBlockMinusCollisionAreasOrNull, objs1, null, ApplicationSettings.NestingRenderEffectSHDVisualizeOutsideForArbitraryBlankShapesTexWidth);
                    {
                        var rv2 = DentalBaseDotNet.GreenBody.UpdateConstructionRenderEffectMaterialBlock(MaterialBlock, MaterialBlockMinusCollisionAreasOrNull, objs2, null, 0);
                        Trace.WriteLine("Nesting.UpdateConstructionRenderEffectMaterialBlock for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : objs.Count.ToString()) + " , rv=" + rv.ToString() + "," + rv2.ToString());
                    }
                }

            }
            // Supports are appended after the design pass, so they get no design effect. They
            // still take part in the block update and the final refresh below.
            if (supports != null)
            {
                if (objs == null)
                    objs = new List<ViewerObject>();
                objs.AddRange(supports.Cast<ViewerObject>());
            }
            // NaN means no opacity is configured, so the block keeps its current value.
            if (desc != null && !double.IsNaN(desc.MaterialBlockRenderEffectOpacity))
            {
                MaterialBlock.Opacity = desc.MaterialBlockRenderEffectOpacity;
            }
            // old render effect access for the CAM_BLOCK
            if (reMaterialBlockRE != null)
            {

                // Begin CAM_Block Hack to visualize the various cam_block geometry types
                var rec = reMaterialBlockRE;
                // The block effect is normalized with the same delegate, then applied to the block
                // and, if given, to its collision-reduced copy. An exception is only reported.
                Trace.WriteLine("Nesting.MaterialRenderEffect=" + MaterialRenderEffect + " with RE=" + rec.RenderEffectName + " for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : (objs != null ? objs.Count : 0).ToString()) + " ...");
                fixupCAMVisualizationForAllConstructions(rec);

                try
                {
                    var rv = DentalBaseDotNetCSharp.RenderEffectSettingsHelper.SetRenderEffectSettings(MaterialBlock, rec, false);

                    if (MaterialBlockMinusCollisionAreasOrNull != null)
                    {
                        // apply also to the material block minus collision areas direcly
                        DentalBaseDotNetCSharp.RenderEffectSettingsHelper.SetRenderEffectSettings(MaterialBlockMinusCollisionAreasOrNull, rec, false);
                    }

                    Trace.WriteLine("Nesting.MaterialRenderEffect for obj :" + MaterialBlock.ToString() + " , rv=" + rv.ToString());
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Nesting.SetRenderEffectSettings crashed for: " + MaterialRenderEffect, ex));
                }

                var mbrv = MaterialBlock;
                double v = 0;
                // Under replacement, the block's own discrete_layers is zeroed, but only if the
                // effect defines a non-NaN value.
                if (mbrv.GetRenderEffectParameter("discrete_layers", out v) && !double.IsNaN(v))
                {
                    if (camBlockRendeffectpartReplcatesTruSmile)
                    {
                        // disable the layers for the outside of the material block if there is a design render effect on top
                        mbrv.SetRenderEffectParameter("discrete_layers", 0);
                    }
                }

                if (MaterialBlock != null)
                    refreshObjects.Add(MaterialBlock);
                if (objs != null)
                    refreshObjects.AddRange(objs);

                /// add fixes for the surrounding objects in mode 5 (surface detect mode), like rescaling of normal displacement invisible again for a much bigger block
                List<ViewerObject> refreshObjectsCamBlockreconstructions = objs;
                // Neighboring reconstructions are merged only for the block update, not into the
                // refresh list. Union drops duplicates and may produce a new list.
                if (CAMBlockAdditionalNeighboringReconstructions != null && CAMBlockAdditionalNeighboringReconstructions.Count > 0)
                {
                    if (refreshObjectsCamBlockreconstructions == null)
                        refreshObjectsCamBlockreconstructions = CAMBlockAdditionalNeighboringReconstructions;
                    else
                        refreshObjectsCamBlockreconstructions = refreshObjectsCamBlockreconstructions.Union(CAMBlockAdditionalNeighboringReconstructions).ToList();
                }
                // The embossing flag comes from the descriptor and is null when there is none.
                RetVal rverr = DentalBaseDotNet.GreenBody.UpdateCAMBlockRenderEffect(MaterialBlock, refreshObjectsCamBlockreconstructions, null, ContourFileEmbossingFlag);
                Trace.WriteLine("Nesting.UpdateCAMBlockRenderEffect for objs:" + (refreshObjectsCamBlockreconstructions != null && refreshObjectsCamBlockreconstructions.Count == 1 ? refreshObjectsCamBlockreconstructions[0].ToString() : (refreshObjectsCamBlockreconstructions != null ? refreshObjectsCamBlockreconstructions.Count : 0).ToString()) + " , rv=" + rverr.ToString());

                // end CAM_Block mode visualization Hack
            }

            // The reconciliation considers objects with an enabled, named effect that reads a
            // non-NaN discrete_layers. Under replacement the value is set to 0. Otherwise the
            // block gets the configured opacity override, and the first value read is stored in
            // the ref field; objects read after that, in this call or later calls, are set to the
            // stored value. Example: with the field null, the block reads 4 and stores it, and a
            // later object reading 2 is set to 4.
            if (refreshObjects != null && refreshObjects.Count > 0)
            {
                foreach (var ro in refreshObjects)
                {
                    if (ro.RenderEffectEnabled && !string.IsNullOrEmpty(ro.RenderEffectName))
                    {
                        double v = 0;
                        if (ro.GetRenderEffectParameter("discrete_layers", out v) && !double.IsNaN(v))
                        {
                            if (camBlockRendeffectpartReplcatesTruSmile)
                            {
                                // disable the layers for the outside of the material block if there is a design render effect on top
                                ro.SetRenderEffectParameter("discrete_layers", 0);
                            }
                            else
                            {
                                if (ro == MaterialBlock && !double.IsNaN(ApplicationSettings.ProductionBlankProcessorOverrideOpacityFactorNesting))
                                    ro.SetRenderEffectParameter("opacityfactor", ApplicationSettings.ProductionBlankProcessorOverrideOpacityFactorNesting);
                                if (!_RenderEffect_discrete_layers.HasValue || double.IsNaN(_RenderEffect_discrete_layers.Value))
                                    _RenderEffect_discrete_layers = v;
                                else
                                    ro.SetRenderEffectParameter("discrete_layers", _RenderEffect_discrete_layers.Value);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
