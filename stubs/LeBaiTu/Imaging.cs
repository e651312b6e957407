/*
 * Stand-in for the maker's LeBaiTu.Imaging (not served by any registry): unmanaged image buffers
 * whose rows are 4-byte aligned like a GDI bitmap, with only the members the libraries call.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace LeBaiTu.Imaging
{
    public sealed class PixelFormatInfo
    {
        public static readonly PixelFormatInfo Gray_8U = new PixelFormatInfo(1);
        public static readonly PixelFormatInfo BGR_8U = new PixelFormatInfo(3);

        private PixelFormatInfo(int channels) { Channels = channels; }

        public int Channels { get; }
    }

    public readonly struct Gray_8U
    {
        public readonly byte Value;

        public Gray_8U(byte value) { Value = value; }
    }

    public interface IBitmapData : IDisposable
    {
        IntPtr Scan0 { get; }
        int Width { get; }
        int Height { get; }
        int Stride { get; }
        PixelFormatInfo PixelFormat { get; }
    }

    public sealed class BitmapData : IBitmapData
    {
        private readonly bool _owned;

        public BitmapData(int width, int height, PixelFormatInfo pixelFormat, bool clear)
            : this(IntPtr.Zero, width, height, (width * pixelFormat.Channels + 3) & ~3, pixelFormat)
        {
            _owned = true;
            Scan0 = Marshal.AllocHGlobal(Math.Max(1, Stride * height));
            if (clear)
                this.Clear(0);
        }

        internal BitmapData(IntPtr scan0, int width, int height, int stride, PixelFormatInfo pixelFormat)
        {
            Scan0 = scan0;
            Width = width;
            Height = height;
            Stride = stride;
            PixelFormat = pixelFormat;
        }

        public IntPtr Scan0 { get; private set; }
        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }
        public PixelFormatInfo PixelFormat { get; }

        public void Dispose()
        {
            if (_owned && Scan0 != IntPtr.Zero)
                Marshal.FreeHGlobal(Scan0);
            Scan0 = IntPtr.Zero;
        }
    }

    public static class BitmapDataExtensions
    {
        public static Rectangle GetRectangle(this IBitmapData data) => new Rectangle(0, 0, data.Width, data.Height);

        /// <summary>A view on part of the image that shares its pixels; disposing it frees nothing.</summary>
        public static BitmapData CreateSubRef(this IBitmapData data, int x, int y, int width, int height)
        {
            return new BitmapData(data.Scan0 + y * data.Stride + x * data.PixelFormat.Channels, width, height, data.Stride, data.PixelFormat);
        }

        public static BitmapData CloneData(this IBitmapData data, bool copyPixels)
        {
            var clone = new BitmapData(data.Width, data.Height, data.PixelFormat, !copyPixels);
            if (copyPixels)
                data.CopyPixelsTo(clone, 0, 0);
            return clone;
        }

        /// <summary>Copies every pixel into dst with its top-left at (x, y), clipped to dst.</summary>
        public static unsafe void CopyPixelsTo(this IBitmapData src, IBitmapData dst, int x, int y)
        {
            int bpp = src.PixelFormat.Channels;
            for (int row = Math.Max(0, -y); row < src.Height && row + y < dst.Height; row++)
            {
                int col = Math.Max(0, -x);
                int count = Math.Min(src.Width, dst.Width - x) - col;
                if (count > 0)
                    Buffer.MemoryCopy((byte*)src.Scan0 + row * src.Stride + col * bpp, (byte*)dst.Scan0 + (row + y) * dst.Stride + (col + x) * bpp, count * bpp, count * bpp);
            }
        }

        public static unsafe void Clear(this IBitmapData data, byte value)
        {
            for (int row = 0; row < data.Height; row++)
                new Span<byte>((byte*)data.Scan0 + row * data.Stride, data.Width * data.PixelFormat.Channels).Fill(value);
        }
    }
}
