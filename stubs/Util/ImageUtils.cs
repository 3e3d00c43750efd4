// Replacement for the maker's ImageUtils: rotating an image (System.Drawing) into a memory stream.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace DentalConfig.Utils
{
    public static class ImageUtils
    {
        /// <summary>
        /// Reads an image from source, rotates it by angleDegrees (clockwise, about its center; the canvas grows to
        /// hold the whole image, new corners transparent) and returns it in a new MemoryStream at position 0, in the
        /// source's format where that can be written, else PNG. Null when source holds no image.
        /// </summary>
        public static MemoryStream CreateRotateImageMemoryStream(Stream source, double angleDegrees)
        {
            if (source == null)
                return null;
            using (var image = Image.FromStream(source))
            {
                var format = image.RawFormat.Guid == ImageFormat.Jpeg.Guid || image.RawFormat.Guid == ImageFormat.Bmp.Guid
                    || image.RawFormat.Guid == ImageFormat.Gif.Guid ? image.RawFormat : ImageFormat.Png;
                double rad = angleDegrees * Math.PI / 180, cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
                int width = Math.Max(1, (int)Math.Round(image.Width * cos + image.Height * sin));
                int height = Math.Max(1, (int)Math.Round(image.Width * sin + image.Height * cos));
                using (var rotated = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(rotated))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.TranslateTransform(width / 2f, height / 2f);
                        g.RotateTransform((float)angleDegrees);
                        g.DrawImage(image, -image.Width / 2f, -image.Height / 2f, image.Width, image.Height);
                    }
                    var result = new MemoryStream();
                    rotated.Save(result, format);
                    result.Position = 0;
                    return result;
                }
            }
        }
    }
}
