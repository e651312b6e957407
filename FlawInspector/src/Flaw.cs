using System;
using System.Runtime.InteropServices;

namespace FlawInspector
{
    public struct Flaw
    {
        // blockcad坐标
        public float BlockCadX { get; set; }
        public float BlockCadY { get; set; }

        // 真实cad坐标系
        public float GlobalCadX { get; set; }
        public float GlobalCadY { get; set; }

        // 与blockcad是相对关系
        public float FlawX { get; set; }
        public float FlawY { get; set; }

        // sample block坐标系
        public float SampleX { get; set; }
        public float SampleY { get; set; }

        public float GlobalX { get; set; }
        public float GlobalY { get; set; }


        public FlawType Type { get; set; }
        public float FlawValue { get; set; }
        public int BelongTo { get; set; }

        public bool Ignore { get; set; }
        public string IgnoreReason { get; set; }
        public string Tag { get; set; }
    }

    /* 参数说明：
            * Line_ConvexRatio, // 粗线路凸起缺口比例，比如0.3的意思是粗线路缺口应该小于（线宽-0.3像素），即发现缺口面积大于(线宽-0.3像素）的乘积就报错缺口（相对线宽）
            * Line_ConcaveRatio, // 粗线路针孔比例，比如0.4的意思是针孔的长度要大于半个线宽-0.4能报针孔， 例如5像素线宽的粗线路，线路中的针孔如果大于1.1就报针孔。（相对线宽）
            * Line_ConvexPix, // 线路缺口像素
            * Line_ConcavePix, // 线路针孔像素
            * Line_HoleRatio, // 孔针孔比例参数，例如孔是泪滴型（倒三角形） 假设高度是h, 则针孔的高度大于h*HoleCriticalLen报针孔
            * Line_WidthLargeRatio, // 线宽非常大比例参数,用于特异性铜面异常, 线宽非常小behavior
            * Line_WidthSmallRatio, // 线宽非常小比例参数
            * Line_DistanceSmallRatio, // 缺少过线，也就是残铜过线的距离参数，这里指过线的距离必须大于Line_ConvexRatio 才算过线残铜，小于就判定为不在同一线路
            * ResidualLength, // 残铜长度
            * Circles_CenDistanceRatio, // 用于判断孔或者两个圆心的距离与孔大小的比例关系。
            * Pad_Convex, // padring缺口
            * Pad_Concave, // paddring针孔
            * Pad_Radius, // paddring外径， 比如1.2的意思是外径要小于 检测半轴- 1.2像素 才会判定正常实心圆 padding是焊盘
            * Pad_RadiusRatio, // padring外径比例参数
            * LargeArea_Convex, // 大铜面缺口
            * LargeArea_Concave, // 大铜面针孔
            * LargeArea_Hole, // 大铜面孔
            * DrillHole_offset, // 钻孔孔偏参数， 比如值是1.3的意思是，钻孔检查出来的孔圆心和目标圆心距离大于1.3像素报孔偏
            * DrillHoleDamage_Angle, // 钻孔破损参数, 这两个值用于绿油区域判断, 绿油比例，比如0.3意思是，如果在约定的其他象限上发现绿油且大小为0.3 * 圆孔周长以上就报异常
            * IsoStall_Convex, // 隔离圈缺口
            * IsoStall_Concave, // 隔离圈针孔
            * Ring_Convex, // 孔环缺口
            * Ring_Concave, // 孔环针孔
            * Base_ResidualLength, // 铜面残铜长度
            * SMT_ConvexPix, // SMT缺口,与line参数分开定义，为了方便后续修改
            * SMT_ConcavePix, // SMT针孔
            * SMT_HoleLength, // SMT孔
            * SMT_Radius, // SMT外径， 比如1.2的意思是外径要小于 检测半轴- 1.2像素 才会判定正常实心圆
            * SMT_RadiusRatio, // SMT外径比例参数
            * IsoStall_LargeRatio, // 检测隔离圈的比例，用于区分大小隔离圈
            * IsoStall_SmallRatio, // 检测隔离圈的比例，用于区分大小隔离圈
            * IsoStall_LargePix, // 用于检测大隔离圈的判定像素
            * IsoStall_SmallPix, // 用于检测小隔离圈的判定像素
            */

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct InspectLineParamsExt
    {
        public float LineWidth;
        public float Line_ConvexRatio;
        // 用于判断线粗细的参数，缺口超过这个比例就报错缺口
        public float Line_ConcaveRatio;
        // 用于判断线粗细的参数，针孔长度超过这个比例就报错针孔
        public float Line_ConvexPix;
        public float Line_ConcavePix;
        public float Line_HoleRatio;

        public float Line_WidthLargeRatio;

        public float Line_WidthSmallRatio;
        
        public float Line_DistanceSmallRatio;
    }

