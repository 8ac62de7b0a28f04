/*
 * Holds six constant lowercase strings naming features a relay may advertise, so callers use these
 * values instead of repeating the literals.
 */
namespace OvrPager.Core;

/// <summary>Feature tokens the relay may advertise.</summary>
public static class Capability
{
    public const string Auth = "auth";
    public const string DurableQueue = "durable-queue";
    public const string ForwardSecrecy = "fs";
    public const string Entitlement = "entitlement";
    public const string Lobbies = "lobbies";
    public const string Handles = "handles";
}
