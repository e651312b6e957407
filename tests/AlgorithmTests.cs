/*
 * Checks FlawInspector's Algorithm on small images drawn in code, so every expected number follows
 * from the drawn shapes. Find wraps FindSuspectedFlaws with one fixed set of settings, passes no
 * sample mask and keeps only what the tests assert. The main test feeds Find's position and
 * suspects into Inspect, as the example program does. The others check input that is refused,
 * block cutting with a masked square, coordinate turns of 90 degrees and the in-place image steps.
 */
using System;
using System.Drawing;
using System.Linq;
using FlawInspector;
using LeBaiTu.Imaging;
using Utility;
using Xunit;
using BitmapData = LeBaiTu.Imaging.BitmapData;

namespace Tests
{
    public class AlgorithmTests
    {
        // A CAD block with a line and a pad; the sample shows its window at (12, 8) with a cut in
        // the line and an extra blob.
        private static readonly Rectangle Line = new Rectangle(0, 28, 80, 6), Pad = new Rectangle(50, 12, 8, 8);
        /// <summary>
        /// The line fills rows 28 to 33 across all 80 columns, and the pad covers columns 50 to 57
        /// and rows 12 to 19.
        /// </summary>
        private static BitmapData Cad() => Draw.Gray(80, 60, (x, y) => (byte)(Draw.In(x, y, Line) || Draw.In(x, y, Pad) ? 255 : 0));
        /// <summary>
        /// Pixel (x, y) shows CAD pixel (x + 12, y + 8), so the line lies on rows 20 to 25. The
        /// blob is tested first and covers columns 8 to 11 and rows 30 to 33. The black band on
        /// columns 20 to 24 runs the full height and cuts the line.
        /// </summary>
        private static BitmapData Sample() => Draw.Gray(60, 40, (x, y) =>
            Draw.In(x, y, new Rectangle(8, 30, 4, 4)) ? (byte)255 :
            Draw.In(x, y, new Rectangle(20, 0, 5, 40)) ? (byte)0 :
            (byte)(Draw.In(x + 12, y + 8, Line) || Draw.In(x + 12, y + 8, Pad) ? 255 : 0));

        private static Found Find(IBitmapData cad, IBitmapData mask, IBitmapData sample)
        {
            var r = Algorithm.FindSuspectedFlaws(cad, mask, sample, sample, null, 5, 2, 0.5f, 2, 3, 0, false, 10, false,
                out Point pos, out float match, out SuspectedFlaw[] flaws, out int[] offset);
            return new Found { Success = r.Success, Pos = pos, Match = match, Flaws = flaws };
        }

        private struct Found
        {
            public bool Success;
            public Point Pos;
            public float Match;
            public SuspectedFlaw[] Flaws;
        }

        [Fact]
        public void GetBuildTime_AnswersTheNativeBuildTime()
        {
            Assert.True(DateTime.TryParse(Algorithm.GetBuildTime().Replace("  ", " "), out _));
        }

