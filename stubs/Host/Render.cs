// Stand-in for the CAD renderer's state (textures, render-effect settings and helpers of DentalBaseDotNet, DentalConfig and DentalBaseDotNetCSharp): settings are read, kept and set on objects; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using DentalBaseDotNet;

namespace DentalBaseDotNet
{
    /// <summary>A texture of the renderer; the stand-in keeps where it came from (file, bitmap or colours), nothing is uploaded.</summary>
    [Serializable]
    public class ITexture
    {
        public string Name { get; set; }
        /// <summary>The image file of a texture loaded from file (not read here).</summary>
        public string FileName { get; private set; }
        public Bitmap Bitmap { get; private set; }
        public Color[] Colors { get; private set; }
        /// <summary>True when texture coordinates run from -1 to 1 instead of 0 to 1.</summary>
        public bool TexCoordsRangeIsMinus1To1 { get; private set; }

        /// <summary>A texture for the image file; null when the file does not exist.</summary>
        public static ITexture LoadFromFile(Viewer viewer, string fileName, bool mipMaps) =>
            File.Exists(fileName) ? new ITexture { Name = Path.GetFileName(fileName), FileName = fileName } : null;

        /// <summary>A one-dimensional texture of the given colours, one texel each.</summary>
        public static ITexture CreateDiscreteColorTexture1D(Viewer viewer, Color[] colors) =>
            new ITexture { Colors = (Color[])colors?.Clone() };

        /// <summary>A texture of the bitmap (of a copy of it when workOnCopy).</summary>
        public static ITexture CreateFromBitmap(Viewer viewer, Bitmap bitmap, bool texCoordsRangeIsMinus1To1 = false, bool workOnCopy = true) =>
            new ITexture { Bitmap = workOnCopy && bitmap != null ? new Bitmap(bitmap) : bitmap, TexCoordsRangeIsMinus1To1 = texCoordsRangeIsMinus1To1 };
    }

    /// <summary>The renderer's tooth-colour effect ("TruSmile"); nothing to refresh without a renderer.</summary>
    public static class RenderEffectProvider
    {
        public static void RefreshTruSmile(ViewerObject obj, bool force) { }
    }

    /// <summary>Outline drawing of the material block: only whether it is on is kept per object.</summary>
    public static class MaterialBlockOutlineVisualizer
    {
        private static readonly ConditionalWeakTable<ViewerObject, object> enabled = new ConditionalWeakTable<ViewerObject, object>();

        public static void SetVisualizationEnabled(ViewerObject obj, bool enable)
        {
            if (obj == null) return;
            enabled.Remove(obj);
            if (enable) enabled.Add(obj, null);
        }

        public static bool IsVisualizationEnabled(ViewerObject obj) => obj != null && enabled.TryGetValue(obj, out _);
    }
}

namespace DentalBaseDotNetCSharp
{
    using DentalConfig;

    public static class RenderEffectSettingsHelper
    {
        /// <summary>
        /// Gives obj the effect of settings: its name, and its int and double parameters as render-effect parameters
        /// (list parameters have no place on the object and are left out). NO_SUCCESS without object or settings.
        /// </summary>
        public static RetVal SetRenderEffectSettings(ViewerObject obj, DentalConfig.RenderEffectSettings.RenderEffectSettings settings, bool refreshNow = true)
        {
            if (obj == null || settings == null) return RetVal.NO_SUCCESS;
            obj.SetRenderEffect(settings.RenderEffectName);
            foreach (IntParameter p in settings.IntParameters) obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
            foreach (DoubleParameter p in settings.DoubleParameters) obj.SetRenderEffectParameter(p.ShortName, p.TypedValue);
            return RetVal.OK;
        }
    }
}

namespace DentalConfig
{
    /// <summary>A named parameter of a render effect.</summary>
    [Serializable]
    public abstract class RenderEffectParameter
    {
        [XmlAttribute] public string ShortName { get; set; }

        /// <summary>An independent copy (settings never share a parameter object).</summary>
        internal virtual RenderEffectParameter Copy() => (RenderEffectParameter)MemberwiseClone();
    }

    [Serializable]
    public class IntParameter : RenderEffectParameter
    {
        [XmlAttribute] public int TypedValue { get; set; }
    }

