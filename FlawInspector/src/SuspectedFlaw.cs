/*
 * A plain data record for one suspected flaw. FindSuspectedFlaws fills the relative, flaw,
 * reliability and owner fields, and Inspect reads every field except Reliability.
 */
namespace FlawInspector
{
    public struct SuspectedFlaw
    {
        public float RelativeCADX; // dll提供上一步dilation位置
        public float RelativeCADY; // dll提供上一步dilation位置

        public float FlawX; // dll提供最终疑似位置
        public float FlawY; // dll提供最终疑似位置

        public float GlobalX;
        public float GlobalY;

        public float Reliability; // dll输出；  
        public int BelongTo;

        public float RawSampleX; // dll输出； 为了画图
        public float RawSampleY; // dll输出； 为了画图
    }
}
