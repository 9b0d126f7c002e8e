/*
 * Declares the LineDirection and AreaDirection enums; Both is first in each, so it is their
 * default value.
 */
namespace ZenviLorManaged.Calculator
{
    public enum LineDirection
    {
        Both,
        LeftToRight,
        RightToLeft
    }

    public enum AreaDirection
    {
        Both,
        ToOutside,
        ToInside
    }
}
