// Replacement for DentalBaseDotNet's DentalBaseNatives: the crypto mesh extension setting and false-colour scales.
using System;
using System.Drawing;

namespace DentalBaseDotNet
{
    public static class DentalBaseNatives
    {
        /// <summary>
        /// File extension of encrypted meshes handed to a nesting interop, e.g. ".stl.encrypted"; null or empty when
        /// interop meshes are not encrypted (the default; the interop code may set it).
        /// </summary>
        public static string CryptoMeshExtension_NestingInterop;

        /// <summary>A blue-cyan-green-yellow-red scale: min gives blue, max gives red; values outside are clamped.</summary>
        public static Color FalseColor(double value, double min, double max)
        {
            double t = Fraction(value, min, max);
            return FromHue((1 - t) * 240);
        }

        /// <summary>A full hue circle: min gives red, going round once until max; values outside wrap around.</summary>
        public static Color FalseColorHSL(double value, double min, double max)
        {
            double t = max == min || double.IsNaN(value) ? 0 : (value - min) / (max - min);
            t -= Math.Floor(t);
            return FromHue(t * 360);
        }

        static double Fraction(double value, double min, double max)
        {
            if (double.IsNaN(value) || max == min)
                return 0;
            return Math.Max(0, Math.Min(1, (value - min) / (max - min)));
        }

        /// <summary>Fully saturated colour of hue degrees (0 red, 120 green, 240 blue).</summary>
        static Color FromHue(double hue)
        {
            double h = (hue % 360 + 360) % 360 / 60;
            double x = 1 - Math.Abs(h % 2 - 1);
            (double r, double g, double b) = h < 1 ? (1.0, x, 0.0) : h < 2 ? (x, 1.0, 0.0) : h < 3 ? (0.0, 1.0, x) : h < 4 ? (0.0, x, 1.0) : h < 5 ? (x, 0.0, 1.0) : (1.0, 0.0, x);
            return Color.FromArgb((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }
    }
}
