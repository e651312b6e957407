/*
 * Stand-in for the maker's LeBaiTu.Imaging.OpenCvSharp (not served by any registry): hands the
 * image buffers on to the OpenCvSharp4 package.
 */
using System.Runtime.InteropServices;
using global::OpenCvSharp;

namespace LeBaiTu.Imaging.OpenCvSharp
{
    public static class Processor
    {
        internal static Mat ToMat(this IBitmapData data)
        {
            return Mat.FromPixelData(data.Height, data.Width, MatType.CV_8UC(data.PixelFormat.Channels), data.Scan0, data.Stride);
        }

        public static BitmapData CvLut<T>(IBitmapData src, T[] lut) where T : unmanaged
        {
            var dst = new BitmapData(src.Width, src.Height, src.PixelFormat, false);
            GCHandle handle = GCHandle.Alloc(lut, GCHandleType.Pinned);
            try
            {
                using (Mat s = src.ToMat(), d = dst.ToMat())
                using (Mat table = Mat.FromPixelData(1, lut.Length, MatType.CV_8UC(Marshal.SizeOf<T>()), handle.AddrOfPinnedObject()))
                    Cv2.LUT(s, table, d);
            }
            finally
            {
                handle.Free();
            }
            return dst;
        }

        public static BitmapData CvResize(IBitmapData src, double fx, double fy, InterpolationFlags interpolation = InterpolationFlags.Linear)
        {
            var dst = new BitmapData((int)System.Math.Round(src.Width * fx), (int)System.Math.Round(src.Height * fy), src.PixelFormat, false);
            using (Mat s = src.ToMat(), d = dst.ToMat())
                Cv2.Resize(s, d, new Size(dst.Width, dst.Height), 0, 0, interpolation);
            return dst;
        }
    }

    public static class ChannelExtract
    {
        public static BitmapData CvExtractChannel(IBitmapData src, int channel)
        {
            var dst = new BitmapData(src.Width, src.Height, PixelFormatInfo.Gray_8U, false);
            using (Mat s = src.ToMat(), d = dst.ToMat())
                Cv2.ExtractChannel(s, d, channel);
            return dst;
        }
    }
}
