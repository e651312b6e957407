// Test helpers: draw images of known content and read their pixels back.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using LeBaiTu.Imaging;
using BitmapData = LeBaiTu.Imaging.BitmapData;

namespace Tests
{
    internal static class Draw
    {
        /// <summary>
        /// Each byte goes to offset y * Stride + x * Channels + c, so channels sit interleaved
        /// within a pixel and any row padding past width * Channels is not written. The pixel
        /// callback gets (x, y, channel); for a BGR_8U image, channel 2 of pixel (3, 1) lands at
        /// Stride + 9 + 2.
        /// </summary>
        public static unsafe BitmapData Image(int width, int height, PixelFormatInfo format, Func<int, int, int, byte> pixel)
        {
            var image = new BitmapData(width, height, format, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < format.Channels; c++)
                        ((byte*)image.Scan0)[y * image.Stride + x * format.Channels + c] = pixel(x, y, c);
            return image;
        }

        public static BitmapData Gray(int width, int height, Func<int, int, byte> pixel) => Image(width, height, PixelFormatInfo.Gray_8U, (x, y, c) => pixel(x, y));

        /// <summary>
        /// Uses the same offset formula as Image, so a value drawn there reads back unchanged. The
        /// default c of 0 is the only channel of a gray image.
        /// </summary>
        public static unsafe byte At(IBitmapData image, int x, int y, int c = 0) => ((byte*)image.Scan0)[y * image.Stride + x * image.PixelFormat.Channels + c];

        /// <summary>An 8-bit indexed or 24-bit bitmap with the pixels drawn.</summary>
        public static Bitmap Bitmap(int width, int height, bool colour, Func<int, int, int, byte> pixel)
        {
            // Without colour the bitmap is 8-bit indexed. The drawn copy takes the adapter's pixel
            // format, so CopyPixelsTo writes bytes laid out the way the bitmap expects, starting
            // at (0, 0).
            var bitmap = new Bitmap(width, height, colour ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);
            using (var data = LeBaiTu.Imaging.GDI.BitmapHelper.CreateAdapter(bitmap))
            using (var drawn = Image(width, height, data.PixelFormat, pixel))
                drawn.CopyPixelsTo(data, 0, 0);
            return bitmap;
        }

        /// <summary>
        /// The adapter is opened only for this one read and is disposed before the value is
        /// returned.
        /// </summary>
        public static byte At(Bitmap bitmap, int x, int y, int c = 0)
        {
            using (var data = LeBaiTu.Imaging.GDI.BitmapHelper.CreateAdapter(bitmap))
                return At(data, x, y, c);
        }

        public static bool In(int x, int y, Rectangle rect) => rect.Contains(x, y);
    }
}
