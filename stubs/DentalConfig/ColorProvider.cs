// Replacement for the CAD's DentalConfig.ColorProvider (the type of DentalData.Config.ColorParams): a table of named colours.
using System.Collections.Generic;
using System.Drawing;
using DentalBaseDotNet;

namespace DentalConfig
{
    /// <summary>Named colours ("Nesting.Support", "MaterialColor.A2", ...); render materials and opacities derive from them.</summary>
    public class ColorProvider
    {
        /// <summary>Colour of a key that is not in the table.</summary>
        public static readonly Color DefaultColor = Color.LightGray;

        public Dictionary<string, Color> Colors { get; } = new Dictionary<string, Color>(System.StringComparer.OrdinalIgnoreCase);

        public bool TryGetColor(string key, ref Color color)
        {
            if (key == null || !Colors.TryGetValue(key, out var found))
                return false;
            color = found;
            return true;
        }

        /// <summary>The same lookup for callers that pass an out argument; the unused flag only tells the two overloads apart.</summary>
        public bool TryGetColor(string key, out Color color, bool unused = false)
        {
            color = DefaultColor;
            return TryGetColor(key, ref color);
        }

        public Color GetColor(string key) => TryGetColor(key, out var color) ? color : DefaultColor;

        /// <summary>The alpha of the key's colour as 0..1; 1 for an unknown key.</summary>
        public double GetOpacity(string key) => TryGetColor(key, out var color) ? color.A / 255.0 : 1.0;

        public RenderMaterial GetRenderMaterial(string key) => RenderMaterial.GetDefaultRenderMaterial(GetColor(key));

        public bool TryGetRenderMaterial(string key, ref RenderMaterial material)
        {
            if (!TryGetColor(key, out var color))
                return false;
            material = RenderMaterial.GetDefaultRenderMaterial(color);
            return true;
        }

        /// <summary>As above, and sets opacity to the alpha of the key's colour.</summary>
        public bool TryGetRenderMaterial(string key, ref RenderMaterial material, ref double opacity)
        {
            if (!TryGetRenderMaterial(key, ref material))
                return false;
            opacity = material.ColorDiffuse.A / 255.0;
            return true;
        }
    }
}
