/*
 * Names two thread kinds, foreground and background, as enum values.
 */
namespace PointManVS.utils
{
    public enum ThreadType
    {
        Foreground,
        Background
    }
}
