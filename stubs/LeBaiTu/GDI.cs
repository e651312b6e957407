/*
 * Stand-in for the maker's LeBaiTu.Imaging.GDI (not served by any registry): an IBitmapData over
 * the locked pixels of a System.Drawing bitmap, unlocked again on Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace LeBaiTu.Imaging.GDI
{
    public sealed class GDIBitmapAdapter : IBitmapData
    {
        private readonly Bitmap _bitmap;
        private System.Drawing.Imaging.BitmapData _locked;

        internal GDIBitmapAdapter(Bitmap bitmap)
        {
            _bitmap = bitmap;
            _locked = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            PixelFormat = bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb ? PixelFormatInfo.BGR_8U : PixelFormatInfo.Gray_8U;
        }

        public IntPtr Scan0 => _locked.Scan0;
        public int Width => _locked.Width;
        public int Height => _locked.Height;
        public int Stride => _locked.Stride;
        public PixelFormatInfo PixelFormat { get; }

        public void Dispose()
        {
            if (_locked != null)
                _bitmap.UnlockBits(_locked);
            _locked = null;
        }
    }

    public static class BitmapHelper
    {
        public static GDIBitmapAdapter CreateAdapter(Bitmap bitmap) => new GDIBitmapAdapter(bitmap);
    }
}
