/*
 * Holds one layer's grayscale thumbnail and the images derived from it. Init remaps the source
 * through a lookup table into ThumbGray8 and pastes a processed label patch over it. It then
 * builds coefficient thumbnails at each scale level and sets MarginWidth from the board's outer
 * box. GetThumbnail reads those thumbnails by scale, and GetLabelRectInSample carries LabelRect
 * into a sample's outer-box frame. Dispose releases the thumbnails and every image held here,
 * including the source passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Linq;
using LeBaiTu.Imaging;
using LeBaiTu.Imaging.OpenCvSharp;
using OpenCvSharp;


namespace Utility
{
    public struct CoefMatchResult
    {
        public string FullName { get; }
        public float CoefMatchRate { get; }
        public CoefMatchResult(string fullName, float coefMatchRate)
        {
            this.FullName = fullName;
            this.CoefMatchRate = coefMatchRate;
        }
        /// <summary>
        /// For example, a rate of 0.5f with name "A/top" prints as "0.500 | A/top".
        /// </summary>
        public override string ToString() => $"{CoefMatchRate:F3} | {FullName}";
    }

    [DebuggerDisplay("{FullName} | {LayerColor}")]
    public sealed class LayerItem : IDisposable
    {
        /// <summary>
        /// The first two tables map 0 to 1, and 160 to 200 and 255 to 255; they differ only in
        /// mapping 152 to 0 or to 255. The coef table sends 152, 160 to 200 and 255 to 255, and
        /// gives input 0 the default like every other unlisted value.
        /// </summary>
        private static readonly Gray_8U[] LutTableNoBoardSide = GetLutTableNoBoardSide();
        private static readonly Gray_8U[] LutTableUseBoardSide = GetLutTableUseBoardSide();
        private static readonly Gray_8U[] LutTableCoef = GetLutTableCoef();
        private static Gray_8U[] GetLutTableNoBoardSide()
        {
            Gray_8U[] lut = new Gray_8U[256];
            for (int i = 0; i < lut.Length; i++)
            {
                lut[i] = i switch
                {
                    0 => new Gray_8U(1),
                    >= 160 and <= 200 or 255 => new Gray_8U(255),
                    152 => new Gray_8U(0),
                    _ => default,
                };
            }
            return lut;
        }
        private static Gray_8U[] GetLutTableUseBoardSide()
        {
            Gray_8U[] lut = new Gray_8U[256];
            for (int i = 0; i < lut.Length; i++)
            {
                lut[i] = i switch
                {
                    0 => new Gray_8U(1),
                    >= 160 and <= 200 or 255 => new Gray_8U(255),
                    152 => new Gray_8U(255),
                    _ => default,
                };
            }
            return lut;
        }
        private static Gray_8U[] GetLutTableCoef()
        {
            Gray_8U[] lut = new Gray_8U[256];
            for (int i = 0; i < lut.Length; i++)
            {
                lut[i] = i switch
                {
                    >= 160 and <= 200 or 255 or 152 => new Gray_8U(255),
                    _ => default,
                };
            }
            return lut;
        }
        public int[] ScaleLevels { get; private set; }
        public string FullName { get; }
        public string Name { get; }
        public string Layer { get; }
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Stays 100 until Init runs; Init then sets it to half the padding, or to 100 when no
        /// outer box is found.
        /// </summary>
        public int MarginWidth { get; private set; } = 100;
        public int BoardDarkness { get; set; } = -1;
        public int BoardBrightness { get; set; } = -1;
        public int PromotePrecise { get; set; } = 0;
        public IBitmapData ThumbGray8Src { get; private set; }
        public IBitmapData ThumbGray8 { get; private set; }
        public Rectangle OutBoxThumbnail { get; set; }
        public float OutBoxAngle { get; set; }
        public CopperLayerColor LayerColor { get; set; }
        public Rectangle LabelRect { get; private set; }
        public BitmapData LabelImage { get; private set; }
        public Rectangle LabelMask { get; set; }
        public bool UseBoardSide { get; }
        /// <summary>
        /// Keyed by scale level; SortedList.Add throws if Init receives the same level twice.
        /// </summary>
        private readonly SortedList<int, Thumbnail> _thumbnails = new SortedList<int, Thumbnail>();
        public LayerItem(string name, string layer, IBitmapData thumbGray8, Rectangle labelRect, bool useBoardSide)
        {
            this.Name = name;
            this.Layer = layer;
            this.FullName = name + "/" + layer;
            this.ThumbGray8Src = thumbGray8;
            this.LabelRect = labelRect;
            this.UseBoardSide = useBoardSide;
        }
        internal void Init(params int[] scaleLevels)
        {
            // A null or empty argument falls back to the single level 20.
            if (scaleLevels == null || scaleLevels.Length < 1)
                scaleLevels = new int[] { 20 };
            ScaleLevels = scaleLevels;
            // The lookup result is a new image, so ThumbGray8Src stays unchanged for the label cut
            // and the coef thumbnails below.
            this.ThumbGray8 = Processor.CvLut<Gray_8U>(ThumbGray8Src, UseBoardSide ? LutTableUseBoardSide : LutTableNoBoardSide);
            // 切割二维码块区域
            Rectangle labelRect = LabelRect;
            if (labelRect.Width > 0 && labelRect.Height > 0)
            {
                LabelImage = new BitmapData(labelRect.Width, labelRect.Height, PixelFormatInfo.Gray_8U, true);
                Tools.getSubGray(ThumbGray8Src.Scan0, ThumbGray8Src.Width, ThumbGray8Src.Stride, ThumbGray8Src.Height, LabelImage.Scan0, LabelImage.Width, LabelImage.Stride, LabelImage.Height, LabelRect.X, LabelRect.Y);
                // LabelMask is read only here, so it must be set before Init. It is in thumbnail
                // coordinates and is shifted into label-local ones: a mask at (120,80) with the
                // label at (100,50) clears from (20,30).
                if (LabelMask != Rectangle.Empty)
                {
                    Rectangle rect = LabelMask;
                    rect.X -= LabelRect.X; rect.Y -= LabelRect.Y;
                    Tools.clearSubGray(LabelImage.Scan0, LabelImage.Width, LabelImage.Stride, LabelImage.Height, rect);
                }
                DllInvoke.monolizeDll(LabelImage.Scan0, LabelImage.Width, LabelImage.Stride, LabelImage.Height);
                // Pastes the patch back at the label origin, so that area of ThumbGray8 holds the
                // patch built from the source rather than the lookup result.
                LabelImage.CopyPixelsTo(ThumbGray8, labelRect.X, labelRect.Y);
            }

            // 根据系数表提取用于访问特征检查的缩略图
            using (IBitmapData coefGray8 = Processor.CvLut<Gray_8U>(ThumbGray8Src, LutTableCoef))
            {
                foreach (var scaleLevel in scaleLevels)
                {
                    // A level above 1 shrinks by 1/level with area interpolation; for example,
                    // level 20 turns 1000x800 into 50x40. A level of 1 or less keeps a full-size
                    // clone.
                    if (scaleLevel > 1)
                        _thumbnails.Add(scaleLevel, new Thumbnail(Processor.CvResize(coefGray8, 1f / scaleLevel, 1f / scaleLevel, InterpolationFlags.Area), scaleLevel));
                    else
                        _thumbnails.Add(scaleLevel, new Thumbnail(coefGray8.CloneData(true), scaleLevel));
                }
                int padding = GetPadding();
                // A padding of 200 gives a MarginWidth of 100.
                MarginWidth = padding < 0 ? 100 : padding / 2;
            }
        }
        internal OutBox GetLabelRectInSample(Rectangle sampleOutBox, float sampleOutBoxAngle)
        {
            // The ROI goes from global coordinates into the thumbnail's outer-box frame, then out
            // to global through the sample's box. OutBoxThumbnail and OutBoxAngle must be set
            // first.
            Rectangle roi = LabelRect;
            float angle = default;
            Tools.transformROI_Global2OutBox(OutBoxThumbnail, OutBoxAngle, ref roi, ref angle);
            Tools.transformROI_OutBox2Global(sampleOutBox, sampleOutBoxAngle, ref roi, ref angle);
            return new OutBox { ROI = roi, Angle = angle };
        }
        private int GetPadding()
        {
            int searchSize = 500;
            // Only the top-left corner, at most 500x500, is searched for the outer box.
            using (var src = ThumbGray8Src.CreateSubRef(0, 0, Math.Min(searchSize, ThumbGray8Src.Width), Math.Min(searchSize, ThumbGray8Src.Height)))
            {
                Tools.getOutBox(src.Scan0, src.Width, src.Stride, src.Height, 200, out Rectangle box, out float angle);
                if (box.Width < 1 || box.Height < 1)
                    return -1;
                // Takes the nearer of the left and top gaps. A gap under 50 becomes 200, so a box
                // at (30,120) gives 200 while (80,120) gives 80.
                int edge = Math.Min(box.X, box.Y);
                if (edge < 50) edge = 200;
                return edge;
            }
        }
        /// <summary>
        /// Throws KeyNotFoundException for a scale that was not passed to Init.
        /// </summary>
        public IBitmapData GetThumbnail(int scale) => _thumbnails[scale].Image;
        public void Dispose()
        {
            foreach (var item in _thumbnails.Values)
                item.Dispose();
            _thumbnails.Clear();
            ThumbGray8Src?.Dispose();
            LabelImage?.Dispose();
            ThumbGray8?.Dispose();
            this.IsDisposed = true;
        }
    }
}