    public struct InspectParams
    {
        //与 line有关的参数是包含五个参数
        public float Line_ConvexRatio; // 凸出比例
        public float Line_ConcaveRatio; // 凹进比例
        public float Line_ConvexPix; // 基础凸出像素
        public float Line_ConcavePix; // 基础凹进像素
        public float Line_HoleRatio; // 孔比例

        // 线宽大的 就报短路（比如poly）
        public float Line_WidthLargeRatio; // 线宽大比例

        //线宽小比例，用于判断残铜
        public float Line_WidthSmallRatio; // 线宽小比例
        
        // 缺少过线，也就是小过线的距离参数， 小过线判定为残铜
        public float Line_DistanceSmallRatio; // 线宽之间的距离参数
        public float ResidualLength; // 残铜长度

        /// <summary>
        /// 
        /// <remarks>两孔/两圆，初步检测时,圆心距离的比例.homography correct时</remarks>
        /// </summary>
        public float Circles_CenDistanceRatio; // 圆心距离的比例

        //以下是焊盘参数
        public float Pad_Convex; // 焊盘缺口
        public float Pad_Concave; // 焊盘针孔
        public float Pad_Radius; // 焊盘外径
        public float Pad_RadiusRatio; // 焊盘径向参数

        //以下是大铜面参数
        public float LargeArea_Convex; // 大铜面缺口
        public float LargeArea_Concave; // 大铜面针孔
        public float LargeArea_Hole; // 大铜面孔

        //以下是钻孔参数
        public float DrillHole_offset; // 钻孔孔偏参数
        public float DrillHoleDamage_Angle; // 钻孔破损参数, 绿油比例
        //以下是隔离圈参数
        public float IsoStall_Convex; // 隔离cuan缺口
        public float IsoStall_Concave; // 隔离铜针孔

        //以下是孔环
        public float Ring_Convex; // 孔环缺口
        public float Ring_Concave; // 孔环针孔

        //以下是铜面
        public float Base_ResidualLength; // 铜面残铜长度

        //以下是SMT参数
        public float SMT_ConvexPix; // SMT缺口,与line参数分开定义，为了方便后续修改
        public float SMT_ConcavePix; // SMT针孔
        public float SMT_HoleLength; // SMT孔

        public float SMT_Radius; // SMT外径
        public float SMT_RadiusRatio; // SMT外径比例参数

        //以下是异形隔离圈
        public float IsoStall_LargeRatio; // 检测大小隔离圈比例
        public float IsoStall_SmallRatio; // 检测大小隔离圈比例
        public float IsoStall_LargePix; // 检测大小隔离圈比例
        public float IsoStall_SmallPix; // 检测大小隔离圈比例

        /// <summary>
        /// 
        /// <remarks>细线检出方案，可以单设参数</remarks>
        /// </summary>
        public InspectLineParamsExt[] LineParamsExt;

