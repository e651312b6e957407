/*
 * Declares the cdecl entry points of FlawInspector.dll. Images cross as IntPtr pixel pointers plus
 * width, stride and height, so the caller must keep that memory alive and correctly sized for the
 * whole call. Managed int[] and float[] arguments are pinned during the call, so output arrays
 * such as pnBuff, pnPosInCAD and SubOffset receive the native writes directly, with capacity given
 * by a separate length argument where one exists. Every bool is marshaled as a single byte through
 * UnmanagedType.I1 rather than the default four-byte BOOL. Managed names ending in Dll map to
 * unsuffixed native exports through EntryPoint.
 */
using System;
using System.Runtime.InteropServices;

namespace FlawInspector
{
    // 传入ptr来操作dll中不会释放的内存
    public static class DllInvoke
    {
        /// <summary>
        /// Returns a pointer to a native ANSI string. GetBuildTime only reads it and never frees
        /// it, so the string must stay owned by the library.
        /// </summary>
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr getBuildTime();

        //返回值是疑似个数
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int findSuspectedFlaws(
            IntPtr puchGrayCAD, IntPtr puchMask, int nWidthCAD, int nStrideCAD, int nHeightCAD,
            IntPtr puchGraySample, IntPtr puchGraySample2, IntPtr puchSampleMask, int nWidthSample, int nStrideSample, int nHeightSample, int nSearchRange, int nMargin, float fMinMatch,
            int[] pnPosInCAD, ref float pfRepositionMatch, int nMergeRadius, int nSameTypeIgnoreRadius, int nMaskExpandTimes,
             [MarshalAs(UnmanagedType.I1)]bool bEnableSelectedMask, int[] pnBuff, int nLen, int[] SubOffset, [MarshalAs(UnmanagedType.I1)] bool bNoSearchAcc);

        //返回缺陷个数
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int inspect(
            IntPtr puchGrayCAD, IntPtr puchGrayMask, int nWidthCAD, int nStrideCAD, int nHeightCAD,
            IntPtr puchGraySample, int nWidthSample, int nStrideSample, int nHeightSample, int nPosInCADx, int nPosInCADy,
            byte[] puchLayerColorInfos, int nLayerNum, float[] pfParams, int nParamLen, float[] pfSuspectedFlaw, int nFlawNum, int nIgnoreRadius, int nMaxLineWidth,
            int[] pnBuff, int nLen, int[] SubOffset, [MarshalAs(UnmanagedType.I1)] bool bDisableBrokenShortAtHole,
            float[] pfLineExtParam,
            int nLineExtParamLen,
            int[] pnCADBlockPos2i,
            int[] pnDrillInfo,
            int nDrillNum,
            int nDrillDetect,
            int edgeExtendContrast);

