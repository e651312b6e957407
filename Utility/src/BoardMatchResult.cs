/*
 * One layer placed on the sample: the refined outline and angle, how well the board agrees with
 * the layer, and what its label read gave.
 */
using System.Drawing;

namespace Utility
{
    public sealed class BoardMatchResult
    {
        public BoardMatchResult(LayerItem layerItem, float boardMatchRate, Rectangle outBox, float outBoxAngle)
        {
            FullName = layerItem.FullName;
            BoardMatchRate = boardMatchRate;
            OutBox = outBox;
            OutBoxAngle = outBoxAngle;
        }

        public string FullName { get; }
        public float BoardMatchRate { get; }
        public Rectangle OutBox { get; set; }
        public float OutBoxAngle { get; }
        public float LabelMatchRate { get; set; }
        public string LabelText { get; set; }
        public bool OcrMatched { get; set; }

        public override string ToString() => $"{BoardMatchRate:F3} | {FullName} | {OutBox} | {OutBoxAngle}";
    }
}