        [Fact]
        public void FindSuspectedFlawsAndInspect_PlaceTheSampleAndTypeTheCutAndTheBlob()
        {
            using (var cad = Cad())
            using (var mask = Draw.Gray(80, 60, (x, y) => 255))
            using (var sample = Sample())
            // The same sample in colour: copper (B, G, R) = (40, 80, 200) on green (20, 60, 20).
            using (var dib = Draw.Image(60, 40, PixelFormatInfo.BGR_8U, (x, y, c) => Draw.At(sample, x, y) > 0 ? new byte[] { 40, 80, 200 }[c] : new byte[] { 20, 60, 20 }[c]))
            {
                var found = Find(cad, mask, sample);
                Assert.True(found.Success);
                // This is exactly the offset the sample was drawn from.
                Assert.Equal(new Point(12, 8), found.Pos);
                Assert.Equal(2, found.Flaws.Length);
                // The missing copper has BelongTo 0 and the extra blob has BelongTo 1.
                var cut = found.Flaws.Single(f => f.BelongTo == 0);
                var blob = found.Flaws.Single(f => f.BelongTo == 1);
                // The cut spans columns 20 to 24 and rows 20 to 25, so its centre (22, 22.5) is
                // reported as (22, 23). Adding the offset (12, 8) gives its CAD position (34, 31).
                Assert.Equal(new PointF(22, 23), new PointF(cut.FlawX, cut.FlawY));
                Assert.Equal(new PointF(34, 31), new PointF(cut.RelativeCADX, cut.RelativeCADY));
                // The blob's centre (9.5, 31.5) is reported as (10, 32).
                Assert.Equal(new PointF(10, 32), new PointF(blob.FlawX, blob.FlawY));
                Assert.Equal(0.3f, cut.Reliability, 3);

                var @params = new InspectParams { Line_ConvexPix = 10, ResidualLength = 10 };
                // Each channel of the copper matches the colour image exactly, within tolerance
                // 30. The background differs from it by 20, 20 and 180, and its red channel is far
                // outside that tolerance.
                var copper = new LayerColorInfo { ID = 1, V1 = 40, V2 = 80, V3 = 200, err1 = 30, err2 = 30, err3 = 30 };
                // Find does not return its offsets, so a zeroed array of 100 entries stands in as
                // subOffset.
                Algorithm.Inspect(cad, mask, dib, new LayerColorSet(copper), found.Flaws, @params, found.Pos,
                    5, 20, out Flaw[] flaws, new int[100], false, false, Array.Empty<int>(), 0, 0);
                Assert.Equal(2, flaws.Length);
                var gap = flaws.Single(f => f.Type == FlawType.线路缺口_像素);
                // The gap counts the pixels of the cut: 5 columns by 6 rows gives 30.
                Assert.Equal(30f, gap.FlawValue);
                Assert.Equal(new PointF(22, 23), new PointF(gap.FlawX, gap.FlawY));
                var residual = flaws.Single(f => f.Type == FlawType.残铜);
                // The blob is 4 by 4, which gives 16 pixels.
                Assert.Equal(16f, residual.FlawValue);
                // The blob centre (9.5, 31.5) plus the offset (12, 8), rounded up, gives (22, 40)
                // in the CAD block.
                Assert.Equal(new PointF(22, 40), new PointF(residual.BlockCadX, residual.BlockCadY));
                Assert.Equal(1, residual.BelongTo);
            }
        }

        [Fact]
        public void FindSuspectedFlaws_RefusesAMaskOfAnotherSizeAndASampleNotSmallerThanTheCad()
        {
            using (var cad = Cad())
            using (var smallMask = Draw.Gray(40, 60, (x, y) => 255))
            using (var emptyMask = new BitmapData(0, 0, PixelFormatInfo.Gray_8U, true))
            using (var sample = Sample())
            using (var tooWide = Draw.Gray(80, 40, (x, y) => 0))
            {
                // The mask is 40 wide against the CAD's 80.
                Assert.False(Find(cad, smallMask, sample).Success);
                // The sample is as wide as the CAD, 80, and a 0 by 0 mask does not rescue it.
                Assert.False(Find(cad, emptyMask, tooWide).Success);
                // No mask and a poor match: placed, but no suspects below minMatch.
                using (var noise = Draw.Gray(60, 40, (x, y) => (byte)((x * 7 + y * 13) % 2 * 255)))
                {
                    // The 0 by 0 mask is accepted here as no mask. The value (7x + 13y) mod 2
                    // equals (x + y) mod 2, so the noise is a checkerboard that matches the CAD
                    // poorly.
                    var found = Find(cad, emptyMask, noise);
                    Assert.True(found.Success);
                    Assert.True(found.Match < 0.5f);
                    Assert.Empty(found.Flaws);
                }
            }
        }

