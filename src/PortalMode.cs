/*
 * Two enums with fixed values: portal access types, and the four StoneOreMode settings.
 */
namespace PortalMap
{
    public enum PortalMode
    {
        Public = 0,
        Private = 1,
        Guild = 2,
    }

    public enum StoneOreMode
    {
        Blocked = 0,
        StoneToStone = 1,
        StoneToAll = 2,
        All = 3,
    }
}
