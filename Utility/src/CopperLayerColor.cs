/*
 * The colour of a copper layer in a sample (V1..V3 in the image's channel order) and the
 * tolerance of each channel. Layers are ordered by it, channel by channel.
 */
using System;

namespace Utility
{
    public struct CopperLayerColor : IComparable<CopperLayerColor>
    {
        public byte V1 { get; set; }
        public byte V2 { get; set; }
        public byte V3 { get; set; }
        public byte Err1 { get; set; }
        public byte Err2 { get; set; }
        public byte Err3 { get; set; }

        public int CompareTo(CopperLayerColor other)
        {
            int[] diffs = { V1 - other.V1, V2 - other.V2, V3 - other.V3, Err1 - other.Err1, Err2 - other.Err2, Err3 - other.Err3 };
            return Array.Find(diffs, d => d != 0);
        }

        public override string ToString() => $"{V1},{V2},{V3} ±{Err1},{Err2},{Err3}";
    }
}
