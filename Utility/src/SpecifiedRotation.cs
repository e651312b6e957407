/*
 * Auto is the first member, so it is the enum's zero default.
 */
namespace Utility
{
    public enum SpecifiedRotation
    {
        Auto,
        Rotation0,
        Rotation90,
        Rotation180,
        Rotation270
    }
}
