/*
 * Point-to-polygon result; Outside is 0, so it is the default value.
 */
namespace ZenviLorManaged.Meta
{
    public enum PointLocation
    {
        Onside = -1,
        Inside = 1,
        Outside = 0
    }
}
