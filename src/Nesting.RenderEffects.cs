/*
 * Resolves which render effect files apply to a nesting material block and its constructions,
 * loads them, and pushes the adjusted settings onto the viewer objects. A single static method
 * first works out a material type, a color and a material and design effect name from the block's
 * descriptor, an optional color type and, for tooth parts, the teeth's shared color. It then
 * probes the render effects directory for a material file and a design file. Both loaded settings
 * go through a shared lambda that normalises mode, layer boundaries and layer colors. The design
 * (CAM shader) settings go onto the constructions and the material settings onto the block. A last
 * pass aligns the discrete_layers parameter of every touched object with a value carried across
 * calls through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;
using DentalConfig;
using System.Diagnostics;
using System.Drawing;
using DentalConfig.RenderEffectSettings;
using DentalBaseDotNetCSharp;
using DentalData;
using DentalHelperLib;
using DentalConfig.Utils;
using System.IO;
using static DentalData.Config;

namespace DentalNesting
{
    public partial class Nesting : IDisposable, INesting
    {
        #region Rendereffect-Stuff
        /// <summary>
        /// Updates the render effects for the objs
        /// </summary>
        /// <param name="objs"></param>
        /// <param name="MaterialBlock"></param>
        public static void UpdateRenderEffectsForViewerObjects(List<ViewerObject> objs, ViewerObject MaterialBlock, ViewerObject MaterialBlockMinusCollisionAreasOrNull
            , string MaterialDescriptor, MaterialBlockColorType mbct, List<Support> supports
            , ref double? _RenderEffect_discrete_layers, bool? overrideNestingRenderEffectsForConstructionsSupported
            , bool onlyVeryBasicCAMRendereffectsWithoutTruSmile = false
            , List<ViewerObject> CAMBlockAdditionalNeighboringReconstructions = null)
        {
            // Nothing at all is changed when the application disables nesting render effects, not
            // even the objs list or the ref value.
            if (!ApplicationSettings.NestingRenderEffectsSupported)
                return;
            // MainObj receives the material effect, opacity, outline and the opacity factor
            // override, while objs receive the design effect.
            ViewerObject MainObj = MaterialBlock;

            // These five values are filled from the descriptor first and then partly from the
            // color type; null means unset.
            string MaterialRenderEffect = null;
            string MaterialRenderEffectDesign = null;
            String MaterialProductionRenderEffectColor = null;
            String MaterialProductionRenderEffectMaterialType = null;
            // FEATURE #53226: Shapes (WHITEOPAL)
            int? ContourFileEmbossingFlag = null;

            // FEATURE #71760: NESTINGKERNEL MATERIALBLOCK VARIANTS (2025)
            MaterialBlockTypeDescriptor MaterialDescInstance = MaterialBlockTypeProvider.GetMaterialDescriptorByName(MaterialDescriptor);
            // A block that already carries the same descriptor name uses its own descriptor
            // instance instead of the provider lookup, so per-block descriptor data wins over the
            // shared definition.
            if (MaterialBlock is MaterialBlock && string.Equals((MaterialBlock as MaterialBlock).MaterialDescriptor, MaterialDescriptor))
                MaterialDescInstance = (MaterialBlock as MaterialBlock).MaterialDescriptorInstance;
            if (MaterialDescInstance != null)
            {
                MaterialProductionRenderEffectMaterialType = MaterialDescInstance.MaterialType;
                MaterialProductionRenderEffectColor = MaterialDescInstance.MaterialColor;
                MaterialRenderEffect = MaterialDescInstance.MaterialRenderEffect;
                MaterialRenderEffectDesign = MaterialDescInstance.MaterialRenderEffectDesign;
                ContourFileEmbossingFlag = MaterialDescInstance.ContourFileEmbossingFlag;
            }
            // The color type's color name replaces the descriptor color even when one was set, but
            // its effect names only fill names the descriptor left empty.
            if (mbct != null)
            {
                MaterialProductionRenderEffectColor = mbct.ColorName;
                if (string.IsNullOrEmpty(MaterialRenderEffect))
                    MaterialRenderEffect = mbct.MaterialRenderEffect;
                if (string.IsNullOrEmpty(MaterialRenderEffectDesign))
                    MaterialRenderEffectDesign = mbct.MaterialRenderEffectDesign;
            }

            var tp = MaterialBlock as ToothPart; 
            // Runs only when neither the descriptor nor the color type gave a color.
            if (tp != null && MaterialProductionRenderEffectColor == null)
            {
                // if no color is given yet then try to infer it by ToothColorRenderEffectName from all ToothParts
                // if they are all the same then "Color" + ToothColorRenderEffectName is used
                var clrSelectors = tp.Teeth.Select(t => t.ToothColorRenderEffectName).Distinct().ToList();
                // The color is used only when every tooth reports the same non-blank name, e.g.
                // teeth reporting "X" and "X" give "ColorX", while "X" and "Y" give no color.
                if (clrSelectors.Count == 1 && !string.IsNullOrWhiteSpace(clrSelectors[0]))
                {
                    MaterialProductionRenderEffectColor = "Color" + clrSelectors[0];
                }
            }

            // When constructions are explicitly switched on by the caller but no design effect is
            // named, the configured default design effect is used so the design round has a file
            // to look for.
            if (string.IsNullOrWhiteSpace(MaterialRenderEffectDesign)
                && !string.IsNullOrEmpty(MaterialRenderEffect)
                && overrideNestingRenderEffectsForConstructionsSupported == true)
            {
                MaterialRenderEffectDesign = ApplicationSettings.NestingCAMDesignDefaultRenderEffectName;
            }

            // The caller's override, when it has a value, replaces the application setting for
            // whether constructions get render effects.
            bool NestingRenderEffectsForConstructionsSupportedFinal = ApplicationSettings.NestingRenderEffectsForConstructionsSupported;
            if (overrideNestingRenderEffectsForConstructionsSupported.HasValue)
                NestingRenderEffectsForConstructionsSupportedFinal = overrideNestingRenderEffectsForConstructionsSupported.Value;

            // enforceZeroLayers later collapses the layer lists to one layer; layMatchMode later
            // forces discrete_layers to 0 and admits only CAM_SHD design files.
            bool enforceZeroLayers = false;
            bool layMatchMode = false;
            // Reached when constructions are enabled by the final flag and either only the
            // caller's override enabled them or the basic mode is requested; the design name is
            // then replaced by the fixed default design effect.
            if (!string.IsNullOrEmpty(MaterialRenderEffectDesign)
                && NestingRenderEffectsForConstructionsSupportedFinal 
                && (!ApplicationSettings.NestingRenderEffectsForConstructionsSupported || onlyVeryBasicCAMRendereffectsWithoutTruSmile)
                )
            {
                layMatchMode = true;
                MaterialRenderEffectDesign = "CAMDesignDefault";
                enforceZeroLayers = true;
            }
            // In basic mode the material effect name is replaced by the fixed default, and
            // layering is collapsed as well.
            if (!string.IsNullOrEmpty(MaterialRenderEffect) && onlyVeryBasicCAMRendereffectsWithoutTruSmile)
            {
                MaterialRenderEffect = "CAMDefault";
                enforceZeroLayers = true;
            }
            // Mode value the lambda assigns to a CAM_BLOCK effect whose own mode is not 1, 2 or 6;
            // it stays null for geometry types not listed below, which leaves the file's mode as
            // is.
            int? modeFromGeometryTypeFor_CAM_BLOCK = null;

            if (MaterialDescInstance != null)
            {
                switch (MaterialDescInstance.GeometryType)
                {
                    case MaterialBlockGeometryType.ContourFile:
                        modeFromGeometryTypeFor_CAM_BLOCK = 5;
                        break;

                    case MaterialBlockGeometryType.ProducingBlank:
                    case MaterialBlockGeometryType.BiteSplintBlank:
                    case MaterialBlockGeometryType.Pins:
                    case MaterialBlockGeometryType.Pad:
                    case MaterialBlockGeometryType.StructuredBlank:
                    case MaterialBlockGeometryType.ArbitraryBlankShape:
                        modeFromGeometryTypeFor_CAM_BLOCK = 4;
                        break;

                    // Cuboidal blocks get mode 0 when layers are collapsed and 3 otherwise.
                    case MaterialBlockGeometryType.Cuboidal:
                    case MaterialBlockGeometryType.CuboidalSlot:
                        if (enforceZeroLayers)
                            modeFromGeometryTypeFor_CAM_BLOCK = 0;
                        else
                            modeFromGeometryTypeFor_CAM_BLOCK = 3;
                        break;
                }
            }

            // Loaded settings: CAM shader from the design round, material from the material round;
            // either stays null when its name is empty or no usable file is found.
            DentalConfig.RenderEffectSettings.RenderEffectSettings PFC_SettingsCAMShader = null;
            DentalConfig.RenderEffectSettings.RenderEffectSettings PFC_SettingsMaterial = null;

            // 0 is material, 1 is for design
            for (int rappel = 0; rappel <= 1; rappel++)
            {
                // Round 0 loads the material effect and round 1 the design effect.
                string RenderEffectBaseName = rappel == 1 ? MaterialRenderEffectDesign : MaterialRenderEffect;

                // Reset per round so the missing-file message refers only to this round's effect.
                var PFC_bDiskPresent = false;
                if (!string.IsNullOrEmpty(RenderEffectBaseName))
                {
                    // the design round is only needed if constructions get render effects
                    if (rappel != 1 || (NestingRenderEffectsForConstructionsSupportedFinal && objs != null && objs.Count > 0))
                    {

                        // Search order, e.g. base "E", type "T", color "C": Dir\T\E_C, Dir\T\E,
                        // Dir\E_C, Dir\E, each with the .renderEffect extension; the type
                        // subfolder is skipped when no type is known, and the suffixed name when
                        // no color is known.
                        for (int iMbt = !string.IsNullOrEmpty(MaterialProductionRenderEffectMaterialType) ? 1 : 0; iMbt >= 0; iMbt--) // subfolders rappel
                        {
                            string d1 = ApplicationSettings.RenderEffectsDir;
                            if (iMbt > 0)
                                d1 += @"\" + MaterialProductionRenderEffectMaterialType;

                            for (int iHasColor = !string.IsNullOrEmpty(MaterialProductionRenderEffectColor) ? 1 : 0; iHasColor >= 0; iHasColor--) // colors rappel
                            {
                                string MaterialDescFinal = RenderEffectBaseName;
                                if (iHasColor > 0)
                                    MaterialDescFinal += "_" + MaterialProductionRenderEffectColor;

                                // The path is joined with backslashes, so the directory setting is
                                // expected without a trailing separator.
                                var sfn = d1 + @"\" + MaterialDescFinal + ".renderEffect";
                                try
                                {
                                    // A missing file, or an error while checking for it, moves on
                                    // to the next candidate without a message.
                                    if (!File.Exists(sfn))
                                        continue;
                                }
                                catch (Exception e)
                                {
                                    continue;
                                }
                                try
                                {
                                    // A null result is turned into an exception so it gets the
                                    // same invalid-file message as a parse failure.
                                    var PFC_SettingsCurrent = DentalConfig.RenderEffectSettings.RenderEffectSettings.Load(sfn);
                                    if (PFC_SettingsCurrent == null)
                                        throw new Exception("RenderEffectSettings.Load returned null");
                                    if (rappel == 1)
                                    {
                                        // In layMatchMode a design file whose effect is not
                                        // CAM_SHD is passed over, and the search goes on with the
                                        // next candidate.
                                        if (layMatchMode && !string.Equals(PFC_SettingsCurrent.RenderEffectName, "CAM_SHD", StringComparison.InvariantCultureIgnoreCase))
                                            continue;

                                        PFC_SettingsCAMShader = PFC_SettingsCurrent;
                                    }
                                    else
                                    {
                                        // In basic mode only CAM_BLOCK or GLASS material files are
                                        // accepted.
                                        if (onlyVeryBasicCAMRendereffectsWithoutTruSmile && !string.Equals(PFC_SettingsCurrent.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase) && !string.Equals(PFC_SettingsCurrent.RenderEffectName, "GLASS", StringComparison.InvariantCultureIgnoreCase))
                                            continue;

                                        PFC_SettingsMaterial = PFC_SettingsCurrent;
                                    }
                                    // Marks success for this round; a file skipped by the filters
                                    // above does not count.
                                    PFC_bDiskPresent = true;
                                }
                                catch (Exception ex)
                                {
                                    // An unreadable file is reported and the search continues, so
                                    // a later candidate can still be used.
                                    ExoMessageBox.Show("Invalid Render effect file EffectBaseName=" + RenderEffectBaseName + " defined in nestingmaterialblocktypes.xml for block " + (MaterialDescInstance?.MaterialDescriptor ?? MaterialDescriptor)
                                        + ". " + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex));
                                    continue;
                                }
                                // The first accepted file ends the color loop, and the check below
                                // ends the folder loop.
                                break;
                            }
                            if (PFC_bDiskPresent)
                                break;
                        }
                        // Shown when no candidate was accepted, which also covers files present
                        // but rejected by the mode filters.
                        if (!PFC_bDiskPresent)
                        {
                            ExoMessageBox.Show("Missing Nesting Render effect EffectBaseName=" + RenderEffectBaseName + " defined in nestingmaterialblocktypes.xml for block " + (MaterialDescInstance?.MaterialDescriptor ?? MaterialDescriptor));
                        }
                    }
                }
            }

            // Collects the objects whose discrete_layers parameter is aligned in the last pass.
            List<ViewerObject> forceRefreshOfRenderImmediately = new List<ViewerObject>();

            // FEATURE #68726: Nesting - NestingMaterialBlockTypes: Support for Geo parameter block is missing
            if (PFC_SettingsMaterial != null)
            {

                // A material effect whose name is empty or is neither CAM_BLOCK nor GLASS is
                // renamed to CAM_Block.
                if (string.IsNullOrEmpty(PFC_SettingsMaterial.RenderEffectName)
                    || !(string.Equals(PFC_SettingsMaterial.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase) || string.Equals(PFC_SettingsMaterial.RenderEffectName, "GLASS", StringComparison.InvariantCultureIgnoreCase))
                    )
                {
                    PFC_SettingsMaterial.RenderEffectName = "CAM_Block"; //Hard-Code
                }

                // Descriptor overrides are applied first, then the color type's, so the color type
                // wins on shared parameters.
                if (MaterialDescInstance != null && MaterialDescInstance.MaterialRenderEffectSettings != null)
                {
                    PFC_SettingsMaterial.OverrideSettingsFrom(MaterialDescInstance.MaterialRenderEffectSettings, null, true);
                }
                // The color type's overrides are skipped when they are the descriptor's settings,
                // so the same overrides are not applied twice.
                if (mbct != null && mbct.MaterialRenderEffectSettings != null 
                    && MaterialDescInstance?.MaterialRenderEffectSettings != mbct.MaterialRenderEffectSettings)
                {
                    PFC_SettingsMaterial.OverrideSettingsFrom(mbct.MaterialRenderEffectSettings, null, true);
                }
            }

            // Normalises one loaded settings object in place: it fixes the integer mode, adds the
            // singleLayerOnlyHint and forceRefresh parameters, and then either collapses the
            // layers or reconciles layer boundaries with layer colors. It reads enforceZeroLayers,
            // the basic-mode flag, the geometry mode and the color sources from the enclosing
            // method, and is applied to the CAM shader and the material settings.
            Action<DentalConfig.RenderEffectSettings.RenderEffectSettings> enforceZeroLayersLambda = (se =>
            {
                // Any mode stored as a double is dropped, so only the integer mode parameter below
                // is read and written.
                se.DoubleParameters.RemoveAll(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));

                // When no mode parameter exists, a new one with value 0 is used for the checks
                // below.
                IntParameter p_mode = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));

                if (p_mode == null)
                {
                    p_mode = new IntParameter() { TypedValue = 0 };
                }

                // Positive modes are remapped: 1, 2 and 6 are kept unless basic mode is on, which
                // makes them 0, and any other positive mode takes the geometry mode when one was
                // chosen, e.g. 3 on a contour file block becomes 5.
                if (p_mode.TypedValue > 0)
                {
                    if (p_mode.TypedValue < 0)
                    {
                        p_mode.TypedValue = 0;
                    }
                    else if (p_mode.TypedValue == 1 || p_mode.TypedValue == 2 || p_mode.TypedValue == 6)
                    {
                        if (onlyVeryBasicCAMRendereffectsWithoutTruSmile)
                            p_mode.TypedValue = 0;
                    }
                    else
                    {
                        // geo-dependent mode mapping
                        if (modeFromGeometryTypeFor_CAM_BLOCK.HasValue)
                            p_mode.TypedValue = modeFromGeometryTypeFor_CAM_BLOCK.Value;
                    }
                }

                // singleLayerOnlyHint is added when missing so every exit path below can set it.
                IntParameter p_singleLayerOnlyHint = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "singleLayerOnlyHint", StringComparison.InvariantCultureIgnoreCase));

                if (p_singleLayerOnlyHint == null)
                {
                    se.IntParameters.Add(p_singleLayerOnlyHint = new IntParameter() { ShortName = "singleLayerOnlyHint" });
                }

                // forceRefresh is added when missing and set to 1 on every call.
                IntParameter p_forceRefresh = se.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "forceRefresh", StringComparison.InvariantCultureIgnoreCase));

                if (p_forceRefresh == null)
                {
                    se.IntParameters.Add(p_forceRefresh = new IntParameter() { ShortName = "forceRefresh" });
                }
                p_forceRefresh.TypedValue = 1;


                // Collapse path: each boundary list becomes the single value 1 and each color list
                // keeps one entry.
                if (enforceZeroLayers)
                {
                    List<DoubleListParameter> boundaries = se.DoubleListParameters.FindAll(p => string.Equals(p.ShortName, "layer_boundaries", StringComparison.InvariantCultureIgnoreCase));
                    foreach (var b in boundaries)
                    {
                        // bottom exposure should be just 1.0
                        b.values.Clear();
                        b.values.Add(1);
                    }
                    List<ColorListParameter> colors = se.ColorListParameters.FindAll(p => string.Equals(p.ShortName, "layer_colors", StringComparison.InvariantCultureIgnoreCase));
                    foreach (var cs in colors)
                    {
                        // Drops the upper half of the colors and then keeps only the first
                        // remaining one, e.g. 4 colors keep the third, 3 keep the second, 1 keeps
                        // itself.
                        int cutOffColors = cs.htmlColors.Count / 2;
                        cs.htmlColors.RemoveRange(0, cutOffColors); // upper most half has been for top layers, this is above bottom exposure so rm them
                        if (cs.htmlColors.Count > 0)
                            cs.htmlColors.RemoveRange(1, cs.htmlColors.Count - 1); // additional entries have been for other layers that we can skip
                    }
                    // If the file has no boundary or no color list, mode is set to 0 instead of
                    // using a collapsed layer.
                    if (boundaries.Count == 0 || colors.Count == 0)
                        p_mode.TypedValue = 0; // no layer stuff given by xml so no change

                    // Signals a single layer and ends the lambda without going through the
                    // reconciliation below.
                    p_singleLayerOnlyHint.TypedValue = 1;
                    return;
                }
                else
                {
                    // Modes 3 to 5 are the layered modes whose boundary and color lists are
                    // reconciled here.
                    if (p_mode.TypedValue >= 3 && p_mode.TypedValue <= 5)
                    {
                        p_singleLayerOnlyHint.TypedValue = 0;

                        // Missing boundary or color parameters are created empty so the counts
                        // below can be compared.
                        DoubleListParameter p_boundaries = se.DoubleListParameters.FirstOrDefault(p => string.Equals(p.ShortName, "layer_boundaries", StringComparison.InvariantCultureIgnoreCase));
                        if (p_boundaries == null)
                        {
                            se.DoubleListParameters.Add(p_boundaries = new DoubleListParameter());
                        }
                        if (p_boundaries.values == null)
                        {
                            p_boundaries.values = new List<double>();
                        }
                        ColorListParameter p_colors = se.ColorListParameters.FirstOrDefault(p => string.Equals(p.ShortName, "layer_colors", StringComparison.InvariantCultureIgnoreCase));
                        if (p_colors == null)
                        {
                            se.ColorListParameters.Add(p_colors = new ColorListParameter());
                        }
                        // HotPink is the placeholder color when the file gives no usable layer
                        // color.
                        Color LayerColor = Color.HotPink;
                        bool bHotpinkCauseXmlLoadingTrouble = false;
                        // No colors, or a single pure black color, counts as missing; the list is
                        // replaced by one HotPink entry.
                        if (p_colors.colors == null || p_colors.colors.Count == 0 || (p_colors.colors.Count <= 1 && p_colors.colors[0].R == 0 && p_colors.colors[0].G == 0 && p_colors.colors[0].B == 0))
                        {
                            bHotpinkCauseXmlLoadingTrouble = true;
                            // missing color, provide HotPink
                            p_colors.colors = new List<Color> { LayerColor };
                        }

                        // Exactly one more color than boundaries is left alone; otherwise both
                        // lists are cut to the same length, e.g. 3 colors and 1 boundary become 1
                        // and 1, and 2 colors with 4 boundaries become 2 and 2.
                        if (p_colors.colors.Count > p_boundaries.values.Count + 1)
                        {
                            p_colors.colors.RemoveRange(p_boundaries.values.Count, p_colors.colors.Count - p_boundaries.values.Count);
                        }
                        else if (p_colors.colors.Count < p_boundaries.values.Count + 1)
                        {
                            p_boundaries.values.RemoveRange(p_colors.colors.Count, p_boundaries.values.Count - p_colors.colors.Count);
                        }


                        // With at most one color left, the color is taken from configuration in
                        // the order below instead of from the file.
                        if (p_colors.colors == null || p_colors.colors.Count <= 1)
                        {
                            bool bColorHasBeenSet = false;
                            // Color type first: a value starting with "#" is parsed as an HTML
                            // color, other values are looked up as MaterialColor or ToothColor
                            // entries when that fallback is enabled.
                            if (mbct != null && !string.IsNullOrWhiteSpace(mbct.RenderEffectColor))
                            {
                                if (mbct.RenderEffectColor.StartsWith("#"))
                                {
                                    LayerColor = ColorTranslator.FromHtml(mbct.RenderEffectColor);
                                    bColorHasBeenSet = true;
                                }
                                else if (ApplicationSettings.NestingRenderEffectColorFallbackToColorXml)
                                {
                                    if (ColorParams.TryGetColor("MaterialColor." + mbct.RenderEffectColor, ref LayerColor) 
                                        || ColorParams.TryGetColor("ToothColor." + mbct.RenderEffectColor, ref LayerColor))
                                    {
                                        bColorHasBeenSet = true;
                                    }
                                }
                            }
                            // Color2D is used only if the placeholder was inserted and the setting
                            // allows it, so a real color from the file is not replaced by it.
                            if (!bColorHasBeenSet && bHotpinkCauseXmlLoadingTrouble && mbct != null && !string.IsNullOrWhiteSpace(mbct.Color2D) && ApplicationSettings.NestingRenderEffectColorFallbackToColor2D)
                            {
                                LayerColor = ColorTranslator.FromHtml(mbct.Color2D);
                                bColorHasBeenSet = true;
                            }

                            // The descriptor is tried the same way, and only when the color type
                            // gave nothing.
                            if (!bColorHasBeenSet)
                            {
                                if (MaterialDescInstance != null && !string.IsNullOrWhiteSpace(MaterialDescInstance.RenderEffectColor))
                                {
                                    if (MaterialDescInstance.RenderEffectColor.StartsWith("#"))
                                    {
                                        LayerColor = ColorTranslator.FromHtml(MaterialDescInstance.RenderEffectColor);
                                        bColorHasBeenSet = true;
                                    }
                                    else if (ApplicationSettings.NestingRenderEffectColorFallbackToColorXml)
                                    {
                                        if (ColorParams.TryGetColor("MaterialColor." + MaterialDescInstance.RenderEffectColor, ref LayerColor)
                                            || ColorParams.TryGetColor("ToothColor." + MaterialDescInstance.RenderEffectColor, ref LayerColor))
                                        {
                                            bColorHasBeenSet = true;
                                        }
                                    }
                                }
                                if (!bColorHasBeenSet && bHotpinkCauseXmlLoadingTrouble && MaterialDescInstance != null && !string.IsNullOrWhiteSpace(MaterialDescInstance.Color2D) && ApplicationSettings.NestingRenderEffectColorFallbackToColor2D)
                                {
                                    LayerColor = ColorTranslator.FromHtml(MaterialDescInstance.Color2D);
                                    bColorHasBeenSet = true;
                                }
                            }

                            // The first color is replaced only when a color was resolved or the
                            // placeholder is in place; otherwise the file's single color stays.
                            if (bColorHasBeenSet || bHotpinkCauseXmlLoadingTrouble)
                            {
                                p_colors.SetColor(0, LayerColor);
                            }
                            // This return skips setting the hint to 0, so layered settings with
                            // one color report a single layer.
                            p_singleLayerOnlyHint.TypedValue = 1; // manual color handling done
                            return;
                        }
                    }
                    else
                    {
                        // Modes outside 3 to 5 leave the layer lists as loaded.
                        p_singleLayerOnlyHint.TypedValue = 0; // no changes to layers parameters
                    }
                }
            });

            // Override RenderEffect Settings from GreenBody
            if (PFC_SettingsCAMShader != null)
            {
                // From here the CAM shader settings are adjusted in place and shared by every
                // construction.
                var camBlockSettings = PFC_SettingsCAMShader;

                Trace.WriteLine("Nesting.MaterialRenderEffectDesign=" + MaterialRenderEffectDesign + " with RE=" + camBlockSettings.RenderEffectName + " for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : objs.Count.ToString()) + " ...");

                // Same override order as for the material: descriptor first, then a different
                // color type set.
                if (MaterialDescInstance != null && MaterialDescInstance.MaterialRenderEffectSettings != null)
                {
                    camBlockSettings.OverrideSettingsFrom(MaterialDescInstance.MaterialRenderEffectSettings, null, true);
                }
                if (mbct != null && mbct.MaterialRenderEffectSettings != null && MaterialDescInstance?.MaterialRenderEffectSettings != mbct.MaterialRenderEffectSettings)
                {
                    camBlockSettings.OverrideSettingsFrom(mbct.MaterialRenderEffectSettings, null, true);
                }

                // From the material file only the layer colors and boundaries are taken, plus its
                // mode when the shader has no mode or has mode 6.
                if (PFC_SettingsMaterial != null)
                {
                    var onlyOverrideFromProducingBlank = new HashSet<string>( new string[] {"layer_colors", "layer_boundaries" });
                    var mode = camBlockSettings.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "mode", StringComparison.InvariantCultureIgnoreCase));
                    if (mode == null || mode.TypedValue == 6)
                    {
                        onlyOverrideFromProducingBlank.Add("mode"); 
                    }
                    camBlockSettings.OverrideSettingsFrom(PFC_SettingsMaterial, false, true, onlyOverrideFromProducingBlank);
                }

                // FEATURE #68600: CAM_BLOCK is remapped to CAM_SHD
                if (string.Equals(camBlockSettings.RenderEffectName, "CAM_BLOCK", StringComparison.InvariantCultureIgnoreCase))
                {
                    // CAM_BLOCK is renamed to CAM_SHD before the lambda, so the shader is applied
                    // under that name.
                    camBlockSettings.RenderEffectName = "CAM_SHD";
                }

                // Normalised after all overrides so the mode and layer fixes see the final values.
                enforceZeroLayersLambda(camBlockSettings);


                List<ViewerObject> movableConstructions, fixedConstructions;
                movableConstructions = new List<ViewerObject>();
                fixedConstructions = new List<ViewerObject>();
                // Loops over a copy because objects may be removed from objs during the loop.
                foreach (var obj in objs.ToList())
                {
                    try
                    {
                        // FEATURE ##79949
                        if (obj is Reconstruction)
                        {
                            Reconstruction re = obj as Reconstruction;
                            // A reconstruction showing clamp holder open areas either loses its
                            // render effect and leaves objs, or switches on use_aux_textures in
                            // the shared shader settings.
                            if (re.HolderClampOpenArea_VisualizeAreasIsActive)
                            {
                                if (ApplicationSettings.NestingClampHolderOpenAreaDefinitionDisableTruSmile)
                                {
                                    obj.SetRenderEffect(null);
                                    objs.Remove(obj);
                                    continue;
                                }

                                var auxTexturesParam = camBlockSettings.IntParameters.FirstOrDefault(p => string.Equals(p.ShortName, "use_aux_textures", StringComparison.InvariantCultureIgnoreCase));
                                if (auxTexturesParam == null)
                                    camBlockSettings.IntParameters.Add(auxTexturesParam = new IntParameter() { ShortName = "use_aux_textures", TypedValue = 1 });
                                else
                                    auxTexturesParam.TypedValue = 1;
                            }

                            // Reconstructions that are not FixedReconstructions and are neither in
                            // the CNC file nor fixed in position count as movable; every
                            // non-reconstruction is movable too.
                            if (!(re is FixedReconstructions) && !(re.IsInCNCFile == true || re.IsPositionFixed))
                            {
                                movableConstructions.Add(re);
                            }
                            else
                            {
                                fixedConstructions.Add(obj);
                            }
                        }
                        else
                        {
                            movableConstructions.Add(obj);
                        }
                        // The shader is set on each kept object, and a failure is reported for
                        // that object while the loop continues with the rest.
                        RetVal rv = RenderEffectSettingsHelper.SetRenderEffectSettings(obj, camBlockSettings);
                        Trace.WriteLine("Nesting.MaterialRenderEffectDesign for obj :" + obj.ToString() + " , rv=" + rv.ToString());
                    }
                    catch (Exception ex)
                    {
                        ErrorReporting.HandleException(new Exception("Nesting.SetRenderEffectSettings crashed for: " + MaterialRenderEffectDesign, ex));
                    }
                }

                // Block and constructions are queued for the discrete_layers alignment at the end.
                if (MainObj != null)
                    forceRefreshOfRenderImmediately.Add(MainObj);
                if (objs != null)
                    forceRefreshOfRenderImmediately.AddRange(objs);

                // Movable constructions get the configured texture width for showing areas outside
                // arbitrary blank shapes, fixed ones get 0.
                RetVal rvProdBlankUpdate = DentalBaseDotNet.GreenBody.UpdateConstructionRenderEffectMaterialBlock(MainObj, MaterialBlockMinusCollisionAreasOrNull, movableConstructions, null, ApplicationSettings.NestingRenderEffectSHDVisualizeOutsideForArbitraryBlankShapesTexWidth);
                RetVal rvProdBlankUpdateFixed = DentalBaseDotNet.GreenBody.UpdateConstructionRenderEffectMaterialBlock(MainObj, MaterialBlockMinusCollisionAreasOrNull, fixedConstructions, null, 0);
                Trace.WriteLine("Nesting.UpdateConstructionRenderEffectMaterialBlock for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : objs.Count.ToString()) + " , rv=" + rvProdBlankUpdate.ToString() + ","+rvProdBlankUpdateFixed.ToString());
            }

            // Supports are appended to the caller's objs list after the shader pass, so they take
            // part only in the material pass and the final alignment.
            if (supports != null)
                objs.AddRange(supports.Cast<ViewerObject>());

            // A NaN opacity in the descriptor means the block's opacity is left unchanged.
            if (MaterialDescInstance != null && !double.IsNaN(MaterialDescInstance.MaterialBlockRenderEffectOpacity))
            {
                MainObj.Opacity = MaterialDescInstance.MaterialBlockRenderEffectOpacity;
            }

            // only affects the MaterialBlock, never anything else or one of its collision areas
            if (ApplicationSettings.NestingMaterialBlockShowOutline)
            {
                // The outline is only switched on here, never off.
                MaterialBlockOutlineVisualizer.SetVisualizationEnabled(MainObj, true);
            }

            if (PFC_SettingsMaterial != null)
            {
                var materialBlockSettings = PFC_SettingsMaterial;

                Trace.WriteLine("Nesting.MaterialRenderEffect=" + MaterialRenderEffect + " with RE=" + materialBlockSettings.RenderEffectName + " for objs:" + (objs != null && objs.Count == 1 ? objs[0].ToString() : objs.Count.ToString()) + " ...");

                // The material settings are normalised by the same lambda before they are applied.
                enforceZeroLayersLambda(materialBlockSettings);

                RetVal rv;
                try
                {
                    rv = RenderEffectSettingsHelper.SetRenderEffectSettings(MainObj, materialBlockSettings);
                    // The block without collision areas, when given, gets the same material
                    // settings as the main block.
                    if (MaterialBlockMinusCollisionAreasOrNull != null)
                    {
                        RetVal rvPlankettenBlock = RenderEffectSettingsHelper.SetRenderEffectSettings(MaterialBlockMinusCollisionAreasOrNull, materialBlockSettings);
                    }

                    Trace.WriteLine("Nesting.MaterialRenderEffect for obj :" + MainObj.ToString() + " , rv=" + rv.ToString());
                }
                catch (Exception ex)
                {
                    ErrorReporting.HandleException(new Exception("Nesting.SetRenderEffectSettings crashed for: " + MaterialRenderEffect, ex));
                }

                double tmpEffect_val = 0;
                // In layMatchMode the block's discrete_layers is forced to 0 right after the
                // effect is set, when the parameter exists and is not NaN.
                if (MainObj.GetRenderEffectParameter("discrete_layers", ref tmpEffect_val))
                {
                    if (!double.IsNaN(tmpEffect_val))
                    {
                        if (layMatchMode)
                        {
                            MainObj.SetRenderEffectParameter("discrete_layers", 0);
                        }
                    }
                }

                // MainObj and objs may be queued twice when both passes ran.
                if (MainObj != null)
                    forceRefreshOfRenderImmediately.Add(MainObj);
                if (objs != null)
                    forceRefreshOfRenderImmediately.AddRange(objs);

                // Neighbouring reconstructions are added for the CAM block update without changing
                // objs; Union drops duplicates.
                var objsEnhanced = objs;
                if (CAMBlockAdditionalNeighboringReconstructions != null && CAMBlockAdditionalNeighboringReconstructions.Count > 0)
                {
                    if (objsEnhanced == null)
                        objsEnhanced = CAMBlockAdditionalNeighboringReconstructions;
                    else
                        objsEnhanced = objs.Union(CAMBlockAdditionalNeighboringReconstructions).ToList();
                }
                // Passes the descriptor's embossing flag, which stays null without a descriptor.
                RetVal rvProdBlankUpdateV = DentalBaseDotNet.GreenBody.UpdateCAMBlockRenderEffect(MainObj, objsEnhanced, null, ContourFileEmbossingFlag);
                Trace.WriteLine("Nesting.UpdateCAMBlockRenderEffect for objs:" + (objsEnhanced != null && objsEnhanced.Count == 1 ? objsEnhanced[0].ToString() : objsEnhanced.Count.ToString()) + " , rv=" + rvProdBlankUpdateV.ToString());
            }

            // FEATURE #66840: Nesting - RenderEffect - update the layer parameters of the affected objs
            if (forceRefreshOfRenderImmediately != null && forceRefreshOfRenderImmediately.Count > 0)
            {
                // Aligns discrete_layers on every queued object that has an enabled, named render
                // effect and a non-NaN value.
                foreach (var obj in forceRefreshOfRenderImmediately)
                {
                    if (obj.RenderEffectEnabled && !string.IsNullOrEmpty(obj.RenderEffectName))
                    {
                        double tmpEffect_val = 0;
                        if (obj.GetRenderEffectParameter("discrete_layers", ref tmpEffect_val))
                        {
                            if (!double.IsNaN(tmpEffect_val))
                            {
                                // In layMatchMode every such object gets 0 and the ref value is
                                // neither read nor changed.
                                if (layMatchMode)
                                {
                                    obj.SetRenderEffectParameter("discrete_layers", 0);
                                }
                                else
                                {
                                    // FEATURE #71880: opacity factor override for the material block
                                    if (obj == MainObj)
                                    {
                                        // Only the main block gets the configured opacity factor,
                                        // and only when that setting is not NaN.
                                        if (!double.IsNaN(DentalData.Config.ApplicationSettings.ProductionBlankProcessorOverrideOpacityFactorNesting))
                                            obj.SetRenderEffectParameter("opacityfactor", DentalData.Config.ApplicationSettings.ProductionBlankProcessorOverrideOpacityFactorNesting);
                                    }

                                    // The first value found becomes the shared value, and later
                                    // objects, here and in later calls, are set to it, e.g. null
                                    // in, block at 4, construction at 6: ref becomes 4 and the
                                    // construction is set to 4.
                                    if (!_RenderEffect_discrete_layers.HasValue || double.IsNaN(_RenderEffect_discrete_layers.Value))
                                    {
                                        _RenderEffect_discrete_layers = tmpEffect_val;
                                    }
                                    else
                                    {
                                        obj.SetRenderEffectParameter("discrete_layers", _RenderEffect_discrete_layers.Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