    [Serializable]
    public class DoubleParameter : RenderEffectParameter
    {
        [XmlAttribute] public double TypedValue { get; set; }
    }

    [Serializable]
    public class DoubleListParameter : RenderEffectParameter
    {
        [XmlElement("Value")] public List<double> values = new List<double>();

        internal override RenderEffectParameter Copy() => new DoubleListParameter { ShortName = ShortName, values = values?.ToList() };
    }

    /// <summary>A list of colours, kept in files as HTML colours (names or #RRGGBB).</summary>
    [Serializable]
    public class ColorListParameter : RenderEffectParameter
    {
        [XmlElement("Color")] public List<string> htmlColors = new List<string>();
        [NonSerialized] private List<Color> parsedColors;

        /// <summary>The colours, parsed from htmlColors when first read; later edits of one list do not reach the other (SetColor sets both).</summary>
        [XmlIgnore]
        public List<Color> colors
        {
            get => parsedColors ?? (parsedColors = (htmlColors ?? new List<string>()).Select(ColorTranslator.FromHtml).ToList());
            set => parsedColors = value;
        }

        public void SetColor(int index, Color color)
        {
            while (colors.Count <= index) colors.Add(Color.Black);
            colors[index] = color;
            if (htmlColors == null) htmlColors = new List<string>();
            while (htmlColors.Count <= index) htmlColors.Add(ColorTranslator.ToHtml(Color.Black));
            htmlColors[index] = ColorTranslator.ToHtml(color);
        }

        internal override RenderEffectParameter Copy() => new ColorListParameter { ShortName = ShortName, htmlColors = htmlColors?.ToList(), parsedColors = parsedColors?.ToList() };
    }
}

namespace DentalConfig.RenderEffectSettings
{
    /// <summary>The settings of a render effect: its name and named parameters, read from an XML file.</summary>
    [Serializable]
    public class RenderEffectSettings
    {
        public string RenderEffectName { get; set; }
        public List<IntParameter> IntParameters { get; set; } = new List<IntParameter>();
        public List<DoubleParameter> DoubleParameters { get; set; } = new List<DoubleParameter>();
        public List<DoubleListParameter> DoubleListParameters { get; set; } = new List<DoubleListParameter>();
        public List<ColorListParameter> ColorListParameters { get; set; } = new List<ColorListParameter>();

        /// <summary>Reads the settings from an XML file of this form (root element RenderEffectSettings).</summary>
        public static RenderEffectSettings Load(string fileName)
        {
            using (var reader = new StreamReader(fileName))
                return (RenderEffectSettings)ConfigBase.GetXmlSerializer(typeof(RenderEffectSettings)).Deserialize(reader);
        }

        /// <summary>
        /// Takes over the parameters of other: a parameter of the same short name is replaced; one this object lacks is
        /// added when addMissing. With onlyThese only those names are taken. The effect name is taken when
        /// overrideName is true, or when it is null and other has a name.
        /// </summary>
        public void OverrideSettingsFrom(RenderEffectSettings other, bool? overrideName, bool addMissing, HashSet<string> onlyThese = null)
        {
            if (other == null) return;
            if (overrideName == true || (overrideName == null && !string.IsNullOrEmpty(other.RenderEffectName)))
                RenderEffectName = other.RenderEffectName;
            Merge(IntParameters, other.IntParameters, addMissing, onlyThese);
            Merge(DoubleParameters, other.DoubleParameters, addMissing, onlyThese);
            Merge(DoubleListParameters, other.DoubleListParameters, addMissing, onlyThese);
            Merge(ColorListParameters, other.ColorListParameters, addMissing, onlyThese);
        }

        private static void Merge<T>(List<T> mine, List<T> theirs, bool addMissing, HashSet<string> onlyThese) where T : RenderEffectParameter
        {
            if (theirs == null) return;
            foreach (T p in theirs)
            {
                if (p == null || (onlyThese != null && !onlyThese.Contains(p.ShortName, StringComparer.InvariantCultureIgnoreCase))) continue;
                int i = mine.FindIndex(q => string.Equals(q.ShortName, p.ShortName, StringComparison.InvariantCultureIgnoreCase));
                if (i >= 0) mine[i] = (T)p.Copy();
                else if (addMissing) mine.Add((T)p.Copy());
            }
        }
    }
}
