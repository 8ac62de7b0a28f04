/*
 * Current protocol version 4, alongside the older legacy version 1.
 */
namespace OvrPager.Core;

public static class Protocol
{
    public const int Version = 4;
    public const int LegacyVersion = 1;
}
