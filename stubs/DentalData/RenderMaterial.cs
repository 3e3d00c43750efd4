// Replacement for the CAD's DentalBaseDotNet.RenderMaterial (kept here with the colour table that hands it out): a plain value of four colours.
using System.Drawing;

namespace DentalBaseDotNet
{
    /// <summary>Surface colours of a viewer object. A value type: a copy can be changed without touching the original.</summary>
    public struct RenderMaterial
    {
        public Color ColorAmbient { get; set; }
        public Color ColorDiffuse { get; set; }
        public Color ColorSpecular { get; set; }
        public Color ColorEmissive { get; set; }
        public double BackSideColorScaling { get; set; }
        public double ColorShininess { get; set; }

        public static RenderMaterial Default => GetDefaultRenderMaterial(Color.LightGray);

        public static RenderMaterial GetDefaultRenderMaterial(Color color) => new RenderMaterial
        {
            ColorAmbient = color, ColorDiffuse = color, ColorSpecular = Color.White, ColorEmissive = Color.Black, BackSideColorScaling = 1.0,
        };
    }
}
