/*
 * MaterialDefined is the first member, so it is the enum's zero default.
 */
namespace Utility
{
    public enum UseBoardSide
    {
        MaterialDefined,
        Enabled,
        Disabled
    }
}
