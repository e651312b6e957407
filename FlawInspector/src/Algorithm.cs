/*
 * Wraps the native flaw-inspection library for callers holding IBitmapData images. Each image
 * crosses the boundary as its Scan0 pointer plus width, stride and height, and flat int buffers
 * filled by native code are unpacked into SuspectedFlaw and Flaw structs. The outputs of
 * FindSuspectedFlaws (posInCad, suspectedFlaws, buffSubOffset) have the same shape as the
 * posInCad, suspected and subOffset inputs of Inspect. GetBlockFromCad prepares a CAD block, its
 * mask and a sample mask in reusable buffers. The remaining helpers map points between block, CAD
 * outbox and sample outbox frames by rotating about centers, with angles in degrees.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using LeBaiTu.Common;
using LeBaiTu.Imaging;

namespace FlawInspector
{
    public static class Algorithm
    {
        /// <summary>
        /// Returns the native build-time string. Any exception raised by the call, such as a
        /// failure to load the DLL or find the entry point, is swallowed and the fixed fallback
        /// string is returned instead.
        /// </summary>
        public static string GetBuildTime()
        {
            try
            {
                var ptr = DllInvoke.getBuildTime();
                // Reads a null-terminated ANSI string from the native pointer without freeing it,
                // so the native side keeps ownership of that memory.
                return Marshal.PtrToStringAnsi(ptr);
            }
            catch
            {
                return "GetBuildTimeError";
            }
        }


        /// <summary>
        /// Locates the sample inside the larger CAD image and returns up to maxFlawNum suspected
        /// flaw positions, together with the best-match position and score. If a size check fails,
        /// it returns a failure result with null suspects, the default position and zero match, and
        /// buffSubOffset is then a fresh 100-int array that native code has not touched.
        /// </summary>
        public static ActionResultValue FindSuspectedFlaws(
            IBitmapData grayCad, IBitmapData grayCadMask,
            IBitmapData graySample, IBitmapData graySample2, IBitmapData graySampleMask, int searchRange, int margin,
            float minMatch, int mergeRadius, int sameTypeIgnoreRadius,
            int maskExpandTimes, bool enableSelectedMask, int maxFlawNum, bool noSearchAcc,
            out Point posInCad, out float maxMatch, out SuspectedFlaw[] suspectedFlaws, out int[] buffSubOffset)
        {
            // cad与CAD_Mask必须大小相同
            if (grayCadMask.Width * grayCadMask.Height > 0 && (grayCad.Width != grayCadMask.Width || grayCad.Stride != grayCadMask.Stride || grayCad.Height != grayCadMask.Height))
            {
                // Reached only for a non-empty mask whose width, stride or height differs from the
                // CAD. A zero-area mask skips the check, because the native call reads the mask
                // using the CAD's dimensions.
                posInCad = default;
                suspectedFlaws = null;
                maxMatch = 0f;
                buffSubOffset = new int[100];
                return new ActionResultValue(false, -1, "GrayCAD and GrayCADMask must be same size (include stride).");
            }

            // The CAD must be strictly larger in both dimensions, so an equal size fails: a
            // 1000-wide CAD with a 1000-wide sample is rejected.
            if (grayCad.Width <= graySample.Width || grayCad.Height <= graySample.Height)
            {
                posInCad = default;
                suspectedFlaws = null;
                maxMatch = 0f;
                buffSubOffset = new int[100];
                return new ActionResultValue(false, -1, "GrayCAD size must larger than GraySample size.");
            }

            maxMatch = 0;
            // Native code writes into this array, but no length is passed with it, so the native
            // side depends on this fixed 100-element size.
            buffSubOffset = new int[100];

            // 找到asp不能为0，这样dll返回才有正确的值
            if (maxFlawNum < 1)
            {
                // With a value of 1 the buffer below holds 6 ints, so the array passed as pnBuff
                // is never empty.
                maxFlawNum = 1;
            }

            // 每个疑似点6个参数
            var buffVal = new int[maxFlawNum * 6];
            // Native code writes the best-match X and Y into these two ints, and maxMatch is
            // filled through the ref float.
            var posInCADFromCuda = new int[2];
            // Returns how many suspects were written. buffVal.Length gives the native side its
            // capacity of 6 ints per suspect. A null sample mask is sent as a null pointer, but
            // grayCadMask and graySample2 are read for Scan0 and so must be non-null.
            var flawNum = DllInvoke.findSuspectedFlaws(grayCad.Scan0, grayCadMask.Scan0, grayCad.Width, grayCad.Stride, grayCad.Height, graySample.Scan0, graySample2.Scan0,
                (graySampleMask != null ? graySampleMask.Scan0 : IntPtr.Zero),
                graySample.Width, graySample.Stride, graySample.Height,
                searchRange, margin, minMatch, posInCADFromCuda, ref maxMatch, mergeRadius, sameTypeIgnoreRadius, maskExpandTimes,
                enableSelectedMask, buffVal, buffVal.Length, buffSubOffset, noSearchAcc);

            posInCad = new Point(posInCADFromCuda[0], posInCADFromCuda[1]);
            // The array is allocated even when no suspects are found, so a successful call returns
            // an empty array, not null.
            suspectedFlaws = new SuspectedFlaw[flawNum];
            if (flawNum < 1)
            {
                return ActionResultValue.OK;
            }

            for (int i = 0; i < flawNum; i++)
            {
                // Each suspect takes six consecutive ints: relative CAD X and Y, flaw X and Y,
                // scaled reliability, and owner. GlobalX/Y and RawSampleX/Y stay zero.
                suspectedFlaws[i].RelativeCADX = buffVal[i * 6 + 0];
                suspectedFlaws[i].RelativeCADY = buffVal[i * 6 + 1];
                suspectedFlaws[i].FlawX = buffVal[i * 6 + 2];
                suspectedFlaws[i].FlawY = buffVal[i * 6 + 3];
                // Reliability arrives as an integer scaled by 100, so 8750 becomes 87.5.
                suspectedFlaws[i].Reliability = buffVal[i * 6 + 4] / 100f;
                suspectedFlaws[i].BelongTo = buffVal[i * 6 + 5];
            }

            return ActionResultValue.OK;
        }

        /// <summary>
        /// Classifies the suspects against the CAD block at posInCad. It packs suspects, layer
        /// colors and parameters into flat arrays, calls the native inspector, then unpacks 7 ints
        /// per reported flaw into Flaw structs.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void Inspect(IBitmapData grayCad, IBitmapData grayCadMask,
            IBitmapData dibSample, LayerColorSet layerColorInfos, SuspectedFlaw[] suspected, InspectParams @params,
            Point posInCad, int ignoreRadius, int maxLineWidth, out Flaw[] flaws, int[] subOffset, bool disableBrokenShortAtHole,
            bool enableDrillDetect, int[] drillInfo, int drillCount, int edgeExtendContrast)
        {
            // GetBytes appends a trailing count byte. That is why the length passed below is
            // Length - 1, which is the byte count of the 7-byte layer records alone.
            var layerColor = layerColorInfos.GetBytes();
            // Each suspect takes five floats. Reliability is not sent.
            var suspectedFlaws = new float[suspected.Length * 5];
            for (int i = 0; i < suspected.Length; i++)
            {
                suspectedFlaws[i * 5 + 0] = suspected[i].RelativeCADX;
                suspectedFlaws[i * 5 + 1] = suspected[i].RelativeCADY;
                suspectedFlaws[i * 5 + 2] = suspected[i].FlawX;
                suspectedFlaws[i * 5 + 3] = suspected[i].FlawY;
                // The owner index travels as a float with 0.01 added, so owner 3 is sent as 3.01.
                suspectedFlaws[i * 5 + 4] = suspected[i].BelongTo + 0.01f;
            }

            // lineParamsLen counts InspectLineParamsExt entries, not floats. With no entries, an
            // empty array and 0 are passed.
            var lineParams = @params.GetLineParamsArray(out var lineParamsLen);
            var paramsArray = @params.GetParamsArray();

            // 每个缺陷返回1个类型码，6个flaws参数
            var buffVal = new int[(suspected.Length + 100) * 7];
            // The output buffer has room for suspected.Length + 100 flaws, so 20 suspects leave
            // room for 120 flaws of 7 ints. The block position is sent twice, once as two ints and
            // once as a two-int array, and enableDrillDetect becomes 1 or 0.
            var flawNum = DllInvoke.inspect(grayCad.Scan0, grayCadMask.Scan0, grayCad.Width, grayCad.Stride, grayCad.Height, dibSample.Scan0, dibSample.Width, dibSample.Stride,
                dibSample.Height, posInCad.X, posInCad.Y,
                layerColor, layerColor.Length - 1, paramsArray, paramsArray.Length, suspectedFlaws, suspected.Length, ignoreRadius, maxLineWidth, buffVal, buffVal.Length, subOffset,
                disableBrokenShortAtHole, lineParams, lineParamsLen, new[] { posInCad.X, posInCad.Y }, drillInfo, drillCount,
                enableDrillDetect ? 1 : 0, edgeExtendContrast);

            // The array is sized directly from the returned count, so a count of zero gives an
            // empty array.
            flaws = new Flaw[flawNum];
            for (int i = 0; i < flawNum; i++)
            {
                flaws[i].Type = (FlawType)buffVal[i * 7 + 0];
                // FlawValue is scaled by 100 on the native side, so 1234 becomes 12.34. GlobalCad,
                // Sample and Global coordinates and Ignore keep their default values here.
                flaws[i].FlawValue = buffVal[i * 7 + 1] / 100f;
                flaws[i].BlockCadX = buffVal[i * 7 + 2];
                flaws[i].BlockCadY = buffVal[i * 7 + 3];
                flaws[i].FlawX = buffVal[i * 7 + 4];
                flaws[i].FlawY = buffVal[i * 7 + 5];
                flaws[i].BelongTo = buffVal[i * 7 + 6];
            }
        }

        /// <summary>
        /// Skews the image in place through native code, optionally on CUDA. Nothing is returned.
        /// </summary>
        public static void SkewDib(this IBitmapData dib, int skewLift, bool useCuda = false)
        {
            DllInvoke.skewDIBDll(dib.Scan0, dib.Width, dib.Stride, dib.Height, skewLift, useCuda);
        }

        /// <summary>
        /// Passes a rotated outbox, shrunk by outBoxErode on every side, and the sample block
        /// rectangle to native code, which works in place on bitmapData.
        /// </summary>
        public static void ZeroOutboundGray(this IBitmapData bitmapData, Utility.OutBox sampleOutBox, Rectangle sampleBlockRoi, int outBoxErode)
        {
            if (outBoxErode < 0)
            {
                outBoxErode = 0;
            }
            // Erosion removes 2 × outBoxErode from each dimension, so a 400×300 box with erode 5
            // becomes 390×290. Because negatives are clamped to 0 above, the box never grows.
            var outBoxWidth = sampleOutBox.ROI.Width - (outBoxErode * 2);
            var outBoxHeight = sampleOutBox.ROI.Height - (outBoxErode * 2);
            // The center uses integer division, so ROI X 100 with width 51 gives center X 125 and
            // drops the half pixel.
            DllInvoke.ZeroOutboundGrayDll(bitmapData.Scan0, bitmapData.Width, bitmapData.Stride, bitmapData.Height,
                sampleOutBox.ROI.X + sampleOutBox.ROI.Width / 2, sampleOutBox.ROI.Y + sampleOutBox.ROI.Height / 2, outBoxWidth, outBoxHeight, sampleOutBox.Angle,
                sampleBlockRoi.X, sampleBlockRoi.Y, sampleBlockRoi.Width, sampleBlockRoi.Height);
        }

        /// <summary>
        /// Fills three reusable buffers for one block: blockCad is sampled from grayCad at the
        /// rotated location, blockMaskCad is rasterized from the check and mask polygons, and
        /// blockSampleMask covers the check polygons' padded bounding box. A buffer passed by ref
        /// is kept if its size matches; otherwise it is disposed and replaced, so the caller owns
        /// and disposes all three.
        /// </summary>
        public static void GetBlockFromCad(Utility.OutBox sampleOutBox, Rectangle sampleBlockRoi, IBitmapData grayCad, Utility.OutBox cadOutBox, Poly[] checkRoIs, Poly[] maskAreas, int maxOffset, ref BitmapData blockCad, ref BitmapData blockMaskCad, ref BitmapData blockSampleMask, out PointF cadBlockCenter, out float cadBlockAngle)
        {
            cadBlockCenter = default;
            cadBlockAngle = 0;

            // The CAD block is the sample block grown by maxOffset on each side, so 200×100 at
            // (50,60) with offset 10 becomes 220×120 at (40,50). With maxOffset 0 the sizes are
            // equal, which FindSuspectedFlaws rejects if these two images are paired.
            var CADBlockROIAfterTrans = sampleBlockRoi;
            CADBlockROIAfterTrans.X -= maxOffset;
            CADBlockROIAfterTrans.Y -= maxOffset;
            CADBlockROIAfterTrans.Width += maxOffset * 2;
            CADBlockROIAfterTrans.Height += maxOffset * 2;


            // The buffer size comes from the rectangle before the two transforms below change it.
            if (blockCad == null || blockCad.Width != CADBlockROIAfterTrans.Width || blockCad.Height != CADBlockROIAfterTrans.Height)
            {
                blockCad?.Dispose();
                blockCad = new BitmapData(CADBlockROIAfterTrans.Width, CADBlockROIAfterTrans.Height, PixelFormatInfo.Gray_8U, true);
            }


            if (blockMaskCad == null || blockMaskCad.Width != CADBlockROIAfterTrans.Width || blockMaskCad.Height != CADBlockROIAfterTrans.Height)
            {
                blockMaskCad?.Dispose();
                blockMaskCad = new BitmapData(CADBlockROIAfterTrans.Width, CADBlockROIAfterTrans.Height, PixelFormatInfo.Gray_8U, true);
            }

            if (blockSampleMask == null || blockSampleMask.Width != sampleBlockRoi.Width || blockSampleMask.Height != sampleBlockRoi.Height)
            {
                blockSampleMask?.Dispose();
                blockSampleMask = new BitmapData(sampleBlockRoi.Width, sampleBlockRoi.Height, PixelFormatInfo.Gray_8U, true);
            }

            // Both masks start fully at 255, so any pixel the native rasterizer does not write
            // stays 255.
            blockMaskCad.Clear((byte)255);
            blockSampleMask.Clear((byte)255);


            //计算cad的偏移量...rotate
            Utility.Tools.transformROI_Global2OutBox(sampleOutBox.ROI, sampleOutBox.Angle,
                ref CADBlockROIAfterTrans, ref cadBlockAngle);

            //rotate...计算板边矩形旋转后的偏移
            Utility.Tools.transformROI_OutBox2Global(cadOutBox.ROI, cadOutBox.Angle,
                ref CADBlockROIAfterTrans, ref cadBlockAngle);

            //取得旋转后，block中心点
            float CADCenterX = CADBlockROIAfterTrans.X + (CADBlockROIAfterTrans.Width - 1) / 2f;
            // The center uses (Width - 1) / 2, the middle pixel index, so a width of 220 gives X +
            // 109.5.
            float CADCenterY = CADBlockROIAfterTrans.Y + (CADBlockROIAfterTrans.Height - 1) / 2f;
            cadBlockCenter.X = CADCenterX;
            cadBlockCenter.Y = CADCenterY;

            // Crops grayCad into the full width and height of blockCad, centered at the computed
            // point and rotated by cadBlockAngle.
            DllInvoke.getSubGrayNearest(grayCad.Scan0, grayCad.Width, grayCad.Stride, grayCad.Height,
                blockCad.Scan0, blockCad.Width, blockCad.Stride, blockCad.Height, CADCenterX, CADCenterY, cadBlockAngle);


            //获取多个检查区域
            int checkRoiVertCount = 0;
            // The total vertex count across all check polygons sets the size of the flat
            // coordinate array below.
            for (int i = 0; i < checkRoIs.Length; i++)
            {
                checkRoiVertCount += checkRoIs[i].Verts.Length;
            }

            // Polygons are flattened into one [x1,y1,...,xn,yn] array plus a per-polygon count
            // array. For example, polygons of 3 and 4 vertices give 14 ints and counts {3,4}.
            // vertOffset marks where each polygon starts.
            int[] checkROIs = new int[checkRoiVertCount * 2];
            int[] checkROIsVertNum = new int[checkRoIs.Length];
            int vertOffset = 0;
            for (int i = 0; i < checkRoIs.Length; i++)
            {
                checkROIsVertNum[i] = checkRoIs[i].Verts.Length;
                for (int j = 0; j < checkROIsVertNum[i]; j++)
                {
                    checkROIs[(vertOffset + j) * 2] = checkRoIs[i].Verts[j].X;
                    checkROIs[(vertOffset + j) * 2 + 1] = checkRoIs[i].Verts[j].Y;
                }

                vertOffset += checkROIsVertNum[i];
            }


            //获取MaskROI顶点
            int maskAreaVertCount = 0;
            // The mask polygons are flattened the same way, with vertOffset reset for them.
            for (int i = 0; i < maskAreas.Length; i++)
            {
                maskAreaVertCount += maskAreas[i].Verts.Length;
            }

            int[] maskAreasArray = new int[maskAreaVertCount * 2];
            int[] maskAreasVertNum = new int[maskAreas.Length];
            vertOffset = 0;
            for (int i = 0; i < maskAreas.Length; i++)
            {
                maskAreasVertNum[i] = maskAreas[i].Verts.Length;
                for (int j = 0; j < maskAreasVertNum[i]; j++)
                {
                    maskAreasArray[(vertOffset + j) * 2] = maskAreas[i].Verts[j].X;
                    maskAreasArray[(vertOffset + j) * 2 + 1] = maskAreas[i].Verts[j].Y;
                }

                vertOffset += maskAreasVertNum[i];
            }

            //获取Mask, 注意roi的数据结构为 [x1,y1,...,xn,yn]，输出是CAD经过旋转后的mask，即CADBlockMask
            DllInvoke.getMaskGray(grayCad.Width, grayCad.Height, checkROIs, checkROIsVertNum, checkROIsVertNum.Length, maskAreasArray, maskAreasVertNum,
                maskAreas.Length, blockMaskCad.Scan0, blockMaskCad.Width, blockMaskCad.Stride,
                blockMaskCad.Height, CADCenterX, CADCenterY, cadBlockAngle);


            //构建SampleBolckMask
            var checkRoI_union = checkRoIs.SelectMany(d => d.Verts).ToArray();
            // At least one check vertex is required, because Min on an empty sequence throws
            // InvalidOperationException. The bounding box is padded by 100 pixels on each side.
            int minX = checkRoI_union.Min(d => d.X) - 100;
            int minY = checkRoI_union.Min(d => d.Y) - 100;
            int maxX = checkRoI_union.Max(d => d.X) + 100;
            int maxY = checkRoI_union.Max(d => d.Y) + 100;
            var vertA = new PointF(minX, minY);
            var vertB = new PointF(maxX, minY);
            var vertC = new PointF(maxX, maxY);
            var vertD = new PointF(minX, maxY);

            // Each corner is mapped from the CAD outbox frame to the sample outbox frame, so the
            // box can become a rotated quadrilateral. The int casts below truncate toward zero.
            CADPoint2BoardOutbox(sampleOutBox, cadOutBox, ref vertA);
            CADPoint2BoardOutbox(sampleOutBox, cadOutBox, ref vertB);
            CADPoint2BoardOutbox(sampleOutBox, cadOutBox, ref vertC);
            CADPoint2BoardOutbox(sampleOutBox, cadOutBox, ref vertD);


            if (blockSampleMask == null || blockSampleMask.Width != sampleBlockRoi.Width || blockSampleMask.Height != sampleBlockRoi.Height)
            {
                blockSampleMask?.Dispose();
                blockSampleMask = new BitmapData(sampleBlockRoi.Width, sampleBlockRoi.Height, PixelFormatInfo.Gray_8U, true);
            }

            //当前Sample的mask
            DllInvoke.getMaskGray(sampleBlockRoi.Width, sampleBlockRoi.Height,
                new[] { (int)vertA.X, (int)vertA.Y, (int)vertB.X, (int)vertB.Y, (int)vertC.X, (int)vertC.Y, (int)vertD.X, (int)vertD.Y },
                new int[] { 4 }, 1, Array.Empty<int>(),
                Array.Empty<int>(), 0, blockSampleMask.Scan0, blockSampleMask.Width, blockSampleMask.Stride, blockSampleMask.Height,
                sampleBlockRoi.X + sampleBlockRoi.Width / 2f,
                sampleBlockRoi.Y + sampleBlockRoi.Height / 2f, 0);
        }

        /// <summary>
        /// Maps a point from block pixel coordinates to global CAD coordinates. It takes the point
        /// relative to the block's middle, rotates it by CADBlockAngle degrees and adds the block
        /// center. For example, in a 200×100 block, point (110,50) is (10,0) relative; at 90
        /// degrees it becomes (0,10) plus the center.
        /// </summary>
        public static void CADBlock2Global(PointF CADBlockCenter, float CADBlockAngle, Size blockSize, ref PointF coord)
        {
            float[] relativeXY = new float[]
            {
                coord.X - blockSize.Width / 2f,
                coord.Y - blockSize.Height / 2f,
            };

            // CADBlockAngle is a float, so this division is floating point and is not truncated.
            double dAngle = CADBlockAngle / 180 * Math.PI;
            double dSin = Math.Sin(dAngle);
            double dCos = Math.Cos(dAngle);

            //坐标系转换
            coord.X = (float)(dCos * relativeXY[0] - dSin * relativeXY[1] + CADBlockCenter.X);
            coord.Y = (float)(dSin * relativeXY[0] + dCos * relativeXY[1] + CADBlockCenter.Y);
        }

        /// <summary>
        /// Moves a point from the CAD outbox frame to the sample outbox frame. It takes the offset
        /// from the CAD outbox center, rotates it by the sample outbox angle only, and adds the
        /// sample outbox center. At angle 0, a point 5 pixels right of the CAD center lands 5
        /// pixels right of the sample center.
        /// </summary>
        public static void CADPoint2BoardOutbox(Utility.OutBox sampleOutBox, Utility.OutBox cadOutbox, ref PointF coord)
        {
            float cadOutBoxCenterX = cadOutbox.ROI.X + cadOutbox.ROI.Width / 2f;
            float cadOutBoxCenterY = cadOutbox.ROI.Y + cadOutbox.ROI.Height / 2f;

            float[] relativeXY = new float[] { coord.X - cadOutBoxCenterX, coord.Y - cadOutBoxCenterY };

            double dSin = Math.Sin(sampleOutBox.Angle / 180d * Math.PI);
            double dCos = Math.Cos(sampleOutBox.Angle / 180d * Math.PI);
            //坐标系转换
            coord.X = (float)(dCos * relativeXY[0] - dSin * relativeXY[1] + sampleOutBox.ROI.X + sampleOutBox.ROI.Width / 2f);
            coord.Y = (float)(dSin * relativeXY[0] + dCos * relativeXY[1] + sampleOutBox.ROI.Y + sampleOutBox.ROI.Height / 2f);
        }

        /// <summary>
        /// The native call returns a float. Any value above 0.001 counts as success, so 0 or a
        /// negative value gives false.
        /// </summary>
        public static bool PrebuildCudaEnv()
        {
            return DllInvoke.PrebuildCudaEnvDll() > 0.001;
        }

        /// <summary>
        /// Runs the native gray-to-mono routine in place on sampleGray with thresh and
        /// edgeExtendContrast. Nothing is returned.
        /// </summary>
        public static void Gray2MonoRemoveWeekEdge(this IBitmapData sampleGray, int thresh, int edgeExtendContrast)
        {
            DllInvoke.gray2MonoRemoveWeekEdge(sampleGray.Scan0, sampleGray.Width, sampleGray.Stride, sampleGray.Height, thresh, edgeExtendContrast);
        }

    }
}
