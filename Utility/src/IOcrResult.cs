/*
 * Read-only pair of recognized text and its float confidence score.
 */
namespace Utility
{
    public interface IOcrResult
    {
        float Confidence
        {
            get;
        }

        string Text
        {
            get;
        }
    }
}
