using System;
using System.Drawing;

namespace SocialImages
{
    public static class BitmapTasks
    {
        /// <summary>A new bitmap whose longer side is size; the other keeps the source's proportions when asked, else it is size too.</summary>
        public static Bitmap ToSize(int size, bool keepAspectRatio, Bitmap source)
        {
            int width = size;
            int height = size;
            if (keepAspectRatio && source.Width > source.Height)
            {
                height = Math.Max(1, (int)Math.Round((double)size * source.Height / source.Width));
            }
            else if (keepAspectRatio && source.Height > source.Width)
            {
                width = Math.Max(1, (int)Math.Round((double)size * source.Width / source.Height));
            }
            return new Bitmap(source, width, height);
        }

        public static Bitmap ToGrayscaleSafe(Bitmap source)
        {
            Bitmap gray = new Bitmap(source.Width, source.Height);
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    Color pixel = source.GetPixel(x, y);
                    int luminance = (int)Math.Round(0.299 * pixel.R + 0.587 * pixel.G + 0.114 * pixel.B);
                    gray.SetPixel(x, y, Color.FromArgb(pixel.A, luminance, luminance, luminance));
                }
            }
            return gray;
        }
    }
}
