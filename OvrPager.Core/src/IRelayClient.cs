namespace OvrPager.Core;

/// <summary>
/// Relay connection. RequestAsync pairs a reply to its request by ReqId, while SendAsync returns no
/// envelope.
/// </summary>
public interface IRelayClient : IDisposable
{
    Task ConnectAsync(string relayUrl, Identity me, CancellationToken ct = default);
    Task SendAsync(Envelope envelope);
    bool IsConnected { get; }
    event Action<Envelope> Received;
    event Action<bool> ConnectionChanged;
    /// <summary>Redeem a pass code for this identity.</summary>
    Task RedeemAsync(string code);
    /// <summary>Fires with (active, expiry) when the relay reports your entitlement.</summary>
    event Action<bool, string> EntitlementChanged;
    /// <summary>Send an envelope bearing a ReqId and await the relay response with the same ReqId.</summary>
    Task<Envelope> RequestAsync(Envelope envelope, CancellationToken ct = default);
}
