/*
 * Wraps a native image-processing library behind static helpers that take System.Drawing bitmaps,
 * library bitmap-data objects or raw pointers. Bitmap overloads mostly check the pixel format,
 * lock the pixels with LockBits, pass Scan0, width, stride and height to a Cdecl export, then
 * unlock and return. Pointer overloads forward their arguments without checks, and the caller owns
 * those buffers. Failures come back as false, null or 0, and most of them also leave a message in
 * the shared static LastError text. The ROI transform helpers are plain managed maths on
 * rectangles and angles in degrees.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;
using System.Security.Cryptography;

using LeBaiTu.Imaging;
using LeBaiTu.Common;
using LeBaiTu.Log;

namespace Utility
{
	/// <summary>
	/// 一些帮助性质的功能组合起来的工具
	/// </summary>
	/// <remarks>
	/// 底层函数我会用Size来传递图片的宽高信息而不是Rectangle,想要知道或设置坐标,自己设置就好
	/// 对于底层函数异常情况我会返回false,但是实际使用的时候一般会返回0,或者其他赋值为0的东西
	/// 没有抛出异常是因为本来可以在内部解决,不一定要抛出去
	/// LastError属性是用来获取上次错误的,可以查看上次出错的原因
	/// </remarks>




	public class Tools
	{


		#region 外部使用到的数据结构
		/// <summary>
		/// 分层颜色结构
		/// </summary>
		public struct LayerColorInfo
		{
			public byte ID;
			public byte R;
			public byte G;
			public byte B;
			public byte V1;
			public byte V2;
			public byte V3;
			public byte err1;
			public byte err2;
			public byte err3;
			public int reserve1;
			public int reserve2;
			/// <summary>
			/// A default LayerColorInfo has every field zero. init instead sets ID and R, G, B to
			/// 255 and sets every other field to zero.
			/// </summary>
			public void init()
			{
				ID = 255;
				R = G = B = 255;
				V1 = V2 = V3 = 0;
				err1 = err2 = err3 = 0;
				reserve1 = reserve2 = 0;
			}
		}

		/// <summary>
		/// 拜耳阵列样式
		/// </summary>
		public enum BayerType
		{
			/// <summary>
			/// Wrappers cast these values to int and pass them to the native Bayer routines, so
			/// BGGR is 0 through GBRG at 3. Reordering the members changes the codes the native
			/// side receives.
			/// </summary>
			BGGR,
			RGGB,
			GRBG,
			GBRG
		}

		/// <summary>
		/// 滤镜通道
		/// </summary>
		public enum Channel
		{
			/// <summary>
			/// Cast to int and passed as the channel selector, R = 0 up to Gray = 7. Member order
			/// is therefore part of the native contract.
			/// </summary>
			R,
			G,
			B,
			RG,
			RB,
			GB,
			RGB,
			Gray
		}
		#endregion
		#region 外部DLL声明


		/// <summary>
		/// Every import here uses the Cdecl convention, and each bool argument is marshalled as a
		/// single byte (I1). getSubDIB receives only widths and heights, with no stride, so the
		/// native side works out its own row length for both buffers.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubDIB(IntPtr puchDIB, int nWidth, int nHeight, IntPtr puchDIBSub, int nWidthSub, int nHeightSub, int sx, int sy);

		/// <summary>
		/// Unlike getSubDIB, this crop is placed by a centre point and a rotation angle rather than
		/// by a top-left corner.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubDIB1(IntPtr puchDIB, int nWidth, int nHeight, IntPtr puchDIBSub, int nWidthSub, int nHeightSub, int nCenX, int nCenY, float fAngle);


		/// <summary>
		/// The native routine fills pnRGB and pnColor3i. The pickColor wrapper passes three-element
		/// arrays and a radius of 3.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void pickColor(IntPtr puchDIB, int nWidth, int nStride, int nHeight, int nColorType, int nX, int nY, int nRadius, int[] pnRGB, int[] pnColor3i);


		/// <summary>
		/// EntryPoint binds the export to a name ending in Dll. This leaves the plain name
		/// getLayerFromDIB free for the managed overloads, which all route through the dispatcher
		/// further down.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "getLayerFromDIB", CallingConvention = CallingConvention.Cdecl)]
		public static extern void getLayerFromDIBDll(IntPtr puchDIB, IntPtr puchGray, int nWidth, int nStrideGray, int nHeight, int nV1, int nV2, int nV3, int nColorType, int nErr1, int nErr2, int nErr3, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

		[DllImport("Utility.dll", EntryPoint = "DIB2Mono", CallingConvention = CallingConvention.Cdecl)]
		public static extern void DIB2MonoDll(IntPtr puchDIB, IntPtr puchMono, int nWidth, int nStrideGray, int nHeight, int nChannel, int nThresh);


		/// <summary>
		/// The native routine writes into the three caller-supplied arrays. getDIBHistogram
		/// allocates 256 entries for each one.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getDIBHistogram(IntPtr puchDIB, int nWidth, int nStride, int nHeight, int nColorType, int[] pnHistogram1, int[] pnHistogram2, int[] pnHistogram3);

		/// <summary>
		/// This protected overload takes the Bayer pattern as an int. The public overloads reach it
		/// only through an explicit cast, which selects this import instead of themselves.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void Bayer2DIB(int nBayerType, IntPtr puchBayer, int nBayerStride, IntPtr puchDIB, int nDIBStride, int nWidth, int nHeight, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void Bayer2Gray(int nBayerType, int nWhichChannel, IntPtr puchBayer, int nBayerStride, IntPtr puchGray, int nGrayStride, int nWidth, int nHeight, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);



		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void DIB2Gray(int nWhichChannel, IntPtr puchDIB, IntPtr puchGray, int nWidth, int nGrayStride, int nHeight, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);


		/// <summary>
		/// Returns a float. The PrebuildCudaEnv wrapper turns that float into a yes/no answer.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "PrebuildCudaEnv", CallingConvention = CallingConvention.Cdecl)]
		protected static extern float PrebuildCudaEnvDll();
		/// <summary>
		/// 检查Cuda是否已经初始化完成
		/// </summary>
		/// <returns></returns>
		public static bool PrebuildCudaEnv()
		{
			// Any value above 0.001 counts as ready. Zero or a negative value gives false.
			if (PrebuildCudaEnvDll() > 0.001) return true;
			else return false;
		}


		/// <summary>
		/// On return, pfCenter holds the box centre (x, y), pfAngle holds its angle, and pfWH holds
		/// its width and height. getOutBox converts these into a Rectangle.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "getOutBox", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getOutBoxDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, int nThresh, float[] pfCenter, ref float pfAngle, float[] pfWH);

		/// <summary>
		/// Axis-aligned crop whose top-left corner is at (sx, sy). getSubGray1 below is the rotated
		/// form, placed by a float centre and an angle.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "getSubGray", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubGrayDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub, int sx, int sy);



		[DllImport("Utility.dll", EntryPoint = "clearSubGray", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void clearSubGrayDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, int sx, int sy, int width, int height);



		/// <summary>
		/// Called when the requested angle is not near zero. The wrappers pass the ROI centre as
		/// floats, so an odd-sized ROI keeps its half-pixel centre.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "getSubGray1", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubGray1Dll(IntPtr puchGray, int nWidth, int nStride, int nHeight, IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub, float cenx, float ceny, float angle);


		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubGrayFromDIB(IntPtr puchDIB, int nWidth, int nHeight, IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub, int sx, int sy);

		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void getSubGrayFromDIB1(IntPtr DIB, int nWidth, int nHeight, IntPtr puchGraySub, int nWidthSub, int nStrideSub, int nHeightSub, float cenx, float ceny, float angle);


		/// <summary>
		/// Returns a float match score and writes the found template centre into pfPos[0] (x) and
		/// pfPos[1] (y). nAcc is passed through unchanged from the caller.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "findMark", CallingConvention = CallingConvention.Cdecl)]
		protected static extern float findMarkDll(IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, IntPtr puchGrayTmpl, int nWidthTmpl, int nStrideTmpl, int nHeightTmpl, float[] pfPos, int nAcc);


		[DllImport("Utility.dll", EntryPoint = "findMarkDetail", CallingConvention = CallingConvention.Cdecl)]
		protected static extern float findMarkDetailDll(IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, IntPtr puchGrayTmpl, int nWidthTmpl, int nStrideTmpl, int nHeightTmpl, float[] pfPos, int nAcc);

		[DllImport("Utility.dll", EntryPoint = "findMarkDetailTemplateHaveMask", CallingConvention = CallingConvention.Cdecl)]
		protected static extern float findMarkDetailTemplateHaveMaskDll(IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, IntPtr puchGrayTmpl, int nWidthTmpl, int nStrideTmpl, int nHeightTmpl, float[] pfPos, int nAcc);

		/// <summary>
		/// This scaling import is public, so callers may also reach it directly with their own
		/// buffers.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "scaleSmallNearestGray", CallingConvention = CallingConvention.Cdecl)]
		public static extern void scaleSmallNearestGrayDll(IntPtr puchGrayDst, int nWidthDst, int nStrideDst, int nHeightDst, IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, int nScale);

		[DllImport("Utility.dll", EntryPoint = "scaleSmallNearestDIB2Gray", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void scaleSmallNearestDIB2GrayDll(IntPtr puchGrayDst, int nWidthDst, int nStrideDst, int nHeightDst, IntPtr puchDIBSrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, int nScale);

		[DllImport("Utility.dll", EntryPoint = "scaleSmallNearestDIB", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void scaleSmallNearestDIBDll(IntPtr puchDIBDst, int nWidthDst, int nStrideDst, int nHeightDst, IntPtr puchDIBSrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, int nScale);


		/// <summary>
		/// Bound to the export named negGray. inverseGray reaches the native code only through this
		/// name.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "negGray", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void inverseGrayDll(IntPtr puchGray, int nWidth, int nStride, int nHeight);

		[DllImport("Utility.dll", EntryPoint = "flip", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void flipDll(IntPtr puchGray, int nWidth, int nStride, int nHeight, [MarshalAs(UnmanagedType.I1)] bool bFlipHer);

		/// <summary>
		/// The two skew imports share one layout: source rows from nStartRowSrc for nRowNum rows, a
		/// float lift, and destination rows from nStartRowDst.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "skewVerticalGray", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void skewVerticalGrayDll(IntPtr puchGraySrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, int nStartRowSrc, int nRowNum, float fLiftPix, IntPtr puchGrayDst, int nWidthDst, int nStrideDst, int nHeightDst, int nStartRowDst, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);
		[DllImport("Utility.dll", EntryPoint = "skewVerticalDIB", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void skewVerticalDIBDll(IntPtr puchDIBSrc, int nWidthSrc, int nStrideSrc, int nHeightSrc, int nStartRowSrc, int nRowNum, float fLiftPix, IntPtr puchDIBDst, int nWidthDst, int nStrideDst, int nHeightDst, int nStartRowDst, [MarshalAs(UnmanagedType.I1)] bool bUseCuda);

		[DllImport("Utility.dll", EntryPoint = "Gray8ToBGRA", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void Gray8ToBGRADll(IntPtr puchGray, IntPtr puchBGRA, int nWidth, int nStrideGray, int nHeight);

		/// <summary>
		/// erode and expand have identical signatures and work in place on the buffer passed in.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "erode", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void erodeDll(IntPtr puchMono, int nWidth, int nStride, int nHeight, int nErodeTimes);
		[DllImport("Utility.dll", EntryPoint = "expand", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void expandDll(IntPtr puchMono, int nWidth, int nStride, int nHeight, int nErodeTimes);
		[DllImport("Utility.dll", EntryPoint = "cutCornor", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void cutCornorDll(IntPtr puchMono, int nWidth, int nStride, int nHeight, int nConvexCornerSize, int nConcaveCornerSize);

		/// <summary>
		/// The native bool result is marshalled back as one byte.
		/// </summary>
		[DllImport("Utility.dll", EntryPoint = "isBlank", CallingConvention = CallingConvention.Cdecl)]
		[return: MarshalAs(UnmanagedType.I1)]
		protected static extern bool isBlankDll(IntPtr puchDIB, int nWidth, int nStride, int nHeight, int nThresh);



		[DllImport("Utility.dll", EntryPoint = "Validate", CallingConvention = CallingConvention.Cdecl)]
		protected static extern void ValidateDll();
		public static void Validate() { ValidateDll(); }



		/// <summary>
		/// The return value is the number of positions written. nBuffLen tells the native side how
		/// many floats pfPosBuff can hold.
		/// </summary>
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		protected static extern int graspVertBlackLine(IntPtr puchImg, int nWidth, int nStride, int nHeight, int nLineWidth, float[] pfPosBuff, int nBuffLen);
		[DllImport("Utility.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern void removeVerLine(IntPtr puchMono, int nWidth, int nStride, int nHeight);

		#endregion

		#region 各种功能组合而成的公共工具

		/// <summary>
		/// Static and shared by every caller. It is only written on failure and never cleared on
		/// success, so read it straight after a false or null result.
		/// </summary>
		private static string m_strLastError = "";
		public static string LastError { get { return m_strLastError; } }


		/// <summary>
		/// 腐蚀图像
		/// </summary>
		/// <param name="Gray8"></param>
		/// <param name="Width"></param>
		/// <param name="Height"></param>
		/// <param name="ErodeTimes"></param>
		public static void erode(IntPtr Gray8, int Width, int Stride, int Height, int ErodeTimes)
		{ erodeDll(Gray8, Width, Stride,Height, ErodeTimes); }
		public static void expand(IntPtr Gray8, int Width, int Stride, int Height, int ErodeTimes)
		{ expandDll(Gray8, Width, Stride, Height, ErodeTimes); }

		/// <summary>
		/// 判断图像是否空白
		/// </summary>
		/// <param name="puchDIB"></param>
		/// <param name="nWidth"></param>
		/// <param name="nStride"></param>
		/// <param name="nHeight"></param>
		/// <param name="nThresh"></param>
		public static bool isBlank(IntPtr puchDIB, int nWidth, int nStride, int nHeight, int nThresh)
		{
			return isBlankDll(puchDIB, nWidth, nStride, nHeight, nThresh);
		}
		

		/// <summary>
		/// 裁剪角落
		/// </summary>
		/// <param name="Gray8"></param>
		/// <param name="Width"></param>
		/// <param name="Stride"></param>
		/// <param name="Height"></param>
		/// <param name="ConvexCornerSize"></param>
		/// <param name="ConcaveCornerSize"></param>
		public static void cutCornor(IntPtr Gray8, int Width, int Stride, int Height, int ConvexCornerSize, int ConcaveCornerSize)
		{
			cutCornorDll(Gray8, Width, Stride, Height, ConvexCornerSize, ConcaveCornerSize);
		}
		
		public static void Gray8ToBGRA(IntPtr Gray8, IntPtr BGRA, int Width, int StrideGray, int Height)
		{
			Gray8ToBGRADll(Gray8, BGRA, Width, StrideGray, Height);
		}

		public static void skewVerticalGray(IntPtr GraySrc, int WidthSrc, int StrideSrc, int HeightSrc, int StartRowSrc, int RowNum, float LiftPix, IntPtr GrayDst, int WidthDst, int StrideDst, int HeightDst, int StartRowDst, bool UseCuda)
		{
			// Nothing is checked here: buffers, row ranges and the CUDA flag reach the native
			// routine exactly as given.
			skewVerticalGrayDll(GraySrc, WidthSrc, StrideSrc, HeightSrc, StartRowSrc, RowNum, LiftPix, GrayDst, WidthDst, StrideDst, HeightDst, StartRowDst, UseCuda);
		}
		public static void skewVerticalDIB(IntPtr DIBSrc, int WidthSrc, int nStrideSrc, int HeightSrc, int StartRowSrc, int RowNum, float LiftPix, IntPtr DIBDst, int WidthDst, int nStrideDst, int HeightDst, int StartRowDst, bool UseCuda)
		{
			skewVerticalDIBDll(DIBSrc, WidthSrc, nStrideSrc, HeightSrc, StartRowSrc, RowNum, LiftPix, DIBDst, WidthDst, nStrideDst, HeightDst, StartRowDst, UseCuda);
		}

		/// <summary>
		/// 取子图像,子图达到外接矩形,使用Angle进行旋转
		/// </summary>
		/// <param name="data">必须是24位彩色图像</param>
		/// <param name="Center">子图的中心</param>
		/// <param name="Size">子图大小，整数哦</param>
		/// <returns></returns>
		public static IBitmapData getSubDIB(IBitmapData data, Point Center, Size Size, float Angle)
		{
			// Only BGR_8U sources are accepted. Any other format sets LastError and returns null,
			// and no native call is made.
			if (data.PixelFormat != PixelFormatInfo.BGR_8U)
			{
				m_strLastError = "图像必须为24位";
				return null;
			}
			// The output size comes from Size alone. The crop therefore has those exact dimensions
			// no matter where Center lies in the source.
			LeBaiTu.Imaging.BitmapData subDIB = new LeBaiTu.Imaging.BitmapData(Size.Width, Size.Height, PixelFormatInfo.BGR_8U, true);


			// The destination is filled around Center with rotation Angle. Only widths and heights
			// cross the boundary, with no stride.
			getSubDIB1(data.Scan0,
						   data.Width, data.Height,
						   subDIB.Scan0,
						   subDIB.Width, subDIB.Height,
						   Center.X, Center.Y, Angle);

			return subDIB;

		}



		/// <summary>
		/// Source pixels come from the bitmap-data object, but the destination is a caller-owned
		/// raw buffer. Its stride must match SubStride.
		/// </summary>
		public static void getSubGray(IBitmapData src, IntPtr SubGray8, int SubWidth, int SubStride, int SubHeight, int Sx, int Sy)
		{
			getSubGrayDll(src.Scan0, src.Width, src.Stride, src.Height,
				SubGray8,
				SubWidth, SubStride, SubHeight, Sx, Sy);

		}

		public static void getSubGray(IntPtr Gray8, int Width, int Stride, int Height, IntPtr SubGray8, int SubWidth, int SubStride, int SubHeight, int Sx, int Sy)
		{
			getSubGrayDll(Gray8, Width, Stride, Height,
				SubGray8,
				SubWidth, SubStride, SubHeight, Sx, Sy);

		}


		/// <summary>
		/// Builds a new 8-bit bitmap the size of ROI and fills it from a raw grey buffer, either by
		/// a straight crop or by a rotated crop.
		/// </summary>
		public static Bitmap getSubGray(IntPtr Gray8, int Width, int Stride, int Height, Rectangle ROI, float Angle = 0)
		{

			Bitmap stbmpGray8 = new Bitmap(ROI.Width, ROI.Height, PixelFormat.Format8bppIndexed);
			// Each palette entry i is set to the colour (i, i, i). Without this, the indexed
			// bitmap would not display its byte values as grey levels.
			ColorPalette stpal = stbmpGray8.Palette;
			for (int i = 0; i < stpal.Entries.Length; i++)
			{
				stpal.Entries[i] = Color.FromArgb(i, i, i);
			}

			stbmpGray8.Palette = stpal;
			// The palette is assigned before LockBits, and the bits stay locked only for the
			// duration of the native write.
			System.Drawing.Imaging.BitmapData stbmd = stbmpGray8.LockBits(new Rectangle(0, 0, stbmpGray8.Width, stbmpGray8.Height),
																					ImageLockMode.ReadWrite, stbmpGray8.PixelFormat);


			// Angles with magnitude below 0.01 take the cheaper axis-aligned crop, which uses
			// ROI.X and ROI.Y as the top-left corner.
			if (Math.Abs(Angle) < 0.01)
			{
				getSubGrayDll(Gray8,
					Width, Stride, Height,
					stbmd.Scan0,
					stbmd.Width, stbmd.Stride, stbmd.Height, ROI.X, ROI.Y);
			}

			else
			{
				// The rotated crop is placed by its centre. For example, ROI (10, 20, 30, 41)
				// gives centre (25, 40.5).
				getSubGray1Dll(Gray8,
					Width, Stride, Height,
					stbmd.Scan0,
					stbmd.Width, stbmd.Stride, stbmd.Height, ROI.X + ROI.Width / 2f, ROI.Y + ROI.Height / 2f, Angle);
			}
			// Unlocking before returning makes the new pixels visible through the Bitmap object.
			stbmpGray8.UnlockBits(stbmd);

			return stbmpGray8;

		}

		public static IBitmapData getSubGray(IBitmapData bitmapData, Rectangle ROI, float Angle = 0)
		{
			// The output takes the ROI size but copies the pixel format of the source, and it is
			// filled by the grey crop routines.
			LeBaiTu.Imaging.BitmapData subImage = new LeBaiTu.Imaging.BitmapData(ROI.Width, ROI.Height, bitmapData.PixelFormat, true);

			if (Math.Abs(Angle) < 0.01)
			{
				getSubGrayDll(bitmapData.Scan0,
					bitmapData.Width, bitmapData.Stride, bitmapData.Height,
					subImage.Scan0,
					subImage.Width, subImage.Stride, subImage.Height, ROI.X, ROI.Y);
			}

			else
			{
				getSubGray1Dll(bitmapData.Scan0,
					bitmapData.Width, bitmapData.Stride, bitmapData.Height,
					subImage.Scan0,
					subImage.Width, subImage.Stride, subImage.Height, ROI.X + ROI.Width / 2f, ROI.Y + ROI.Height / 2f, Angle);
			}

			return subImage;

		}

		/// <summary>
		/// 将原图中的指定区域置白
		/// </summary>
		/// <param name="Gray8"></param>
		/// <param name="Width"></param>
		/// <param name="Stride"></param>
		/// <param name="Height"></param>
		/// <param name="ROI"></param>
		public static void clearSubGray(IntPtr Gray8, int Width, int Stride, int Height, Rectangle ROI)
		{
			// The rectangle is passed as X, Y, width and height, and the source buffer is changed
			// in place.
			clearSubGrayDll(Gray8, Width, Stride, Height, ROI.X, ROI.Y, ROI.Width, ROI.Height);
		}

		/// <summary>
		/// 通过拜尔转换到彩色图像
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Bayer"></param>
		/// <param name="DIB"></param>
		/// <param name="UseCuda"></param>
		/// <returns></returns>
		public static bool Bayer2DIB(BayerType Type, Bitmap Bayer, out Bitmap DIB, bool UseCuda)
		{
			// DIB is set to null first, so it is always assigned even when the method returns
			// false.
			DIB = null;
			if (Bayer.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				m_strLastError = "Bayer图像必须为8位";
				return false;
			}

			// The output is a new 24-bit bitmap with the same width and height as the Bayer input.
			// The caller must dispose it.
			DIB = new Bitmap(Bayer.Width, Bayer.Height, PixelFormat.Format24bppRgb);
			System.Drawing.Imaging.BitmapData BDDIB = DIB.LockBits(new Rectangle(0,0,DIB.Width,DIB.Height),ImageLockMode.ReadWrite, DIB.PixelFormat);
			System.Drawing.Imaging.BitmapData BDBayer = Bayer.LockBits(new Rectangle(0, 0, Bayer.Width, Bayer.Height), ImageLockMode.ReadWrite, Bayer.PixelFormat);
			// The (int) cast sends the call to the protected import. The Bayer stride and DIB
			// stride differ because the two formats differ, so each is passed separately.
			Bayer2DIB((int)Type, BDBayer.Scan0, BDBayer.Stride, BDDIB.Scan0, BDDIB.Stride, BDBayer.Width, BDBayer.Height, UseCuda);
			Bayer.UnlockBits(BDBayer);
			DIB.UnlockBits(BDDIB);
			return true;
		}

		/// <summary>
		/// Same flow as Bayer2DIB, except that the output is an 8-bit bitmap and the channel enum
		/// is passed as an int. No grey palette is set on the result.
		/// </summary>
		public static bool Bayer2Gray(BayerType Type, Channel WhichChannel, Bitmap Bayer, out Bitmap Gray, bool UseCuda)
		{
			Gray = null;
			if (Bayer.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				m_strLastError = "Bayer图像必须为8位";
				return false;
			}

			Gray = new Bitmap(Bayer.Width, Bayer.Height, PixelFormat.Format8bppIndexed);
			System.Drawing.Imaging.BitmapData BDGray = Gray.LockBits(new Rectangle(0, 0, Gray.Width, Gray.Height), ImageLockMode.ReadWrite, Gray.PixelFormat);
			System.Drawing.Imaging.BitmapData BDBayer = Bayer.LockBits(new Rectangle(0, 0, Bayer.Width, Bayer.Height), ImageLockMode.ReadWrite, Bayer.PixelFormat);
			Bayer2Gray((int)Type, (int)WhichChannel,BDBayer.Scan0, BDBayer.Stride, BDGray.Scan0, BDGray.Stride, BDBayer.Width, BDBayer.Height, UseCuda);


			Bayer.UnlockBits(BDBayer);
			Gray.UnlockBits(BDGray);
			return true;
		}



		/// <summary>
		/// 快速匹配一般用于使用二值化的8位图像匹配
		/// </summary>
		/// <param name="GraySrc"></param>
		/// <param name="GrayTmpl"></param>
		/// <param name="CenterPos"></param>
		/// <param name="Acc"></param>
		/// <returns></returns>
		public static float findMark(Bitmap GraySrc, Bitmap GrayTmpl, out PointF CenterPos, int Acc)
		{
			// A wrong pixel format returns 0 with CenterPos empty, and LastError is not changed.
			// Callers cannot tell this case apart from a native score of 0.
			CenterPos = PointF.Empty;
			if(GraySrc.PixelFormat != PixelFormat.Format8bppIndexed || GrayTmpl.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				return 0;
			}
			float[] fCenter = new float[2];
			System.Drawing.Imaging.BitmapData bdGraySrc = GraySrc.LockBits(new Rectangle(0, 0, GraySrc.Width, GraySrc.Height),
											ImageLockMode.ReadWrite, GraySrc.PixelFormat);

			System.Drawing.Imaging.BitmapData bdGrayTmpl = GrayTmpl.LockBits(new Rectangle(0, 0, GrayTmpl.Width, GrayTmpl.Height),
											ImageLockMode.ReadWrite, GrayTmpl.PixelFormat);
			// Both bitmaps stay locked while the native search runs, and both are unlocked before
			// the result is read.
			float rel = findMarkDll(bdGraySrc.Scan0,
				bdGraySrc.Width, bdGraySrc.Stride, bdGraySrc.Height,
				bdGrayTmpl.Scan0,
				bdGrayTmpl.Width, bdGrayTmpl.Stride, bdGrayTmpl.Height, fCenter, Acc);
			GraySrc.UnlockBits(bdGraySrc);
			GrayTmpl.UnlockBits(bdGrayTmpl);

			// The native routine writes x into fCenter[0] and y into fCenter[1].
			CenterPos.X = fCenter[0];
			CenterPos.Y = fCenter[1];

			return rel;
		}

		public static float findMarkDetail(Bitmap GraySrc, Bitmap GrayTmpl, out PointF CenterPos, int Acc, bool TmplWithMask = false)
		{
			CenterPos = PointF.Empty;
			if (GraySrc.PixelFormat != PixelFormat.Format8bppIndexed || GrayTmpl.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				return 0;
			}
			float[] fCenter = new float[2];
			System.Drawing.Imaging.BitmapData bdGraySrc = GraySrc.LockBits(new Rectangle(0, 0, GraySrc.Width, GraySrc.Height),
											ImageLockMode.ReadWrite, GraySrc.PixelFormat);

			System.Drawing.Imaging.BitmapData bdGrayTmpl = GrayTmpl.LockBits(new Rectangle(0, 0, GrayTmpl.Width, GrayTmpl.Height),
											ImageLockMode.ReadWrite, GrayTmpl.PixelFormat);



			float rel = 0;
			// TmplWithMask chooses between the two native search exports. Everything else in the
			// call is the same.
			if (TmplWithMask)
			{
				rel = findMarkDetailTemplateHaveMaskDll(bdGraySrc.Scan0,
					bdGraySrc.Width, bdGraySrc.Stride, bdGraySrc.Height,
					bdGrayTmpl.Scan0,
					bdGrayTmpl.Width, bdGrayTmpl.Stride, bdGrayTmpl.Height, fCenter, Acc);
			}
			else
			{
				rel = findMarkDetailDll(bdGraySrc.Scan0,
					bdGraySrc.Width, bdGraySrc.Stride, bdGraySrc.Height,
					bdGrayTmpl.Scan0,
					bdGrayTmpl.Width, bdGrayTmpl.Stride, bdGrayTmpl.Height, fCenter, Acc);
			}
			GraySrc.UnlockBits(bdGraySrc);
			GrayTmpl.UnlockBits(bdGrayTmpl);
			CenterPos.X = fCenter[0];
			CenterPos.Y = fCenter[1];

			return rel;
		}

		/// <summary>
		/// The template is a raw buffer owned by the caller, so only the source bitmap is locked
		/// and checked for format.
		/// </summary>
		public static float findMarkDetail(Bitmap GraySrc, IntPtr GrayTmpl, int TmplWidth, int TmplStride, int TmplHeight, out PointF CenterPos, int Acc, bool TmplWithMask = false)
		{
			CenterPos = PointF.Empty;
			if (GraySrc.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				return 0;
			}
			float[] fCenter = new float[2];
			System.Drawing.Imaging.BitmapData bdGraySrc = GraySrc.LockBits(new Rectangle(0, 0, GraySrc.Width, GraySrc.Height),
											ImageLockMode.ReadWrite, GraySrc.PixelFormat);
			
			float rel = 0;
			if (TmplWithMask)
			{
				rel = findMarkDetailTemplateHaveMaskDll(bdGraySrc.Scan0,
					bdGraySrc.Width, bdGraySrc.Stride, bdGraySrc.Height,
					GrayTmpl,
					TmplWidth, TmplStride, TmplHeight, fCenter, Acc);
			}
			else
			{
				rel = findMarkDetailDll(bdGraySrc.Scan0,
					bdGraySrc.Width, bdGraySrc.Stride, bdGraySrc.Height,
					GrayTmpl,
					TmplWidth, TmplStride, TmplHeight, fCenter, Acc);
			}
			
			GraySrc.UnlockBits(bdGraySrc);

			CenterPos.X = fCenter[0];
			CenterPos.Y = fCenter[1];

			return rel;
		}
		/// <summary>
		/// 最近邻插值缩小图像
		/// 每个点取SrcGray上的左上点,右上点,左下点,右下点 
		/// 中的灰度值来显示
		/// 加快速度，减少运算
		/// </summary>
		/// <param name="SrcGray"></param>
		/// <param name="Scale"></param>
		/// <returns></returns>
		public static bool scaleSmallNearestGray(IntPtr SrcGray, int WidthSrc, int StrideSrc, int HeightSrc, out Bitmap DstGray, int Scale)
		{
			DstGray = null;
			// A factor below 2 is rejected before anything is allocated, so DstGray stays null.
			if (Scale < 2)
			{
				m_strLastError = "缩小倍率不得小于2";
				return false;
			}
			// The output size uses integer division. For example, a 1001 × 750 source at Scale 4
			// gives a 250 × 187 output.
			int DstW = WidthSrc / Scale;
			int DstH = HeightSrc / Scale;

			DstGray = new Bitmap(DstW, DstH, PixelFormat.Format8bppIndexed);
			ColorPalette palDstGray = DstGray.Palette;
			for (int i = 0; i < palDstGray.Entries.Length; i++)
			{
				palDstGray.Entries[i] = Color.FromArgb(i, i, i);
			}
			DstGray.Palette = palDstGray;
			System.Drawing.Imaging.BitmapData bdDst = DstGray.LockBits(new Rectangle(0, 0, DstGray.Width,
															   DstGray.Height),
															ImageLockMode.ReadWrite, DstGray.PixelFormat);
			// Unlike most imports, the destination arguments come first here and the source buffer
			// second.
			scaleSmallNearestGrayDll(bdDst.Scan0, bdDst.Width, bdDst.Stride, bdDst.Height, SrcGray, WidthSrc, StrideSrc, HeightSrc, Scale);


			DstGray.UnlockBits(bdDst);

			return true;
		}

		/// <summary>
		/// 最近邻插值缩小图像
		/// 每个点取SrcGray上的左上点,右上点,左下点,右下点，取平均数
		/// 加快速度，减少运算
		/// </summary>
		/// <param name="SrcGray"></param>
		/// <param name="DstGray"></param>
		/// <param name="Scale"></param>
		/// <returns></returns>
		public static bool scaleSmallNearestDIB2Gray(IntPtr SrcDIB, int WidthSrc, int StrideSrc, int HeightSrc, out Bitmap DstGray, int Scale)
		{
			DstGray = null;
			// Same size rule and grey-palette setup as scaleSmallNearestGray. The source here is a
			// colour buffer, and the native routine reduces it to grey.
			if (Scale < 2)
			{
				m_strLastError = "缩小倍率不得小于2";
				return false;
			}
			int DstW = WidthSrc / Scale;
			int DstH = HeightSrc / Scale;

			DstGray = new Bitmap(DstW, DstH, PixelFormat.Format8bppIndexed);
			ColorPalette palDstGray = DstGray.Palette;
			for (int i = 0; i < palDstGray.Entries.Length; i++)
			{
				palDstGray.Entries[i] = Color.FromArgb(i, i, i);
			}
			DstGray.Palette = palDstGray;
			System.Drawing.Imaging.BitmapData bdDst = DstGray.LockBits(new Rectangle(0, 0, DstGray.Width,
															   DstGray.Height),
															ImageLockMode.ReadWrite, DstGray.PixelFormat);
			scaleSmallNearestDIB2GrayDll(bdDst.Scan0, bdDst.Width, bdDst.Stride, bdDst.Height, SrcDIB, WidthSrc, StrideSrc, HeightSrc, Scale);
			DstGray.UnlockBits(bdDst);

			return true;
		}
		/// <summary>
		/// 最近邻插值缩小图像
		/// 每个点取SrcGray上的左上点,右上点,左下点,右下点，三通道分别取平均数
		/// 加快速度，减少运算
		/// </summary>
		/// <param name="SrcGray"></param>
		/// <param name="DstGray"></param>
		/// <param name="Scale"></param>
		/// <returns></returns>
		public static bool ScaleSmallNearestDIB(IBitmapData src, IBitmapData dst, int scale)
		{
			// Checks run in order: the factor, then the source format, then the destination size.
			// The first one that fails sets LastError and returns false.
			if (scale < 2)
			{
				m_strLastError = "缩小倍率不得小于2";
				return false;
			}
			if (src.PixelFormat != PixelFormatInfo.BGR_8U)
			{
				m_strLastError = "输入图片必须为24位图片";
				return false;
			}
			// The destination must be at least the source size divided by scale. For example, a
			// 1000 × 750 source at scale 3 needs at least 333 × 250.
			if (dst.Width < src.Width / scale || dst.Height < src.Height / scale)
			{
				m_strLastError = "接收图像尺寸不足";
				return false;
			}

			scaleSmallNearestDIBDll(dst.Scan0, dst.Width, dst.Stride, dst.Height,
								src.Scan0, src.Width, src.Stride, src.Height, scale);

			return true;
		}

		public static void Bayer2DIB(BayerType Type, IntPtr Bayer, int BayerStride, IntPtr DIB, int DIBStride, int Width, int Height, bool UseCuda)
		{
			// The int casts are needed. Without them, this call would resolve to this same public
			// overload and recurse forever instead of reaching the native import.
			Bayer2DIB((int)Type, Bayer, BayerStride, DIB, DIBStride, Width, Height, UseCuda);
		}

		public static void Bayer2Gray(BayerType Type, Channel WhichChannel, IntPtr Bayer, int BayerStride, IntPtr Gray, int GrayStride, int Width, int Height, bool UseCuda)
		{
			Bayer2Gray((int)Type, (int)WhichChannel, Bayer, BayerStride, Gray, GrayStride, Width, Height, UseCuda);
		}
		public static void DIB2Gray(Channel WhichChannel, IntPtr DIB, IntPtr Gray, int Width, int GrayStride, int Height, bool UseCuda)
		{
			DIB2Gray((int)WhichChannel, DIB, Gray, Width, GrayStride, Height, UseCuda);
		}
		/// <summary>
		/// 从图像中取得单颜色组成的灰度图,加速处理且不使用Aforge库,过滤条件大于V时为255,没通过就为0
		/// </summary>
		/// <param name="DIB"></param>
		/// <param name="V1"></param>
		/// <param name="V2"></param>
		/// <param name="V3"></param>
		/// <returns></returns>
		public static Bitmap getLayerFromDIB(Bitmap DIB, byte V1, byte V2, byte V3, byte Err1, byte Err2, byte Err3, bool UseCUDA)
		{
			// Only 24-bit input is accepted. Otherwise LastError is set and null is returned.
			if (DIB.PixelFormat != PixelFormat.Format24bppRgb)
			{
				m_strLastError = "输入图像必须为24位彩色图片";
				return null;
			}
			Bitmap Gray8bpp = new Bitmap(DIB.Width, DIB.Height, PixelFormat.Format8bppIndexed);

			System.Drawing.Imaging.BitmapData bdGray8 = Gray8bpp.LockBits(new Rectangle(0, 0, Gray8bpp.Width, Gray8bpp.Height),
										ImageLockMode.ReadWrite, Gray8bpp.PixelFormat);
			System.Drawing.Imaging.BitmapData bdDIB = DIB.LockBits(new Rectangle(0, 0, DIB.Width, DIB.Height),
											ImageLockMode.ReadWrite, DIB.PixelFormat);

			// Width and height come from the colour bitmap and the stride from the grey one. The
			// call goes through the managed dispatcher, not straight to the native import.
			getLayerFromDIB(bdDIB.Scan0, bdGray8.Scan0, DIB.Width, bdGray8.Stride, DIB.Height, V1, V2, V3, Err1, Err2, Err3, UseCUDA);

			Gray8bpp.UnlockBits(bdGray8);
			DIB.UnlockBits(bdDIB);


			return Gray8bpp;
		}
		/// <summary>
		/// 从图像中取得单颜色组成的灰度图,加速处理且不使用Aforge库,过滤条件大于V时为255,没通过就为0
		/// </summary>
		/// <param name="dib"></param>
		/// <param name="gray"></param>
		/// <param name="V1"></param>
		/// <param name="V2"></param>
		/// <param name="V3"></param>
		/// <returns></returns>
		public static bool getLayerFromDIB(IBitmapData dib, IBitmapData gray, byte V1, byte V2, byte V3, byte Err1, byte Err2, byte Err3, bool UseCUDA)
		{
			// Width, height and stride are all taken from the grey target. No format or size
			// checks happen on this path.
			getLayerFromDIB(dib.Scan0, gray.Scan0, gray.Width, gray.Stride, gray.Height, V1, V2, V3, Err1, Err2, Err3, UseCUDA);
			return true;
		}
		/// <summary>
		/// 从图像中取得单颜色组成的灰度图,加速处理且不使用Aforge库,过滤条件大于V时为255,没通过就为0
		/// </summary>
		/// <param name="DIB"></param>
		/// <param name="bmp"></param>
		/// <param name="V1"></param>
		/// <param name="V2"></param>
		/// <param name="V3"></param>
		/// <returns></returns>
		public static bool getLayerFromDIB(Bitmap DIB, Bitmap bmp, byte V1, byte V2, byte V3, byte Err1, byte Err2, byte Err3, bool UseCUDA)
		{
			// The source format, a null target, matching sizes and the target format are checked
			// in that order before anything is locked.
			if (DIB.PixelFormat != PixelFormat.Format24bppRgb)
			{
				m_strLastError = "输入图像必须为24位彩色图片";
				return false;
			}
			if (bmp == null)
			{
				m_strLastError = "bmp不得为空";
				return false;
			}
			if (bmp.Size != DIB.Size)
			{
				m_strLastError = "输入图像宽高与bmp需要一致";
				return false;
			}
			if (bmp.PixelFormat != PixelFormat.Format8bppIndexed)
			{
				m_strLastError = "bmp参数必须为8位灰度图片";
				return false;
			}
			System.Drawing.Imaging.BitmapData bdGray8 = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
										ImageLockMode.ReadWrite, bmp.PixelFormat);
			System.Drawing.Imaging.BitmapData bdDIB = DIB.LockBits(new Rectangle(0, 0, DIB.Width, DIB.Height),
											ImageLockMode.ReadWrite, DIB.PixelFormat);

			getLayerFromDIB(bdDIB.Scan0, bdGray8.Scan0, DIB.Width, bdGray8.Stride, DIB.Height, V1, V2, V3, Err1, Err2, Err3, UseCUDA);

			bmp.UnlockBits(bdGray8);
			DIB.UnlockBits(bdDIB);
			return true;
		}
		/// <summary>
		/// Locks the whole bitmap in its own pixel format and inverts it in place through the
		/// pointer overload. The format is not checked here.
		/// </summary>
		public static void inverseGray(Bitmap Gray)
		{
			System.Drawing.Imaging.BitmapData bdGray = Gray.LockBits(new Rectangle(0, 0, Gray.Width, Gray.Height),
										ImageLockMode.ReadWrite, Gray.PixelFormat);
			inverseGray(bdGray.Scan0, bdGray.Width, bdGray.Stride, bdGray.Height);
			Gray.UnlockBits(bdGray);

		}

		public static void flip(IntPtr Gray, int Width, int Stride, int Height, bool FlipHer)
		{
			flipDll(Gray, Width, Stride, Height, FlipHer);
		}

		public static void inverseGray(IntPtr Gray, int Width, int Stride, int Height)
		{
			inverseGrayDll(Gray, Width, Stride, Height);
		}

		/// <summary>
		/// Chooses the native routine by how many of V1, V2 and V3 are non-zero. Only the
		/// multi-value path uses the Err arguments.
		/// </summary>
		public static void getLayerFromDIB(IntPtr DIB, IntPtr Gray, int Width, int StrideGray, int Height, byte V1, byte V2, byte V3, byte Err1, byte Err2, byte Err3, bool UseCUDA)
		{
			
			// nonZeroCount ends up as the number of non-zero thresholds, from 0 to 3.
			int nonZeroCount = 0;
			if (V1 > 0) nonZeroCount++;
			if (V2 > 0) nonZeroCount++;
			if (V3 > 0) nonZeroCount++;
			// With two or more non-zero values, the full layer routine runs with colour type 2.
			// For example, V1 = 50, V3 = 80 takes this path.
			if (nonZeroCount > 1)
			{
				getLayerFromDIBDll(DIB, Gray, Width, StrideGray, Height, V1, V2, V3, 2, Err1, Err2, Err3, UseCUDA);
			}
			else
			{
				// With at most one non-zero value, that value becomes the mono threshold on
				// channel 0, 1 or 2. For example, V2 = 120 gives channel 1 and threshold 120. All
				// zeros fall through to channel 2 with threshold 0.
				if (V1 > 0)
					DIB2MonoDll(DIB, Gray, Width, StrideGray, Height, 0, V1);
				else if (V2 > 0)
					DIB2MonoDll(DIB, Gray, Width, StrideGray, Height, 1, V2);
				else
					DIB2MonoDll(DIB, Gray, Width, StrideGray, Height, 2, V3);
			}

		}

		/// <summary>
		/// Same as the grey getSubGray overload, except the source is a colour buffer given only by
		/// width and height, and the output is grey.
		/// </summary>
		public static Bitmap getSubGrayFromDIB(IntPtr DIB, int Width, int Height, Rectangle ROI, float Angle = 0)
		{
			Bitmap stbmpGray8 = new Bitmap(ROI.Width, ROI.Height, PixelFormat.Format8bppIndexed);
			ColorPalette stpal = stbmpGray8.Palette;
			for (int i = 0; i < stpal.Entries.Length; i++)
			{
				stpal.Entries[i] = Color.FromArgb(i, i, i);
			}

			stbmpGray8.Palette = stpal;
			System.Drawing.Imaging.BitmapData stbmd = stbmpGray8.LockBits(new Rectangle(0, 0, stbmpGray8.Width, stbmpGray8.Height),
																					ImageLockMode.ReadWrite, stbmpGray8.PixelFormat);


			// Uses the same near-zero angle test as getSubGray. Rotated crops are placed by the
			// ROI centre.
			if (Math.Abs(Angle) < 0.01)
			{
				getSubGrayFromDIB(DIB,
					Width, Height,
					stbmd.Scan0,
					stbmd.Width, stbmd.Stride, stbmd.Height, ROI.X, ROI.Y);
			}
			else
			{
				getSubGrayFromDIB1(DIB,
					Width, Height,
					stbmd.Scan0,
					stbmd.Width, stbmd.Stride, stbmd.Height, ROI.X + ROI.Width / 2f, ROI.Y + ROI.Height / 2f, Angle);
			}
			stbmpGray8.UnlockBits(stbmd);

			return stbmpGray8;
		}



		/// <summary>
		/// ColorType is passed straight to the native histogram routine.
		/// </summary>
		public static bool getDIBHistogram(Bitmap DIB, int ColorType, out int[] Histogram1, out int[] Histogram2, out int[] Histogram3)
		{
			// The three arrays are allocated before the format check. Callers therefore always
			// receive 256-entry arrays, all zero when the method returns false.
			Histogram1 = new int[256];
			Histogram2 = new int[256];
			Histogram3 = new int[256];
			if (DIB.PixelFormat != PixelFormat.Format24bppRgb)
			{
				m_strLastError = "输入图像必须为24位彩色图片";
				return false;
			}

			System.Drawing.Imaging.BitmapData bdDIB = DIB.LockBits(new Rectangle(0, 0, DIB.Width, DIB.Height),
											ImageLockMode.ReadWrite, DIB.PixelFormat);

			getDIBHistogram(bdDIB.Scan0, bdDIB.Width, bdDIB.Stride, bdDIB.Height, ColorType, Histogram1, Histogram2, Histogram3);

			DIB.UnlockBits(bdDIB);

			return true;
		}


		/// <summary>
		/// 拾取颜色，取周围半径为3的范围
		/// </summary>
		/// <param name="DIB">24位彩色图片</param>
		/// <param name="ColorType">指定颜色类型</param>
		/// <param name="X">拾取颜色的位置</param>
		/// <param name="Y"></param>
		/// <param name="RGB">颜色数组</param>
		/// <param name="Color">颜色结构</param>
		/// <returns></returns>
		public static bool pickColor(Bitmap DIB, int ColorType, int X, int Y, out int[] RGB, out int[] Color)
		{
			// Both output arrays are allocated before the format check, so they are non-null
			// three-element arrays even when the method returns false.
			RGB = new int[3];
			Color = new int[3];
			if(DIB.PixelFormat != PixelFormat.Format24bppRgb)
			{
				m_strLastError = "输入图像必须为24位彩色图片";
				return false;
			}
			System.Drawing.Imaging.BitmapData bdDIB = DIB.LockBits(new Rectangle(0, 0, DIB.Width, DIB.Height),
											ImageLockMode.ReadWrite, DIB.PixelFormat);

			// The sampling radius is fixed at 3 around (X, Y).
			pickColor(bdDIB.Scan0, bdDIB.Width, bdDIB.Stride, bdDIB.Height, ColorType, X, Y, 3, RGB, Color);

			DIB.UnlockBits(bdDIB);
			
			return true;
		}


		

		/// <summary>
		/// The native call gives a centre, a size and an angle. ROI becomes the unrotated rectangle
		/// with that centre and size, and the angle is returned separately.
		/// </summary>
		public static bool getOutBox(Bitmap Gray, int Thresh, out Rectangle ROI, out float Angle)
		{
			ROI = Rectangle.Empty;
			Angle = 0;

			if (Gray.PixelFormat != PixelFormat.Format8bppIndexed) {m_strLastError = "输入图像必须为8位灰度图片"; return false; }

			float[] pos = new float[2];
			float angle = 0;
			float[] wh = new float[2];
			System.Drawing.Imaging.BitmapData bdImg = Gray.LockBits(new Rectangle(0, 0, Gray.Width, Gray.Height),
											ImageLockMode.ReadWrite, Gray.PixelFormat);
			getOutBoxDll(bdImg.Scan0, bdImg.Width, bdImg.Stride, bdImg.Height, Thresh, pos, ref angle, wh);
			Gray.UnlockBits(bdImg);
			
			// Values are truncated toward zero. For example, centre (100.6, 50.2) with size (40.4,
			// 20) gives X 80, Y 40, width 40 and height 20.
			ROI = new Rectangle((int)(pos[0] - wh[0] / 2), (int)(pos[1] - wh[1] / 2), (int)wh[0], (int)wh[1]);
			Angle = angle;
		
			return true;
		}
		/// <summary>
		/// The pointer overload skips the format check. After the native call it returns true.
		/// </summary>
		public static bool getOutBox(IntPtr Gray,int Width,int Stride,int Height, int Thresh, out Rectangle ROI, out float Angle)
		{
			ROI = Rectangle.Empty;
			Angle = 0;
		

			float[] pos = new float[2];
			float angle = 0;
			float[] wh = new float[2];
		
			getOutBoxDll(Gray, Width, Stride, Height, Thresh, pos, ref angle, wh);
			
			ROI = new Rectangle((int)(pos[0] - wh[0] / 2), (int)(pos[1] - wh[1] / 2), (int)wh[0], (int)wh[1]);
			Angle = angle;

			return true;
		}
		/// <summary>
		/// Builds a temporary colour-layer mask with getLayerFromDIB, finds the box on that mask
		/// with threshold Thresh, then disposes the mask.
		/// </summary>
		public static bool getOutBoxDIB(Bitmap DIB, int Thresh, CopperLayerColor LayerColor, out Rectangle OutBox, out float OutBoxAngle, bool UseCUDA)
		{
			OutBox = Rectangle.Empty;
			OutBoxAngle = 0;
			if (DIB.PixelFormat != PixelFormat.Format24bppRgb)
			{
				m_strLastError = "输入图像必须为24位图片";
				return false;
			}
			// The CopperLayerColor fields supply the thresholds and tolerances. The mask therefore
			// goes through the same non-zero-count dispatch as getLayerFromDIB.
			Bitmap layerMask = getLayerFromDIB(DIB, LayerColor.V1, LayerColor.V2, LayerColor.V3, LayerColor.Err1, LayerColor.Err2, LayerColor.Err3, UseCUDA);
			if(layerMask != null)
			{
				getOutBox(layerMask, Thresh, out OutBox, out OutBoxAngle);
				layerMask.Dispose();
			}
			return true;
		}

		/// <summary>
		/// Rotates (x, y) in place by angle degrees with the standard rotation matrix. Angles
		/// within 0.01 of zero leave the vector untouched.
		/// </summary>
		private static void RotateVector(ref double x,ref double y, double angle)
		{
			if (Math.Abs(angle) > 0.01f)
			{
				// Degrees are converted to radians. For example, (10, 0) rotated by 90 becomes
				// about (0, 10).
				double radians = angle / 180 * Math.PI;
				double x0 = x;
				double y0 = y;
				double sinV = Math.Sin(radians);
				double cosV = Math.Cos(radians);
				x = cosV * x0 - sinV * y0;
				y = sinV * x0 + cosV * y0;
			}
		}


		/// <summary>
		/// Takes an ROI expressed in the box's own unrotated frame, with the origin at the box's
		/// top-left, and returns it in image coordinates. Size is kept and the box angle is added
		/// to ROIAngle.
		/// </summary>
		public static void transformROI_OutBox2Global(Rectangle OutBox, float OutBoxAngle, ref  Rectangle ROI, ref float ROIAngle)
		{
			double rCenter_x = ROI.X + ROI.Width / 2f;
			double rCenter_y = ROI.Y + ROI.Height / 2f;
			double Outcen_x = OutBox.X + OutBox.Width / 2f;
			double Outcen_y = OutBox.Y + OutBox.Height / 2f;

			// The ROI centre is shifted so it is relative to the box centre, rotated, then moved
			// to the box centre in the image. For example, box (100, 200, 40, 20) at 90° and ROI
			// (30, 5, 10, 4) gives ROI (118, 223).
			double[] Pos = { rCenter_x - OutBox.Width / 2d, rCenter_y - OutBox.Height / 2d };
			RotateVector(ref Pos[0], ref Pos[1], OutBoxAngle);
			rCenter_x = Pos[0] + Outcen_x;
			rCenter_y = Pos[1] + Outcen_y;
			// Only X and Y change, and they are truncated toward zero. Width and height stay as
			// they were.
			ROI.X = (int)(rCenter_x - ROI.Width / 2f);
			ROI.Y = (int)(rCenter_y - ROI.Height / 2f);
			ROIAngle += OutBoxAngle;

		}

		/// <summary>
		/// Inverse of transformROI_OutBox2Global: it subtracts the box centre, rotates by the
		/// negative angle and adds half the box size back. A round trip matches to within the
		/// integer truncation.
		/// </summary>
		public static void transformROI_Global2OutBox(Rectangle OutBox, float OutBoxAngle, ref  Rectangle ROI, ref float ROIAngle)
		{
			double rCenter_x = ROI.X + ROI.Width / 2f;
			double rCenter_y = ROI.Y + ROI.Height / 2f;
			double Outcen_x = OutBox.X + OutBox.Width / 2f;
			double Outcen_y = OutBox.Y + OutBox.Height / 2f;

			// Here the offset is taken from the box centre in image coordinates rather than from
			// half the box size.
			double[] Pos = { rCenter_x - Outcen_x, rCenter_y - Outcen_y };
			RotateVector(ref Pos[0], ref Pos[1], -OutBoxAngle);
			rCenter_x = Pos[0] + OutBox.Width / 2d;
			rCenter_y = Pos[1] + OutBox.Height / 2d;
			ROI.X = (int)(rCenter_x - ROI.Width / 2f);
			ROI.Y = (int)(rCenter_y - ROI.Height / 2f);
			ROIAngle -= OutBoxAngle;

		}




		/// <summary>
		/// 从图像中获取竖向黑线的位置
		/// </summary>
		/// <param name="Image"></param>
		/// <param name="LineWidth"></param>
		/// <param name="Stride"></param>
		/// <param name="Height"></param>
		/// <param name="LinePos"></param>
		public static void graspVertBlackLine(IntPtr Image, int Width, int Stride, int Height, int LineWidth, out float[] LinePos)
		{
			// Room for 10 positions, and that length is passed to the native routine as the limit.
			float[] buff = new float[10];
			int count = graspVertBlackLine(Image, Width, Stride, Height, LineWidth, buff, buff.Length);
			// The result array has exactly the count the native routine returned, with the
			// positions in the order they were written.
			LinePos = new float[count];
			for (int i = 0; i < count; i++)
				LinePos[i] = buff[i];
		}

		/// <summary>
		/// 从样例图片中获取暗度以及最亮值
		/// </summary>
		/// <param name="sampleImage"></param>
		/// <param name="darkness"></param>
		/// <param name="brightness"></param>
		/// <returns></returns>
		public static ActionResultValue GetBrightDark(IBitmapData sampleImage, out int darkness, out int brightness)
		{
			// Both outs are set first. This lets the catch path return with them definitely
			// assigned.
			darkness = 0; brightness = 0;
			try
			{
				DllInvoke.getBrightDarkDll(sampleImage.Scan0, sampleImage.Width, sampleImage.Stride, sampleImage.Height, out darkness, out brightness);
				return ActionResultValue.OK;
			}
			catch (Exception ex)
			{
				// Any exception from the native call becomes a fault result with code -99 and the
				// exception message, instead of being rethrown.
				return ActionResultValue.CreateFault(-99, ex.Message, ex);
			}
		}
		/// <summary>
		/// 将作业区域的亮度调整到合适位置
		/// </summary>
		/// <param name="sampleImage"></param>
		/// <param name="darkness"></param>
		/// <param name="brightness"></param>
		/// <returns></returns>
		public static ActionResultValue FitBrightness(IBitmapData sampleImage, int darkness, int brightness, int maxAdjust)
		{
			try
			{
				// Adjusts the image in place using the given darkness, brightness and maxAdjust.
				// Exceptions are converted into the same -99 fault as in GetBrightDark.
				DllInvoke.fitBrightnessDll(sampleImage.Scan0, sampleImage.Width, sampleImage.Stride, sampleImage.Height, darkness, brightness, maxAdjust);
				return ActionResultValue.OK;
			}
			catch (Exception ex) { return ActionResultValue.CreateFault(-99, ex.Message, ex); }
		}
		#endregion


	}


}
