namespace OvrPager.Client.Update;

/// <summary>
/// Raw 32-byte Ed25519 public keys whose signatures Updater accepts. This build has none, so
/// auto-update reports that it isn't configured.
/// </summary>
public static class TrustedUpdateKeys
{
    public static IReadOnlyList<byte[]> Keys { get; } = Array.Empty<byte[]>();
}
