/*
 * Checks a layer library that keeps CAD layers as gray images and matches colour board samples
 * against them. Library builds two 200x160 layers, A and B, from rectangle lists, with thumbnail
 * levels 4 and 2. Sample paints a 240x200 BGR image whose red channel shows one layer's copper at
 * an offset of (20, 20), optionally turned by 180° or enlarged. The tests cover listing, replacing
 * and disposing layers, classifying an unknown sample with or without label OCR, the failure
 * codes, and matching a named layer at a fixed rotation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using LeBaiTu.Common;
using LeBaiTu.Imaging;
using Utility;
using Xunit;

namespace Tests
{
    public class MaterialLibTests
    {
        // Two 200x160 layers whose copper spans (10, 10, 180, 140); the sample shows copper in red.
        private static readonly Rectangle[] LayerA = { new Rectangle(10, 10, 180, 20), new Rectangle(10, 10, 20, 140), new Rectangle(150, 100, 30, 30), new Rectangle(100, 140, 90, 10) };
        /// <summary>
        /// B keeps A's top bar but has its side bar on the opposite edge and its blocks in other
        /// places. The two layers share an outline and differ only inside it.
        /// </summary>
        private static readonly Rectangle[] LayerB = { new Rectangle(10, 10, 180, 20), new Rectangle(170, 10, 20, 140), new Rectangle(20, 110, 30, 30), new Rectangle(10, 140, 60, 10) };
        /// <summary>
        /// Only V3 is set, and Sample varies only channel 2, the red byte in BGR order. The test
        /// that overrides with V2 finds no board.
        /// </summary>
        private static readonly CopperLayerColor Red = new CopperLayerColor { V3 = 128 };

        /// <summary>
        /// A point counts as copper when any rectangle contains it. Points outside the layer are
        /// never copper, which gives Sample its plain border.
        /// </summary>
        private static bool Copper(Rectangle[] layer, int x, int y) => layer.Any(r => r.Contains(x, y));

        private static LayerItem Layer(string name, Rectangle[] rects, Rectangle labelRect = default)
        {
            // CAD image: copper is 255 and background is 0.
            var cad = Draw.Gray(200, 160, (x, y) => (byte)(Copper(rects, x, y) ? 255 : 0));
            // (10, 10, 180, 140) is the union of each list's rectangles; for A, the bar ends at x
            // 10 + 180 = 190 and the bottom strip ends at y 140 + 10 = 150.
            return new LayerItem(name, "top", cad, labelRect, false) { LayerColor = Red, OutBoxThumbnail = new Rectangle(10, 10, 180, 140) };
        }

        /// <summary>The layer drawn at (20, 20) of a 240x200 colour sample, turned by 180° when asked, enlarged by scale.</summary>
        private static IBitmapData Sample(Rectangle[] layer, bool turned = false, int scale = 1) => Draw.Image(240 * scale, 200 * scale, PixelFormatInfo.BGR_8U, (x, y, c) =>
        {
            // Dividing by scale first makes each layer pixel a scale x scale block. Unturned,
            // sample x maps to layer x - 20. Turned, it maps to 219 - x, which is 239 - x (a 180°
            // turn of the 240-wide sample) minus the same 20. For example, turned sample (219,
            // 179) reads layer (0, 0).
            int lx = turned ? 219 - x / scale : x / scale - 20, ly = turned ? 179 - y / scale : y / scale - 20;
            // Channels 0 and 1 are a constant 30. Channel 2 is 220 on copper and 40 elsewhere, the
            // values the brightness test expects.
            return (byte)(c < 2 ? 30 : Copper(layer, lx, ly) ? 220 : 40);
        });

        private static MaterialLib Library(bool withLabel = false)
        {
            // One thumbnail per listed level: at level 4, the 200x160 CAD gives a 50x40 thumbnail.
            var lib = new MaterialLib(new[] { 4, 2 });
            // The optional label rectangle (140, 90, 50, 50) surrounds A's 30x30 block at (150,
            // 100).
            lib.TryAddOrUpdateLayer(Layer("A", LayerA, withLabel ? new Rectangle(140, 90, 50, 50) : default));
            lib.TryAddOrUpdateLayer(Layer("B", LayerB));
            return lib;
        }

        /// <summary>
        /// A single object is both provider and result. Detect counts its calls and returns itself,
        /// so every read gives the same text with confidence 0.9.
        /// </summary>
        private sealed class LabelReader : IOcrProvider, IOcrResult
        {
            public int Reads { get; private set; }
            public float Confidence => 0.9f;
            public string Text => "lot a-top 01";

            public ActionResultValue<IOcrResult> Detect(IBitmapData image)
            {
                Reads++;
                return new ActionResultValue<IOcrResult>(this);
            }
        }

        [Fact]
        public void Layers_AreInitialisedListedUsedReplacedAndCleared()
        {
            var lib = Library();
            Assert.Equal(2, lib.Count);
            Assert.True(lib.Contains("A/top"));
            Assert.Equal(new[] { "A/top", "B/top" }, lib.GetLoadedLayers());
            LayerItem a = null;
            // A known name returns true and passes the stored item to the action. A null name or
            // an unknown name returns false.
            Assert.True(lib.UseLayerItem("A/top", item => a = item));
            Assert.False(lib.UseLayerItem(null, item => { }));
            Assert.False(lib.UseLayerItem("C/top", item => { }));

            // Lookup tables: background 0 becomes 1, copper stays 255; thumbnails shrink by each level.
            Assert.Equal(1, Draw.At(a.ThumbGray8, 0, 0));
            Assert.Equal(255, Draw.At(a.ThumbGray8, 15, 15));
            // 200 / 4 = 50 and 160 / 4 = 40.
            Assert.Equal(new Size(50, 40), new Size(a.GetThumbnail(4).Width, a.GetThumbnail(4).Height));
            // Level-2 pixel (10, 10) covers CAD pixel (20, 20), which lies inside the top bar.
            Assert.Equal(255, Draw.At(a.GetThumbnail(2), 10, 10));
            Assert.Equal(100, a.MarginWidth);

            var labelled = Layer("A", LayerA, new Rectangle(140, 90, 50, 50));
            labelled.LabelMask = new Rectangle(140, 90, 5, 5);
            // A layer with an existing full name replaces the old one. The count stays 2 and the
            // old item is disposed, so a reference obtained earlier must not be used after the
            // replacement.
            lib.TryAddOrUpdateLayer(labelled);
            Assert.True(a.IsDisposed);
            Assert.Equal(2, lib.Count);
            // The label patch is monolised: its background is 0 (not compared) in ThumbGray8.
            Assert.Equal(0, Draw.At(labelled.ThumbGray8, 145, 95));
            // Copper inside the label rectangle stays 255. LabelImage takes the label rectangle's
            // size, 50x50, not LabelMask's size.
            Assert.Equal(255, Draw.At(labelled.ThumbGray8, 160, 110));
            Assert.Equal(new Size(50, 50), new Size(labelled.LabelImage.Width, labelled.LabelImage.Height));

            lib.Clear();
            // Clear empties the library and disposes every item it held.
            Assert.Equal(0, lib.Count);
            Assert.True(labelled.IsDisposed);
            var single = new MaterialLib(new[] { 1 });
            var item1 = Layer("C", LayerB);
            single.TryAddOrUpdateLayer(item1);
            // With the single level 1, the thumbnail keeps the full CAD size.
            Assert.Equal(new Size(200, 160), new Size(item1.GetThumbnail(1).Width, item1.GetThumbnail(1).Height));
            // Disposing the library also disposes the layers it holds.
            single.Dispose();
            Assert.True(item1.IsDisposed);
        }

        [Fact]
        public void ClassifySample_PicksTheShownLayerItsOutlineAngleAndBrightness()
        {
            using (var lib = Library())
            using (var sample = Sample(LayerA))
            {
                // The call passes no OCR reader, label reading off, and no colour override.
                var result = lib.ClassifySample(sample, 128, null, false, null, CancellationToken.None);
                Assert.True(result.Success, result.Message);
                var res = result.Data;
                Assert.Equal("A/top", res.FullName);
                Assert.Equal("A/top", res.CoefMatchResult[0].FullName);
                Assert.True(res.CoefMatchResult[0].CoefMatchRate > 0.9f);
                Assert.Equal(0, res.CoefIndex);
                Assert.Equal(2, res.TotalLayers);
                // The sample offset (20, 20) plus the copper origin (10, 10) gives (30, 30); the
                // size is the layer's 180x140.
                Assert.Equal(new Rectangle(30, 30, 180, 140), res.OutBoxThumbnail);
                Assert.Equal(0f, res.OutBoxAngle);
                // The sample copies layer A pixel for pixel, so the board match is close to 1.
                Assert.True(res.BoardMatchResult[0].BoardMatchRate > 0.99f);
                // These are the sample's red values off copper (40) and on copper (220).
                Assert.Equal(new[] { 40, 220 }, new[] { res.BoardDarkness, res.BoardBrightness });
                // 0 means no limit on the parallel correlation.
                lib.CoefParallelism = 0;
                Assert.Equal("A/top", lib.ClassifySample(sample, 128, null, false, null, CancellationToken.None).Data.FullName);
            }
        }

        [Fact]
        public void ClassifySample_FindsATurnedBoardAndConfirmsItsLabelByOcr()
        {
            using (var lib = Library(withLabel: true))
            using (var sample = Sample(LayerA, turned: true))
            {
                var reader = new LabelReader();
                // The sample is turned by 180°, and the reader is passed with label reading on.
                var result = lib.ClassifySample(sample, 128, reader, true, null, CancellationToken.None);
                Assert.True(result.Success, result.Message);
                Assert.Equal("A/top", result.Data.FullName);
                Assert.Equal(180f, result.Data.OutBoxAngle);
                Assert.True(result.Data.BoardMatchResult[0].OcrMatched);
                Assert.True(result.Data.BoardMatchResult[0].LabelMatchRate > 0.9f);
                // The reader returns "lot a-top 01", but LabelText is upper-cased with the letter
                // O stored as zero.
                Assert.Equal("L0T A-T0P 01", result.Data.BoardMatchResult[0].LabelText);
                // The label is read exactly once for the classification.
                Assert.Equal(1, reader.Reads);
            }
            // A sample four times the CAD's scale, shrunk back by the scale ratios: the label is still found.
            using (var lib = Library(withLabel: true))
            using (var sample = Sample(LayerA, turned: true, scale: 4))
            {
                // A factor of 0.25 brings the 960x800 sample back to the CAD's 240x200 scale.
                lib.ScaleRatioX = lib.ScaleRatioY = 0.25f;
                var result = lib.ClassifySample(sample, 128, new LabelReader(), true, null, CancellationToken.None);
                Assert.True(result.Data.BoardMatchResult[0].OcrMatched);
            }
        }

        [Fact]
        public void ClassifySample_FaultsOnAnEmptyLibraryACancelAndNoBoard()
        {
            using (var sample = Sample(LayerA))
            using (var blank = Sample(new Rectangle[0]))
            using (var lib = new MaterialLib(new[] { 4 }))
            {
                // An empty library gives code -1.
                Assert.Equal(-1, lib.ClassifySample(sample, 128, null, false, null, CancellationToken.None).Code);
                lib.TryAddOrUpdateLayer(Layer("A", LayerA));
                // An already cancelled token gives code -101.
                Assert.Equal(-101, lib.ClassifySample(sample, 128, null, false, null, new CancellationToken(true)).Code);
                // A sample with no copper fails with "NoBoardMatch" but still carries a result in
                // Data.
                var none = lib.ClassifySample(blank, 128, null, false, null, CancellationToken.None);
                Assert.False(none.Success);
                Assert.Equal("NoBoardMatch", none.Message);
                Assert.NotNull(none.Data);
                // An override colour that the copper does not have finds no board either.
                var green = lib.ClassifySample(sample, 128, null, false, new CopperLayerColor { V2 = 128 }, CancellationToken.None);
                Assert.Equal("NoBoardMatch", green.Message);
            }
        }

        [Fact]
        public void SpecifySample_MatchesTheNamedLayerAtEachRotation()
        {
            using (var lib = Library())
            using (var sample = Sample(LayerA))
            {
                var rates = new float[4];
                foreach (var rotation in new[] { SpecifiedRotation.Rotation0, SpecifiedRotation.Rotation90, SpecifiedRotation.Rotation180, SpecifiedRotation.Rotation270 })
                {
                    var result = lib.SpecifySample(sample, 128, "A/top", rotation, null, CancellationToken.None);
                    Assert.True(result.Success, result.Message);
                    Assert.Single(result.Data.BoardMatchResult);
                    // The rotation values 1 to 4 give k = 0 to 3, and the outline angle is 90°
                    // times k.
                    int k = (int)rotation - 1;
                    Assert.Equal(90f * k, result.Data.OutBoxAngle);
                    rates[k] = result.Data.BoardMatchResult[0].BoardMatchRate;
                }
                // The unturned sample matches best at Rotation0.
                Assert.Equal(0, Array.IndexOf(rates, rates.Max()));
                Assert.True(rates[0] > 0.99f);
                // An unknown layer name gives code -1.
                Assert.Equal(-1, lib.SpecifySample(sample, 128, "C/top", SpecifiedRotation.Rotation0, null, CancellationToken.None).Code);
            }
            // With scale ratios, a fixed rotation gives the outline ClassifySample gives.
            using (var lib = Library())
            using (var sample = Sample(LayerA, scale: 4))
            {
                lib.ScaleRatioX = lib.ScaleRatioY = 0.25f;
                var classified = lib.ClassifySample(sample, 128, null, false, null, CancellationToken.None);
                var specified = lib.SpecifySample(sample, 128, "A/top", SpecifiedRotation.Rotation0, null, CancellationToken.None);
                // On a sample four times the CAD's size, both calls must report the same outline
                // in thumbnail coordinates.
                Assert.Equal(classified.Data.OutBoxThumbnail, specified.Data.OutBoxThumbnail);
            }
        }
    }
}
