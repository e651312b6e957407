/*
 * Example: classifies a colour sample against grey CAD layers (copper 255 on 0), then inspects the
 * chosen layer's board for flaws.
 * Usage: Example.exe LAYER_IMAGE [LAYER_IMAGE ...] SAMPLE_IMAGE
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using FlawInspector;
using LeBaiTu.Imaging;
using LeBaiTu.Imaging.GDI;
using Utility;
using BitmapData = LeBaiTu.Imaging.BitmapData;

internal static class Program
{
    // Copper shows red in the sample: red channel above 128.
    private static readonly CopperLayerColor Copper = new CopperLayerColor { V3 = 128 };

    /// <summary>
    /// The last argument is the sample and every earlier one is a layer image. It returns 2 for too
    /// few arguments, 1 when an image cannot be read or no layer is found, and 0 once the
    /// inspection has printed.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Example.exe LAYER_IMAGE [LAYER_IMAGE ...] SAMPLE_IMAGE");
            return 2;
        }
        // Each file is redrawn onto a new 24-bit RGB bitmap, so the layers and the sample share
        // one three-channel layout whatever the file's own format. The file is closed again before
        // the next one is read.
        Bitmap[] images = new Bitmap[args.Length];
        for (int i = 0; i < args.Length; i++)
        {
            try
            {
                using (var file = Image.FromFile(args[i]))
                {
                    images[i] = new Bitmap(file.Width, file.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(images[i]))
                        g.DrawImage(file, 0, 0, file.Width, file.Height);
                }
            }
            catch (Exception ex)
            {
                // A single unreadable file stops the run before any layer is built.
                Console.Error.WriteLine($"Cannot read image {args[i]}: {ex.Message}");
                return 1;
            }
        }

        // The sample adapter keeps the last bitmap's pixels locked until the end of this block,
        // which covers both classification and inspection.
        using (var lib = new MaterialLib(new[] { 4, 2 }))
        using (var sample = BitmapHelper.CreateAdapter(images[args.Length - 1]))
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                // The layer image is reduced to one grey channel. Its outline is found with
                // threshold 128, the same value later handed to ClassifySample, and is stored on
                // the item so that Inspect can read it back as the CAD box.
                BitmapData gray = ToGray(images[i]);
                Tools.getOutBox(gray.Scan0, gray.Width, gray.Stride, gray.Height, 128, out Rectangle box, out float angle);
                // Layers are named by their file name without its extension.
                lib.TryAddOrUpdateLayer(new LayerItem(Path.GetFileNameWithoutExtension(args[i]), "top", gray, Rectangle.Empty, false)
                    { LayerColor = Copper, OutBoxThumbnail = box, OutBoxAngle = angle });
            }

            var result = lib.ClassifySample(sample, 128, null, false, null, CancellationToken.None);
            if (!result.Success)
            {
                Console.WriteLine($"No layer: {result.Code} {result.Message}");
                return 1;
            }
            var res = result.Data;
            // The printed layer, box and angle all come from the first board match, the one the
            // result treats as chosen.
            Console.WriteLine($"Layer {res.FullName}, rate {res.BoardMatchResult[0].BoardMatchRate:F3}, box {res.OutBoxThumbnail}, angle {res.OutBoxAngle}");

            // Inspect runs through UseLayerItem on the layer with that name.
            lib.UseLayerItem(res.FullName, layer => Inspect(layer, sample, res));
        }
        return 0;
    }

    /// <summary>
    /// The adapter locks the bitmap's pixels only for the conversion. The returned grey is a
    /// separately allocated buffer, so it outlives the adapter and belongs to the caller.
    /// </summary>
    private static BitmapData ToGray(Bitmap bitmap)
    {
        using (var dib = BitmapHelper.CreateAdapter(bitmap))
        {
            var gray = new BitmapData(dib.Width, dib.Height, PixelFormatInfo.Gray_8U, true);
            Tools.DIB2Gray(Tools.Channel.Gray, dib.Scan0, gray.Scan0, gray.Width, gray.Stride, gray.Height, false);
            return gray;
        }
    }

    /// <summary>
    /// Cuts the CAD block that corresponds to the chosen board area, places the sample's copper in
    /// it, and types the suspected flaws.
    /// </summary>
    private static void Inspect(LayerItem layer, IBitmapData sample, ClassifySampleResult res)
    {
        var sampleBox = new Utility.OutBox { ROI = res.OutBoxThumbnail, Angle = res.OutBoxAngle };
        var cadBox = new Utility.OutBox { ROI = layer.OutBoxThumbnail, Angle = layer.OutBoxAngle };
        var cad = layer.ThumbGray8Src;
        // The check polygon covers the whole CAD image, from (0, 0) to (Width - 1, Height - 1),
        // and no area is masked.
        var wholeCad = new Poly { Verts = new[] { new Point(0, 0), new Point(cad.Width - 1, 0), new Point(cad.Width - 1, cad.Height - 1), new Point(0, cad.Height - 1) } };
        Rectangle blockRoi = res.OutBoxThumbnail;
        BitmapData blockCad = null, blockCadMask = null, blockSampleMask = null;
        // With margin 10 the CAD block is the sample area grown on each side. The tests show this
        // at zero angle: with margin 5, a 40 by 30 area gives a 50 by 40 block. The sample block
        // therefore stays smaller than the CAD block, which FindSuspectedFlaws requires.
        Algorithm.GetBlockFromCad(sampleBox, blockRoi, cad, cadBox, new[] { wholeCad }, new Poly[0], 10,
            ref blockCad, ref blockCadMask, ref blockSampleMask, out _, out _);

        using (var sampleGray = new BitmapData(sample.Width, sample.Height, PixelFormatInfo.Gray_8U, true))
        {
            // The sample's grey is extracted with the same copper colour and tolerances that the
            // layer was given.
            Tools.getLayerFromDIB(sample, sampleGray, Copper.V1, Copper.V2, Copper.V3, Copper.Err1, Copper.Err2, Copper.Err3, false);
            // The grey block is cut at the area itself. The colour block is cut around the area's
            // centre at the same size and angle 0; for an area at (100, 50) of 40 by 30, the
            // centre passed is (120, 65).
            using (var block = Tools.getSubGray(sampleGray, blockRoi))
            using (var colourBlock = Tools.getSubDIB(sample, new Point(blockRoi.X + blockRoi.Width / 2, blockRoi.Y + blockRoi.Height / 2), blockRoi.Size, 0))
            {
                // The grey block goes into both sample slots, as in the tests. posInCad, the
                // suspects and subOffset are what Inspect needs next.
                var found = Algorithm.FindSuspectedFlaws(blockCad, blockCadMask, block, block, blockSampleMask, 10, 2, 0.5f, 3, 3, 0, false, 100, false,
                    out Point posInCad, out float match, out SuspectedFlaw[] suspects, out int[] subOffset);
                if (!found.Success)
                {
                    Console.WriteLine($"Inspection refused: {found.Message}");
                    return;
                }
                var @params = new InspectParams { Line_ConvexPix = 10, ResidualLength = 10 };
                // The layer colour set repeats the Copper colour, with ID 1.
                var copper = new LayerColorInfo { ID = 1, V1 = Copper.V1, V2 = Copper.V2, V3 = Copper.V3, err1 = Copper.Err1, err2 = Copper.Err2, err3 = Copper.Err3 };
                Algorithm.Inspect(blockCad, blockCadMask, colourBlock, new LayerColorSet(copper), suspects, @params, posInCad,
                    5, 20, out Flaw[] flaws, subOffset, false, false, new int[0], 0, 0);
                Console.WriteLine($"Placed at {posInCad} (match {match:F3}), {suspects.Length} suspects, {flaws.Length} flaws");
                // Flaw positions lie within the sample block, so adding the area's origin gives
                // positions in the whole sample.
                foreach (var flaw in flaws)
                    Console.WriteLine($"  {flaw.Type} at ({blockRoi.X + flaw.FlawX}, {blockRoi.Y + flaw.FlawY}), value {flaw.FlawValue}");
            }
        }
        // The three blocks that GetBlockFromCad allocated through its ref arguments are freed
        // here.
        blockCad.Dispose(); blockCadMask.Dispose(); blockSampleMask.Dispose();
    }
}
