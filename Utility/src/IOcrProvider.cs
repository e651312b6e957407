/*
 * Declares a text-reading service whose Detect method takes image data and returns an IOcrResult
 * wrapped in ActionResultValue.
 */
using LeBaiTu.Common;
using LeBaiTu.Imaging;

namespace Utility
{
    public interface IOcrProvider
    {
        ActionResultValue<IOcrResult> Detect(IBitmapData image);
    }
}
