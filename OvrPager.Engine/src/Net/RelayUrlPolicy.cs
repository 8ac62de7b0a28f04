namespace OvrPager.Engine.Net;

/// <summary>
/// Transport validation for the relay URL.
/// <c>wss://</c> is always accepted; <c>ws://</c> is permitted
/// only for loopback targets — never accepted against a remote host.
/// </summary>
internal static class RelayUrlPolicy
{
    /// <summary>
    /// Returns normally if <paramref name="relayUrl"/> satisfies the transport
    /// policy, otherwise throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public static void Validate(string relayUrl)
    {
        // Relative or unparseable URLs are rejected before the scheme is checked.
        if (!Uri.TryCreate(relayUrl, UriKind.Absolute, out var uri))
            throw new InvalidOperationException(
                $"Relay URL is not a valid absolute URI: '{relayUrl}'.");

        // The scheme check ignores case, so "WSS" is accepted.
        if (string.Equals(uri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
            return; // normal case: TLS-terminated relay.

        // Any scheme other than ws or wss (e.g. https) is rejected.
        if (!string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Unsupported relay scheme '{uri.Scheme}'; use wss:// (or ws:// to loopback in dev).");

        // ws:// allowed only when targeting a loopback address (development).
        if (!uri.IsLoopback)
            throw new InvalidOperationException(
                "Refusing plaintext ws:// to a remote relay in a release build. " +
                "Use wss:// (relay must terminate TLS — security #1).");
    }
}
