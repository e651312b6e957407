/*
 * Runs the imaging toolbox on small images whose pixel values follow known formulas, so each
 * expected number can be worked out by hand. Gradient gives each pixel the value x + 10y, so a
 * pixel read back names its own source position. The tests cover crops, Bayer demosaicing and
 * channel extraction, template search, block-average downscaling, outline finding and ROI
 * transforms, histograms and colour picking, morphology, line finding and brightness fitting.
 * Failing calls return false, null or zero and put a message in the shared static LastError, which
 * the tests read right after the call that failed.
 */
using System;
using System.Drawing;
using LeBaiTu.Imaging;
using LeBaiTu.Imaging.GDI;
using Utility;
using Xunit;

namespace Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// The images used keep this below 256; the 10x8 image peaks at 9 + 70 = 79.
        /// </summary>
        private static byte Gradient(int x, int y) => (byte)(x + 10 * y);

        [Fact]
        public void Crops_CutAtACornerOrTurnedAroundTheCentreAndClear()
        {
            // Cropping (2, 3, 4, 2) maps output (1, 1) to source (3, 4).
            using (var gray = Draw.Gray(10, 8, Gradient))
            using (var straight = Tools.getSubGray(gray.Scan0, 10, gray.Stride, 8, new Rectangle(2, 3, 4, 2)))
            using (var turned = Tools.getSubGray(gray.Scan0, 10, gray.Stride, 8, new Rectangle(2, 3, 4, 2), 90))
            using (var turnedData = Tools.getSubGray(gray, new Rectangle(2, 3, 4, 2), 180))
            {
                Assert.Equal(Gradient(3, 4), Draw.At(straight, 1, 1));
                // Output (0, 0) lies 1.5 left and 0.5 above the centre (4, 4): turned by 90° that is (4.5, 2.5).
                Assert.Equal(Gradient(4, 2), Draw.At(turned, 0, 0));
                // Turned by 180°, the offset (-1.5, -0.5) from the centre (4, 4) becomes (+1.5,
                // +0.5), which is (5.5, 4.5) and is read as (5, 4).
                Assert.Equal(Gradient(5, 4), Draw.At(turnedData, 0, 0));

                // Only the part of the rectangle inside the 10x8 image is set to 255. (9, 7) lies
                // in it, and (7, 7) lies left of it and keeps its value.
                Tools.clearSubGray(gray.Scan0, 10, gray.Stride, 8, new Rectangle(8, 6, 5, 5));
                Assert.Equal(255, Draw.At(gray, 9, 7));
                Assert.Equal(Gradient(7, 7), Draw.At(gray, 7, 7));

                var sub = new LeBaiTu.Imaging.BitmapData(3, 3, PixelFormatInfo.Gray_8U, true);
                // Output (1, 2) reads source (9, 2), so the 3x3 window starts at (8, 0). Output
                // (2, 0) would be source x = 10, past the right edge, and comes out 0.
                Tools.getSubGray(gray, sub.Scan0, 3, sub.Stride, 3, 8, 0);
                Assert.Equal(Gradient(9, 2), Draw.At(sub, 1, 2));
                Assert.Equal(0, Draw.At(sub, 2, 0));
                sub.Dispose();
            }
            // Each byte is x + 10y + 100c, so a value names both its pixel and its channel.
            using (var dib = Draw.Image(6, 6, PixelFormatInfo.BGR_8U, (x, y, c) => (byte)(x + 10 * y + 100 * c)))
            using (var subDib = Tools.getSubDIB(dib, new Point(3, 3), new Size(2, 2), 180))
            using (var subGray = Tools.getSubGrayFromDIB(dib.Scan0, 6, 6, new Rectangle(1, 1, 2, 2)))
            {
                // Channel 2 of output (0, 0) is expected to be source (3, 3), which is 3 + 30 +
                // 200.
                Assert.Equal(3 + 30 + 200, Draw.At(subDib, 0, 0, 2));
                // Output (1, 1) equals channel 1 of source (2, 2), 22 + 100, so this gray is taken
                // from green.
                Assert.Equal((2 + 20) + 100, Draw.At(subGray, 1, 1));
                using (var gray = Draw.Gray(2, 2, Gradient))
                    Assert.Null(Tools.getSubDIB(gray, Point.Empty, new Size(1, 1), 0));
            }
        }

        [Fact]
        public void Colour_DemosaicsConvertsAndPicksTheLayer()
        {
            // BGGR: blue 10 at (0, 0), greens 20 and 40, red 90 at (1, 1).
            using (var bayer = Draw.Bitmap(2, 2, false, (x, y, c) => (byte)(x == y ? (x == 0 ? 10 : 90) : (x == 1 ? 20 : 40))))
            {
                // At green site (1, 0), blue is 10, green is 30 (the mean of 20 and 40), and red
                // is 90.
                Assert.True(Tools.Bayer2DIB(Tools.BayerType.BGGR, bayer, out Bitmap dib, false));
                Assert.Equal(new[] { 10, 30, 90 }, new int[] { Draw.At(dib, 1, 0, 0), Draw.At(dib, 1, 0, 1), Draw.At(dib, 1, 0, 2) });
                Assert.True(Tools.Bayer2Gray(Tools.BayerType.RGGB, Tools.Channel.RB, bayer, out Bitmap gray, false));
                // Pixel (0, 1) reads 50, the mean of the two diagonal values 10 and 90.
                Assert.Equal(50, Draw.At(gray, 0, 1));
                // A 24-bit input is refused, and LastError holds the 8-bit requirement text.
                Assert.False(Tools.Bayer2DIB(Tools.BayerType.BGGR, dib, out _, false));
                Assert.Equal("Bayer图像必须为8位", Tools.LastError);
                dib.Dispose(); gray.Dispose();
            }
            using (var dib = Draw.Image(2, 1, PixelFormatInfo.BGR_8U, (x, y, c) => (byte)(x == 0 ? 30 * (c + 1) : 200)))
            using (var gray = new LeBaiTu.Imaging.BitmapData(2, 1, PixelFormatInfo.Gray_8U, true))
            using (var bgra = new LeBaiTu.Imaging.BitmapData(2, 1, PixelFormatInfo.BGR_8U, true))
            {
                // Pixel 0's bytes are 30, 60 and 90, so its G value is 60.
                Tools.DIB2Gray(Tools.Channel.G, dib.Scan0, gray.Scan0, 2, gray.Stride, 1, false);
                Assert.Equal(60, Draw.At(gray, 0, 0));
                // Two non-zero values: the colour path with tolerances.
                Tools.getLayerFromDIB(dib, gray, 30, 60, 0, 5, 5, 255, false);
                Assert.Equal(new[] { 255, 0 }, new int[] { Draw.At(gray, 0, 0), Draw.At(gray, 1, 0) });
                // One non-zero value: a threshold on that channel.
                Tools.getLayerFromDIB(dib, gray, 0, 0, 100, 0, 0, 0, false);
                Assert.Equal(new[] { 0, 255 }, new int[] { Draw.At(gray, 0, 0), Draw.At(gray, 1, 0) });
                IntPtr wide = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
                // Pixel 1, gray 255, widens to four bytes of 255 at offset 4. The 8-byte buffer
                // holds two 4-byte pixels.
                Tools.Gray8ToBGRA(gray.Scan0, wide, 2, gray.Stride, 1);
                Assert.Equal(unchecked((int)0xFFFFFFFF), System.Runtime.InteropServices.Marshal.ReadInt32(wide, 4));
                System.Runtime.InteropServices.Marshal.FreeHGlobal(wide);
            }
            // Red is 220 in columns 0 and 1 and 10 elsewhere, so a threshold of 100 marks only
            // those columns.
            using (var dib = Draw.Bitmap(4, 4, true, (x, y, c) => (byte)(x < 2 && c == 2 ? 220 : 10)))
            using (var layer = Tools.getLayerFromDIB(dib, 0, 0, 100, 0, 0, 0, false))
            using (var target = Draw.Bitmap(4, 4, false, (x, y, c) => 0))
            {
                Assert.Equal(255, Draw.At(layer, 1, 3));
                Assert.Equal(0, Draw.At(layer, 2, 3));
                // The overload with a target fills a caller's 8-bit bitmap of the same size and
                // returns true.
                Assert.True(Tools.getLayerFromDIB(dib, target, 0, 0, 100, 0, 0, 0, false));
                Assert.Equal(255, Draw.At(target, 0, 0));
                // An 8-bit source gives null.
                Assert.Null(Tools.getLayerFromDIB(target, 0, 0, 100, 0, 0, 0, false));
                using (var small = Draw.Bitmap(2, 2, false, (x, y, c) => 0))
                    Assert.False(Tools.getLayerFromDIB(dib, small, 0, 0, 100, 0, 0, 0, false));
                Assert.Equal("输入图像宽高与bmp需要一致", Tools.LastError);
            }
        }

        [Fact]
        public void MarkSearch_FindsThePastedTemplate()
        {
            // The template values are ((x² + 3y) mod 7) * 30. The source pastes the 6x5 template
            // at (21, 9) onto a checkerboard of 0 and 40.
            Func<int, int, int, byte> mark = (x, y, c) => (byte)((x * x + 3 * y) % 7 * 30);
            using (var template = Draw.Bitmap(6, 5, false, mark))
            using (var source = Draw.Bitmap(40, 30, false, (x, y, c) => x >= 21 && x < 27 && y >= 9 && y < 14 ? mark(x - 21, y - 9, c) : (byte)((x + y) % 2 * 40)))
            {
                Assert.True(Tools.findMark(source, template, out PointF pos, 1) > 0.99f);
                // The position is the template centre: 21 + 6 / 2 = 24 and 9 + 5 / 2 = 11.5.
                Assert.Equal(new PointF(24, 11.5f), pos);
                Assert.True(Tools.findMarkDetail(source, template, out pos, 1, true) > 0.99f);
                Assert.Equal(new PointF(24, 11.5f), pos);
                using (var data = BitmapHelper.CreateAdapter(template))
                    Assert.True(Tools.findMarkDetail(source, data.Scan0, 6, data.Stride, 5, out pos, 1) > 0.99f);
                Assert.Equal(new PointF(24, 11.5f), pos);
                using (var colour = Draw.Bitmap(4, 4, true, mark))
                    Assert.Equal(0f, Tools.findMarkDetail(colour, template, out _, 1));
            }
        }

        [Fact]
        public void Downscaling_AveragesTheBlockCornersAndRefusesScaleOne()
        {
            using (var gray = Draw.Gray(5, 4, Gradient))
            using (var dib = Draw.Image(4, 4, PixelFormatInfo.BGR_8U, (x, y, c) => (byte)(x + 10 * y + c)))
            using (var dst = new LeBaiTu.Imaging.BitmapData(2, 2, PixelFormatInfo.BGR_8U, true))
            {
                // A factor below 2 is refused, and the out bitmap is null.
                Assert.False(Tools.scaleSmallNearestGray(gray.Scan0, 5, gray.Stride, 4, out Bitmap none, 1));
                Assert.Null(none);
                Assert.Equal("缩小倍率不得小于2", Tools.LastError);
                Assert.True(Tools.scaleSmallNearestGray(gray.Scan0, 5, gray.Stride, 4, out Bitmap small, 2));
                Assert.Equal(new Size(2, 2), small.Size);
                // Output (1, 1) averages the 2x2 block at (2, 2): (22 + 23 + 32 + 33) / 4 = 27 in
                // integer division. The 5-wide image gives 2 columns.
                Assert.Equal((22 + 23 + 32 + 33) / 4, Draw.At(small, 1, 1));
                Assert.True(Tools.scaleSmallNearestDIB2Gray(dib.Scan0, 4, dib.Stride, 4, out Bitmap smallGray, 2));
                // The DIB adds c to each byte, and this result is one more than the gray case,
                // which is channel 1.
                Assert.Equal((22 + 23 + 32 + 33) / 4 + 1, Draw.At(smallGray, 1, 1));
                Assert.True(Tools.ScaleSmallNearestDIB(dib, dst, 2));
                // Channel 2 of the 2x2 BGR output gets the same block average plus 2.
                Assert.Equal((22 + 23 + 32 + 33) / 4 + 2, Draw.At(dst, 1, 1, 2));
                // A gray input is refused, and so is a factor of 1.
                Assert.False(Tools.ScaleSmallNearestDIB(gray, dst, 2));
                Assert.Equal("输入图片必须为24位图片", Tools.LastError);
                Assert.False(Tools.ScaleSmallNearestDIB(dib, dst, 1));
                small.Dispose(); smallGray.Dispose();
            }
        }

        [Fact]
        public void OuterBox_FindsTheDrawnRectangleAndTransformsRois()
        {
            var rect = new Rectangle(12, 7, 20, 9);
            using (var gray = Draw.Bitmap(50, 30, false, (x, y, c) => (byte)(rect.Contains(x, y) ? 200 : 20)))
            using (var dib = Draw.Bitmap(50, 30, true, (x, y, c) => (byte)(rect.Contains(x, y) && c == 1 ? 200 : 20)))
            {
                // A threshold of 100 lies between 200 inside and 20 outside, so the box is exactly
                // the rectangle, with angle 0.
                Assert.True(Tools.getOutBox(gray, 100, out Rectangle box, out float angle));
                Assert.Equal(rect, box);
                Assert.Equal(0f, angle);
                using (var data = BitmapHelper.CreateAdapter(gray))
                    Tools.getOutBox(data.Scan0, 50, data.Stride, 30, 250, out box, out _);
                Assert.Equal(Rectangle.Empty, box);
                // With V2, the green channel is used, and there the rectangle is 200.
                Assert.True(Tools.getOutBoxDIB(dib, 100, new CopperLayerColor { V2 = 100 }, out box, out _, false));
                Assert.Equal(rect, box);
                // The gray overload refuses a 24-bit bitmap.
                Assert.False(Tools.getOutBox(dib, 100, out _, out _));
            }
            var roi = new Rectangle(30, 5, 10, 4);
            float roiAngle = 0;
            // The ROI centre (35, 7) lies at (15, -3) from the box centre (20, 10). Turned by 90°,
            // that becomes (3, 15), so the new centre is (120, 210) + (3, 15) = (123, 225). The
            // size stays 10x4 and the angle becomes 90.
            Tools.transformROI_OutBox2Global(new Rectangle(100, 200, 40, 20), 90, ref roi, ref roiAngle);
            Assert.Equal(new Rectangle(118, 223, 10, 4), roi);
            Assert.Equal(90f, roiAngle);
            // The reverse transform restores the ROI and sets its angle back to 0.
            Tools.transformROI_Global2OutBox(new Rectangle(100, 200, 40, 20), 90, ref roi, ref roiAngle);
            Assert.Equal(new Rectangle(30, 5, 10, 4), roi);
            Assert.Equal(0f, roiAngle);
        }

        [Fact]
        public void HistogramAndColourPick_CountAndAverageTheChannels()
        {
            // Red is 100 in columns 0 to 4 and 200 in the rest. Green is 10 and blue is 0
            // throughout.
            using (var dib = Draw.Bitmap(10, 10, true, (x, y, c) => (byte)(c == 2 ? (x < 5 ? 100 : 200) : c * 10)))
            {
                // The 100 pixels split as 50 at red 100 and 50 at red 200.
                Assert.True(Tools.getDIBHistogram(dib, 0, out int[] blue, out int[] green, out int[] red));
                Assert.Equal(100, blue[0]);
                Assert.Equal(100, green[10]);
                Assert.Equal(50, red[100]);
                // rgb comes back ordered R, G, B, and color ordered B, G, R. Around (1, 1), the
                // window stays in columns where red is 100.
                Assert.True(Tools.pickColor(dib, 0, 1, 1, out int[] rgb, out int[] color));
                Assert.Equal(new[] { 100, 10, 0 }, rgb);
                Assert.Equal(new[] { 0, 10, 100 }, color);
                // A 7x7 square around (5, 5) holds columns 2..8: three of 100 and four of 200.
                Tools.pickColor(dib, 0, 5, 5, out rgb, out _);
                // (300 + 800) / 7 = 157 in integer division.
                Assert.Equal((3 * 100 + 4 * 200) / 7, rgb[0]);
                using (var gray = Draw.Bitmap(2, 2, false, (x, y, c) => 0))
                    Assert.False(Tools.pickColor(gray, 0, 0, 0, out _, out _));
            }
        }

        [Fact]
        public void Morphology_ErodesExpandsCutsCornersAndTestsBlanks()
        {
            // The square covers x and y from 3 to 7.
            Func<int, int, byte> square = (x, y) => (byte)(x >= 3 && x < 8 && y >= 3 && y < 8 ? 255 : 0);
            using (var gray = Draw.Gray(12, 12, square))
            {
                // Eroding by 1 strips the square's edge. (3, 3) clears, and the 3x3 core from 4 to
                // 6 remains.
                Tools.erode(gray.Scan0, 12, gray.Stride, 12, 1);
                Assert.Equal(new[] { 0, 255 }, new int[] { Draw.At(gray, 3, 3), Draw.At(gray, 4, 4) });
                // Expanding that core by 2 grows it to 2..8, so (2, 2) is set and (1, 1) is not.
                Tools.expand(gray.Scan0, 12, gray.Stride, 12, 2);
                Assert.Equal(new[] { 255, 0 }, new int[] { Draw.At(gray, 2, 2), Draw.At(gray, 1, 1) });
            }
            using (var gray = Draw.Gray(12, 12, (x, y) => (byte)(square(x, y) > 0 || (x == 10 && y == 1) ? 255 : 0)))
            {
                // The opening removes the lone pixel and keeps the square.
                Tools.cutCornor(gray.Scan0, 12, gray.Stride, 12, 1, 1);
                // The lone pixel at (10, 1) is gone, and the square's corner (3, 3) survives.
                Assert.Equal(new[] { 0, 255 }, new int[] { Draw.At(gray, 10, 1), Draw.At(gray, 3, 3) });
                // After inversion, the square is 0 and the background is 255.
                Tools.inverseGray(gray.Scan0, 12, gray.Stride, 12);
                Assert.Equal(0, Draw.At(gray, 3, 3));
                // With true, x maps to 11 - x, so columns 3 to 7 move to 4 to 8 and (8, 3) is
                // inside the square.
                Tools.flip(gray.Scan0, 12, gray.Stride, 12, true);
                Assert.Equal(0, Draw.At(gray, 8, 3));
                // With false, rows flip the same way, so the square now spans 4 to 8 on both axes.
                Tools.flip(gray.Scan0, 12, gray.Stride, 12, false);
                Assert.Equal(0, Draw.At(gray, 8, 8));
                // Columns 0 to 3 are all 255 background and are not blank at 100. The single pixel
                // (4, 4), now 0 inside the square, is blank.
                Assert.False(Tools.isBlank(gray.Scan0, 4, gray.Stride, 12, 100));
                Assert.True(Tools.isBlank(gray.Scan0 + 4 * gray.Stride + 4, 1, gray.Stride, 1, 100));
            }
            using (var gray = Draw.Bitmap(2, 1, false, (x, y, c) => (byte)(x * 100)))
            {
                Tools.inverseGray(gray);
                // 255 - 100 = 155.
                Assert.Equal(155, Draw.At(gray, 1, 0));
            }
            using (var src = Draw.Gray(10, 10, (x, y) => (byte)(y == 2 ? 255 : 0)))
            using (var dst = new LeBaiTu.Imaging.BitmapData(10, 10, PixelFormatInfo.Gray_8U, true))
            using (var dib = Draw.Image(10, 10, PixelFormatInfo.BGR_8U, (x, y, c) => (byte)(y == 2 ? 255 : 0)))
            using (var dibDst = new LeBaiTu.Imaging.BitmapData(10, 10, PixelFormatInfo.BGR_8U, true))
            {
                // The bright row 2 is expected at (0, 2) unmoved and at (8, 6), shifted down by 4
                // rows at column 8.
                Tools.skewVerticalGray(src.Scan0, 10, src.Stride, 10, 0, 10, 5, dst.Scan0, 10, dst.Stride, 10, 0, false);
                Assert.Equal(new[] { 255, 255 }, new int[] { Draw.At(dst, 0, 2), Draw.At(dst, 8, 6) });
                Tools.skewVerticalDIB(dib.Scan0, 10, dib.Stride, 10, 0, 10, -2, dibDst.Scan0, 10, dibDst.Stride, 10, 0, false);
                // With -2, the row is expected shifted up to row 0 at the right-hand column 9.
                Assert.Equal(255, Draw.At(dibDst, 9, 0, 2));
            }
        }

        [Fact]
        public void LinesAndBrightness_FindLinesAndMoveThePercentiles()
        {
            // Columns 4 to 6 and column 12 are black, column 16 is white, and the rest are 200.
            using (var gray = Draw.Gray(20, 10, (x, y) => (byte)(x >= 4 && x < 7 || x == 12 ? 0 : x == 16 ? 255 : 200)))
            {
                // Only 5 is reported, the centre of the three-column band. The one-column line at
                // 12 is not reported.
                Tools.graspVertBlackLine(gray.Scan0, 20, gray.Stride, 10, 2, out float[] lines);
                Assert.Equal(new[] { 5f }, lines);
                // The white column 16 becomes 0, and column 15 keeps its 200.
                Tools.removeVerLine(gray.Scan0, 20, gray.Stride, 10);
                Assert.Equal(new[] { 0, 200 }, new int[] { Draw.At(gray, 16, 5), Draw.At(gray, 15, 5) });
            }
            using (var gray = Draw.Gray(10, 10, (x, y) => (byte)(50 + 10 * x)))
            {
                // The columns run from 50 to 140, and those extremes come back as dark and bright.
                Assert.True(Tools.GetBrightDark(gray, out int dark, out int bright).Success);
                Assert.Equal(new[] { 50, 140 }, new[] { dark, bright });
                // After fitting, dark reads 40 and bright reads 170.
                Assert.True(Tools.FitBrightness(gray, 40, 200, 30).Success);
                Tools.GetBrightDark(gray, out dark, out bright);
                Assert.Equal(new[] { 40, 170 }, new[] { dark, bright });
            }
            // PrebuildCudaEnv is expected to return false here.
            Tools.Validate();
            Assert.False(Tools.PrebuildCudaEnv());
        }
    }
}
