/*
 * A label read: how well the sample's label area matched the layer's label image, and the text.
 */
namespace Utility
{
    public sealed class BoardLabelOcrResult
    {
        public float LabelMatchRate { get; set; }
        public string LabelText { get; set; }
    }
}
