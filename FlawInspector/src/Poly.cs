/*
 * A polygon region given as an array of integer vertices, with a member that makes an element-wise
 * copy.
 */
using System.Drawing;

namespace FlawInspector
{
    public struct Poly
    {
        /// <summary>
        /// 感兴趣区域的顶点坐标
        /// </summary>
        public Point[] Verts;

        /// <summary>
        /// 
        /// <remarks>赋值。注意传入空数组将导致错误</remarks>
        /// </summary>
        public void copyFrom(Poly other)
        {
            // Allocates a new array and copies each Point value, so later changes to other.Verts
            // do not affect this polygon. A null other.Verts throws.
            Verts = new Point[other.Verts.Length];
            for (int i = 0; i < Verts.Length; i++)
            {
                Verts[i] = other.Verts[i];
            }
        }
    }
}
