/*
 * Defines shared string constants; because they are const, their values are compiled into every
 * calling assembly, so changing one requires rebuilding its callers.
 */
namespace OvrPager.Client;

/// <summary>
/// Product + protocol constants.
/// </summary>
public static class Branding
{
    public const string ProductName = "OVR Pager";
    public const string UriScheme = "ovrpager";
    public const string InstanceId = "OVRPager.SingleInstance.v1";
    public const string PipeName = "OVRPager.UriPipe.v1";
}
