/*
 * A board outline: its unrotated rectangle and its angle in degrees.
 */
using System.Drawing;

namespace Utility
{
    public struct OutBox
    {
        public Rectangle ROI { get; set; }
        public float Angle { get; set; }
    }
}
