/*
 * Declares the Cdecl entry points of the native Utility.dll. Each image crosses as a raw 8-bit
 * buffer pointer with its width, stride and height, so the caller must keep that buffer alive for
 * the call. The int[] box arrays are pinned while a call runs, so anything the native side writes
 * into them is visible afterwards. The angle of adjustOutBoxOfSample comes back through ref, and
 * its CUDA flag crosses as a single byte.
 */
using System;
using System.Runtime.InteropServices;

namespace Utility
{
    // Native calls of Utility.dll used by MaterialLib, LayerItem and Tools.
    public static class DllInvoke
    {
        [DllImport("Utility.dll", EntryPoint = "getBrightDark", CallingConvention = CallingConvention.Cdecl)]
        public static extern void getBrightDarkDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, out int nDarkness, out int nBrightness);

        [DllImport("Utility.dll", EntryPoint = "fitBrightness", CallingConvention = CallingConvention.Cdecl)]
        public static extern void fitBrightnessDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, int nDarkness, int nBrightness, int nMaxAdjust);

        //返回吻合率
        [DllImport("Utility.dll", EntryPoint = "adjustOutBoxOfSample", CallingConvention = CallingConvention.Cdecl)]
        public static extern float adjustOutBoxOfSampleDll(IntPtr puchGraySample, int nWidth, int nStride, int nHeight, int[] pnOutBox, ref float pfAngle,
            IntPtr puchGrayRef, int nWidthRef, int nStrideRef, int nHeightRef, int[] pnOutBoxRef, float fAngleRef, int nPromotePrecise, int nMarginWidth, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

        //返回相关系数，1表示错误
        [DllImport("Utility.dll", EntryPoint = "getMatchCoef", CallingConvention = CallingConvention.Cdecl)]
        public static extern float getMatchCoefDll(IntPtr puchGraySample, int nWidth, int nStride, int nHeight,
            IntPtr puchGrayThumb, int nWidthThumb, int nStrideThumb, int nHeightThumb, int[] pnOutBoxThumb, float fAngle, int nScale, int nStep);

        [DllImport("Utility.dll", EntryPoint = "monolize", CallingConvention = CallingConvention.Cdecl)]
        public static extern void monolizeDll(IntPtr puchGray, int nWidth, int nStride, int nHeight);
    }
}