        /// <summary>
        /// 
        /// <remarks>构建float数组,可用于传参</remarks>
        /// </summary>
        public float[] GetParamsArray()
        {
            return new[]
            {
                Line_ConvexRatio, // 粗线路凸起缺口比例，比如0.3的意思是粗线路缺口应该小于（线宽-0.3像素），即发现缺口面积大于(线宽-0.3像素）的乘积就报错缺口（相对线宽）
                Line_ConcaveRatio, // 粗线路针孔比例，比如0.4的意思是针孔的长度要大于半个线宽-0.4能报针孔， 例如5像素线宽的粗线路，线路中的针孔如果大于1.1就报针孔。（相对线宽）
                Line_ConvexPix, // 线路缺口像素
                Line_ConcavePix, // 线路针孔像素
                Line_HoleRatio, // 孔针孔比例参数
                Line_WidthLargeRatio, // 线宽非常大比例参数
                Line_WidthSmallRatio, // 线宽非常小比例参数
                Line_DistanceSmallRatio, // 残铜过线的线之间的最小距离
                ResidualLength, // 残铜长度
                Circles_CenDistanceRatio,
                Pad_Convex, // padring缺口
                Pad_Concave, // paddring针孔
                Pad_Radius, // paddring外径
                Pad_RadiusRatio, // padring外径比例参数
                LargeArea_Convex, // 大铜面缺口
                LargeArea_Concave, // 大铜面针孔
                LargeArea_Hole, // 大铜面孔
                DrillHole_offset, // 钻孔孔偏参数
                DrillHoleDamage_Angle, // 钻孔破损参数, 绿油比例
                IsoStall_Convex, // 隔离圈凸铜缺口
                IsoStall_Concave, // 隔离圈凸铜针孔
                Ring_Convex, // 孔环缺口
                Ring_Concave, // 孔环针孔
                Base_ResidualLength, // 铜面残铜长度
                SMT_ConvexPix, // SMT缺口
                SMT_ConcavePix, // SMT针孔
                SMT_HoleLength, // SMT孔长
                SMT_Radius, // SMT外径
                SMT_RadiusRatio, // SMT外径比例参数
                IsoStall_LargeRatio, // 检测大小隔离圈比例
                IsoStall_SmallRatio, // 检测大小隔离圈比例
                IsoStall_LargePix, // 检测大小隔离圈像素判定
                IsoStall_SmallPix, // 检测大小隔离圈像素判定
            };
        }

        public unsafe float[] GetLineParamsArray(out int len)
        {
            len = 0;
            if (LineParamsExt == null || LineParamsExt.Length < 1)
            {
                return Array.Empty<float>();
            }

            len = LineParamsExt.Length;
            var arr = new float[sizeof(InspectLineParamsExt) * LineParamsExt.Length / 4];
            fixed (void* sourcePtr = &LineParamsExt[0])
            fixed (void* targetPtr = &arr[0])
            {
                var source = new Span<InspectLineParamsExt>(sourcePtr, LineParamsExt.Length);
                var target = new Span<InspectLineParamsExt>(targetPtr, LineParamsExt.Length);
                source.CopyTo(target);
            }

            return arr;
        }
    }

    public struct LayerColorInfo
    {
        public byte ID; //层ID
        public byte V1; // 检出旧版本版本值（char）： 277-正常， 3-跨层连接， 66-本层（B）残铜， 77-隔离层（D）残铜
        public byte V2; // 检出旧版本版本值（char）： 277-正常， 3-跨层连接， 66-本层（B）残铜， 77-隔离层（D）残铜
        public byte V3; // 检出旧版本版本值（char）： 277-正常， 3-跨层连接， 66-本层（B）残铜， 77-隔离层（D）残铜
        public byte err1; // 差异值
        public byte err2; // 差异值
        public byte err3; // 差异值
    }

    public readonly struct LayerColorSet
    {
        public LayerColorSet(params LayerColorInfo[] colors)
        {
            this.Colors = colors;
        }

        public byte[] GetBytes()
        {
            int len = Colors.Length;
            if (len > 255)
            {
                len = 255;
            }

            var arr = new byte[len * 7 + 1];
            for (int i = 0; i < len; i++)
            {
                arr[i * 7 + 0] = Colors[i].ID;
                arr[i * 7 + 1] = Colors[i].V1;
                arr[i * 7 + 2] = Colors[i].V2;
                arr[i * 7 + 3] = Colors[i].V3;
                arr[i * 7 + 4] = Colors[i].err1;
                arr[i * 7 + 5] = Colors[i].err2;
                arr[i * 7 + 6] = Colors[i].err3;
            }

            arr[arr.Length - 1] = (byte)len;
            return arr;
        }

        public LayerColorInfo[] Colors { get; }
    }
}
