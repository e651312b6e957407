/*
 * One scale level's coefficient thumbnail of a layer; it owns the image.
 */
using System;
using LeBaiTu.Imaging;

namespace Utility
{
    internal sealed class Thumbnail : IDisposable
    {
        public Thumbnail(IBitmapData image, int scale)
        {
            Image = image;
            Scale = scale;
        }

        public IBitmapData Image { get; }
        public int Scale { get; }

        public void Dispose() => Image.Dispose();
    }
}
