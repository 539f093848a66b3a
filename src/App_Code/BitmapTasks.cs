/*
 * Makes new, resized or gray copies of a bitmap and leaves the source unchanged; ToSize and
 * ToGrayscaleSafe do not depend on each other.
 */
using System;
using System.Drawing;

namespace SocialImages
{
    public static class BitmapTasks
    {
        public static Bitmap ToSize(int size, bool keepAspectRatio, Bitmap source)
        {
            if (!keepAspectRatio)
            {
                return new Bitmap(source, size, size);
            }
            // The longer side is scaled to size. For example, 300×200 at size 100 gives a scale of
            // 1/3 and a result of 100×67. Math.Max(1) stops a 1000×1 strip from rounding to a zero
            // height.
            double scale = (double)size / Math.Max(source.Width, source.Height);
            return new Bitmap(source, Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        }

        public static Bitmap ToGrayscaleSafe(Bitmap source)
        {
            Bitmap gray = new Bitmap(source.Width, source.Height);
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Color pixel = source.GetPixel(x, y);
                    // The weights sum to 1, so luminance stays within 0–255; pure red 255 gives
                    // 76. Alpha is copied unchanged.
                    int luminance = (int)Math.Round(0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B);
                    gray.SetPixel(x, y, Color.FromArgb(pixel.A, luminance, luminance, luminance));
                }
            }
            return gray;
        }
    }
}