        /// <summary>
        /// 
        /// <remarks>在gray图中裁剪出与CAD图像相似的图片块,与Nearest不同，结果返回浮点数</remarks>
        /// </summary>
        /// <param name="puchGray">感兴趣的图像</param>
        /// <param name="nWidth">感兴趣的图像宽</param>
        /// <param name="nStride">感兴趣的图像步长</param>
        /// <param name="nHeight">感兴趣的图像高</param>
        /// <param name="puchGraySub">裁剪结果</param>
        /// <param name="nWidthSub">裁剪结果的宽，尺度等于nWidth</param>
        /// <param name="nStrideSub">裁剪结果的行宽</param>
        /// <param name="nHeightSub">裁剪结果的高，尺度等于nHeight</param>
        /// <param name="fCenterX">中心点的角度X坐标</param>
        /// <param name="fCenterY">中心点的角度Y坐标</param>
        /// <param name="fAngle">裁剪的角度</param>
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getSubGray(
            IntPtr puchGray, int nWidth, int nStride, int nHeight, 
            IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub, 
            float fCenterX, float fCenterY, float fAngle, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

        /// <summary>
        /// 
        /// <remarks>在gray图中裁剪出与CAD图像相似的图片块</remarks>
        /// </summary>
        /// <param name="puchGray">感兴趣的图像</param>
        /// <param name="nWidth">感兴趣的图像宽</param>
        /// <param name="nStride">感兴趣的图像步长</param>
        /// <param name="nHeight">感兴趣的图像高</param>
        /// <param name="puchGraySub">裁剪结果</param>
        /// <param name="nWidthSub">裁剪结果的宽，尺度等于nWidth</param>
        /// <param name="nStrideSub">裁剪结果的行宽</param>
        /// <param name="nHeightSub">裁剪结果的高，尺度等于nHeight</param>
        /// <param name="fCenterX">中心点的角度X坐标</param>
        /// <param name="fCenterY">中心点的角度Y坐标</param>
        /// <param name="fAngle">裁剪的角度</param>
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getSubGrayNearest(
            IntPtr puchGray, int nWidth, int nStride, int nHeight,
            IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub,
            float fCenterX, float fCenterY, float fAngle);

        /// <summary>
        /// 
        /// <remarks>注意：puchMask输出iblockmask; sampleblockROI代表sampleoutbox内的区域</remarks>
        /// </summary>
        /// <param name="puchMask">mask</param>
        [DllImport("FlawInspector.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getMaskGray(
            int nWidth, int nHeight,
            int[] pnCheckROIsArray, int[] pnCheckROIsVertNum, int nCheckROINum,
            int[] pnMaskAreasArray, int[] pnMaskAreasVertNum, int nMaskAreaNum,
            IntPtr puchMask, int nMaskWidth, int nMaskStride, int nMaskHeight, float fMaskRoiCenx, float fMaskRoiCeny, float fMaskROIAngle);

        
        /// <summary>
        /// Works in place on the DIB buffer and returns nothing. The managed name adds a Dll suffix
        /// while the native export stays skewDIB, and bUseCuda crosses as one byte.
        /// </summary>
        [DllImport("FlawInspector.dll", EntryPoint = "skewDIB", CallingConvention = CallingConvention.Cdecl)]
        public static extern void skewDIBDll(
            IntPtr puchDIB, int nWidth, int nStride, int nHeight, int nSkewLift, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

        /// <summary>
        /// Takes the outbox as an integer center, width, height and a float angle, followed by the
        /// block rectangle as X, Y, width and height. This is the order in which ZeroOutboundGray
        /// computes and passes them.
        /// </summary>
        [DllImport("FlawInspector.dll", EntryPoint = "ZeroOutboundGray", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ZeroOutboundGrayDll(
            IntPtr puchGray, int nWidth, int nStride, int nHeight,
           int OutBoxCenX, int OutBoxCenY, int nOutBoxWidth, int nOutBoxHeight, float fOutBoxAngle, int nBlockX, int nBlockY, int nBlockWidth, int nBlockHeight);

        /// <summary>
        /// The destination comes first, then the source, each described by its own pointer, width,
        /// stride and height, so the two images may have different sizes and strides.
        /// </summary>
        [DllImport("FlawInspector.dll", EntryPoint = "copyGray", CallingConvention = CallingConvention.Cdecl)]
        public static extern void copyGrayDll(
            IntPtr puchGrayDst, int nWidthDst, int nStrideDst, int nHeightDst,
            IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc);

        /// <summary>
        /// 
        /// <remarks>GrayTo2Mono含去除微弱边界操作</remarks>
        /// </summary>
        [DllImport("FlawInspector.dll", EntryPoint = "Gray2MonoRemoveWeekEdge", CallingConvention = CallingConvention.Cdecl)]
        public static extern void gray2MonoRemoveWeekEdge(
            IntPtr puchGray, int nWidth, int nStrideGray, int nHeight, int nThresh, int nEdgeExtendContrast
            );

        /// <summary>
        /// Takes no arguments and returns a float. PrebuildCudaEnv treats any result above 0.001 as
        /// success.
        /// </summary>
        [DllImport("FlawInspector.dll", EntryPoint = "PrebuildCudaEnv", CallingConvention = CallingConvention.Cdecl)]
        public static extern float  PrebuildCudaEnvDll(
            );
    }
}