        [Fact]
        public void GetBlockFromCad_CutsTheBlockAndMasksTheMaskArea()
        {
            // Sample and CAD share one 200 by 200 box at angle 0, so their coordinates map one to
            // one.
            var box = new OutBox { ROI = new Rectangle(0, 0, 200, 200) };
            var check = new[] { new Poly { Verts = new[] { new Point(0, 0), new Point(199, 0), new Point(199, 199), new Point(0, 199) } } };
            var masked = new[] { new Poly { Verts = new[] { new Point(60, 60), new Point(70, 60), new Point(70, 70), new Point(60, 70) } } };
            BitmapData block = null, blockMask = null, sampleMask = null;
            using (var cad = Draw.Gray(200, 200, (x, y) => (byte)((x + 3 * y) % 256)))
            {
                // Margin 5 around the area at (50, 60) of 40 by 30 gives a block of 50 by 40
                // starting at (45, 55). The centre of the area is (50 + 19.5, 60 + 14.5) = (69.5,
                // 74.5).
                Algorithm.GetBlockFromCad(box, new Rectangle(50, 60, 40, 30), cad, box, check, masked, 5, ref block, ref blockMask, ref sampleMask, out PointF center, out float angle);
                Assert.Equal(new PointF(69.5f, 74.5f), center);
                Assert.Equal(0f, angle);
                Assert.Equal(new Size(50, 40), new Size(block.Width, block.Height));
                // Block pixel (7, 9) is CAD pixel (52, 64), whose value is (52 + 192) mod 256 =
                // 244.
                Assert.Equal((45 + 7 + 3 * (55 + 9)) % 256, Draw.At(block, 7, 9));
                // Block pixel (20, 10) is CAD pixel (65, 65), which lies inside the masked square
                // from 60 to 70. Block pixel (5, 3) is CAD pixel (50, 58), which lies outside it.
                Assert.Equal(0, Draw.At(blockMask, 20, 10));
                Assert.Equal(255, Draw.At(blockMask, 5, 3));
                // Sample-mask pixel (39, 29), the last pixel of the 40 by 30 area, is CAD pixel
                // (89, 89): inside the check polygon and clear of the masked square.
                Assert.Equal(255, Draw.At(sampleMask, 39, 29));
            }
            // The call allocated the three ref outputs, and the caller frees them.
            block.Dispose(); blockMask.Dispose(); sampleMask.Dispose();
        }

        [Fact]
        public void CoordinateConversions_TurnByNinetyDegrees()
        {
            var coord = new PointF(30, 10);
            // Taking the point relative to the block's centre (20, 10) gives (10, 0). Turned by 90
            // degrees it becomes (0, 10), and adding the global centre (100, 100) gives (100,
            // 110).
            Algorithm.CADBlock2Global(new PointF(100, 100), 90, new Size(40, 20), ref coord);
            Assert.Equal(100, coord.X, 3);
            Assert.Equal(110, coord.Y, 3);

            coord = new PointF(60, 25);
            // Relative to the CAD box centre (50, 25), the point is (10, 0). Turned by 90 degrees
            // it becomes (0, 10) and lands beside the board box centre (225, 150), at (225, 160);
            // the turned 100 by 50 CAD box fits the 50 by 100 board box.
            Algorithm.CADPoint2BoardOutbox(new OutBox { ROI = new Rectangle(200, 100, 50, 100), Angle = 90 }, new OutBox { ROI = new Rectangle(0, 0, 100, 50) }, ref coord);
            Assert.Equal(225, coord.X, 3);
            Assert.Equal(160, coord.Y, 3);
        }

        [Fact]
        public void InPlaceSteps_ZeroOutsideTheBoxSkewAndThreshold()
        {
            using (var block = Draw.Gray(20, 20, (x, y) => 255))
            {
                // With the box spanning columns 0 to 13 and the last argument 2, column 12 keeps
                // its value while column 13, still inside the box, is cleared.
                block.ZeroOutboundGray(new OutBox { ROI = new Rectangle(0, 0, 14, 20) }, new Rectangle(0, 0, 20, 20), 2);
                Assert.Equal(255, Draw.At(block, 12, 3));
                Assert.Equal(0, Draw.At(block, 13, 3));
            }
            using (var dib = Draw.Image(10, 10, PixelFormatInfo.BGR_8U, (x, y, c) => (byte)(y == 2 ? 200 : 0)))
            {
                // Row 2 starts at 200 in every channel. After the skew, column 0 still has it on
                // row 2, while column 8 has it on row 6 and is empty on row 2.
                dib.SkewDib(5);
                Assert.Equal(200, Draw.At(dib, 0, 2, 1));
                Assert.Equal(200, Draw.At(dib, 8, 6, 2));
                Assert.Equal(0, Draw.At(dib, 8, 2, 0));
            }
            using (var gray = Draw.Gray(2, 1, (x, y) => (byte)(x == 0 ? 150 : 50)))
            {
                // With threshold 100, the value 150 becomes 255 and the value 50 becomes 0.
                gray.Gray2MonoRemoveWeekEdge(100, 0);
                Assert.Equal(new[] { 255, 0 }, new int[] { Draw.At(gray, 0, 0), Draw.At(gray, 1, 0) });
            }
            Assert.False(Algorithm.PrebuildCudaEnv());
        }
    }
}
