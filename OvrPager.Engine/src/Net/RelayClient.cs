using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using OvrPager.Core;

namespace OvrPager.Engine.Net;

/// <summary>
/// WebSocket client to the Cloudflare relay. Register/auth per
/// relay/PROTOCOL.md (Ed25519 challenge-response).
///
/// <para><b>Threading.</b> A single instance is shared by the
/// discovery UX (request/response: contact/call/redeem) and the voice engine
/// (receive loop via <see cref="Received"/>). Each path has its own
/// demultiplexing so neither can consume the other's frames:</para>
/// <list type="bullet">
///   <item>Response frames are matched to the awaiting
///   <see cref="RequestAsync"/> caller by echoed <c>rid</c> (never the raw
///   receive loop).</item>
///   <item>Unsolicited relay events (<c>entitlement</c>, <c>challenge</c>)
///   are dispatched on dedicated handlers.</item>
///   <item>Every other frame is forwarded to the engine's
///   <see cref="Received"/> handler.</item>
/// </list>
/// </summary>
internal sealed class RelayClient : IRelayClient
{
    /// <summary>
    /// Replaced on every reconnect; readers copy it to a local first so a swap mid-call can't mix
    /// two sockets.
    /// </summary>
    private ClientWebSocket? _ws;
    /// <summary>
    /// ClientWebSocket allows only one pending send at a time; this serializes the discovery and
    /// voice paths.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private string? _relayUrl;
    private Identity? _me;
    public string? DisplayName { get; set; }
    private CancellationTokenSource? _runCts;
    private Task? _receiveLoop;
    private volatile bool _connected;
    private volatile bool _disposed;
    /// <summary>
    /// Keyed by rid. Entries are removed by whichever side finishes first: the receive loop on a
    /// match, or RequestAsync's finally.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<Envelope?>> _pending = new();
    public bool IsConnected => _connected;

    public event Action<Envelope>? Received;
    public event Action<bool>? ConnectionChanged;
    /// <summary>Unsolicited <c>entitlement</c> frame (never a discovery response).</summary>
    public event Action<bool, string?>? EntitlementChanged;

    /// <summary>
    /// A second call with the same URL while the loop runs is a no-op. A different URL stops the
    /// running loop first, so one loop alone reads the socket. A URL the transport policy refuses
    /// throws here.
    /// </summary>
    public async Task ConnectAsync(string relayUrl, Identity me, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Idempotent: keep the existing receive loop if already running alike.
        if (_receiveLoop is not null && !_receiveLoop.IsCompleted
            && string.Equals(_relayUrl, relayUrl, StringComparison.Ordinal))
            return;

        RelayUrlPolicy.Validate(relayUrl);
        _runCts?.Cancel();
        if (_receiveLoop is not null) await _receiveLoop.ConfigureAwait(false);
        _runCts?.Dispose();
        _relayUrl = relayUrl;
        _me = me;
        // Linked to the caller's token so that cancelling it stops the receive loop as well as
        // this connect.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // A failed first connect is swallowed unless the caller cancelled; the loop below then
            // retries with backoff.
            await ConnectSocketAsync(_runCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch { /* receive loop owns reconnect/backoff */ }

        // The loop starts even when the first connect failed, so ReceiveUntilClosedAsync throws at
        // once and the backoff path takes over.
        _receiveLoop = Task.Run(() => RunReceiveLoopAsync(_runCts.Token));
    }

    /// <summary>Open the WebSocket and send the register frame.</summary>
    /// <remarks>
    /// Transport policy: the shared decentralized relay MUST be
    /// reached over TLS (<c>wss://</c>). Plaintext <c>ws://</c> is refused
    /// unless it targets a loopback address, so a misconfigured/downgraded URL
    /// can't silently ship registration + later mutation traffic in cleartext.
    /// The relay (relay/src/index.ts) is expected to terminate TLS at the edge.
    /// </remarks>
    private async Task ConnectSocketAsync(CancellationToken ct)
    {
        // This runs before any socket is opened, on the first connect and on every reconnect.
        RelayUrlPolicy.Validate(_relayUrl!);
        var ws = new ClientWebSocket();
        try { await ws.ConnectAsync(new Uri(_relayUrl!), ct).ConfigureAwait(false); }
        catch { ws.Dispose(); throw; }
        // Published only after ConnectAsync succeeds, so SendAsync never sees a half-open socket;
        // the socket it replaces is released.
        _ws?.Dispose();
        _ws = ws;
        SetConnected(true);
        // Register goes out right after connect; the relay's challenge arrives later through the
        // receive loop.
        await SendRegisterAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Announce our pubkey + protocol capabilities. The relay answers with a
    /// <c>challenge</c> nonce which <see cref="HandleChallengeAsync"/> signs.
    /// <para>Capabilities: <c>auth</c> — challenge-response
    /// is mandatory; <c>durable-queue</c> — rendezvous is a store-and-forward
    /// mailbox; <c>entitlement</c> — Monetization Device
    /// Entitlement + owner account re-grant; <c>handles</c> —
    /// unique human <c>@callsigns</c> resolve to pubkeys.</para>
    /// </summary>
    private async Task SendRegisterAsync()
    {
        // Pv and Caps are what the relay uses to choose the protocol features it offers this
        // client.
        var reg = new Envelope
        {
            Type = "register",
            From = _me!.PublicKeyB64,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Pv = Protocol.Version,
            Caps = new[] { "auth", "durable-queue", "entitlement", "handles" },
            DisplayName = DisplayName,
        };
        await SendAsync(reg).ConfigureAwait(false);
    }

    /// <summary>
    /// Sign the relay's challenge nonce with our Ed25519 key and send the
    /// <c>auth</c> response. <c>sig</c> covers the raw nonce bytes; we must
    /// decode base64 first or the relay's <c>verifyEd25519</c> will fail.
    /// </summary>
    private async Task HandleChallengeAsync(Envelope challenge)
    {
        // A missing or non-base64 nonce is dropped silently, and the relay gets no auth reply.
        if (_me is null || string.IsNullOrEmpty(challenge.Nonce)) return;
        byte[] nonce;
        try { nonce = Convert.FromBase64String(challenge.Nonce); }
        catch { return; }

        // The signature covers the decoded nonce bytes through RelayAuth.MessageToSign, not the
        // base64 text.
        var sig = _me.Sign(RelayAuth.MessageToSign(nonce));
        var auth = new Envelope
        {
            Type = "auth",
            From = _me.PublicKeyB64,
            Sig = Convert.ToBase64String(sig),
        };
        await SendAsync(auth).ConfigureAwait(false);
    }

    public async Task RedeemAsync(string code)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Blank codes are ignored rather than sent.
        if (string.IsNullOrWhiteSpace(code)) return;
        var env = new Envelope { Type = "redeem", From = _me?.PublicKeyB64, Code = code.Trim() };
        await SendAsync(env).ConfigureAwait(false);
    }

    /// <summary>
    /// Request/response frame: assigns a <c>rid</c> if absent, registers a
    /// pending completion, sends, and awaits the matching response (or
    /// timeout/cancellation). The response is demultiplexed in the receive
    /// loop so the long-lived voice receive loop never consumes it.
    /// </summary>
    public async Task<Envelope?> RequestAsync(Envelope envelope, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The caller's rid is kept if already set, and a duplicate rid overwrites the earlier
        // waiter.
        envelope.Rid ??= Guid.NewGuid().ToString("N");
        // Continuations run asynchronously so that completing from the receive loop never runs
        // caller code inline and stalls receiving.
        var tcs = new TaskCompletionSource<Envelope?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a very fast response cannot arrive before anyone is
        // waiting for it.
        _pending[envelope.Rid] = tcs;
        try
        {
            await SendAsync(envelope).ConfigureAwait(false);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 10 s timer starts after the send completes. On timeout or cancellation the
            // result is null, not an exception.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var _ = timeout.Token.Register(() => tcs.TrySetResult(null));
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, including a failed send, so stale waiters never build up.
            _pending.TryRemove(envelope.Rid, out _);
        }
    }

    public async Task SendAsync(Envelope envelope)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var ws = _ws;
        if (ws is null || ws.State != WebSocketState.Open)
            throw new InvalidOperationException("Relay is not connected.");

        var bytes = Encoding.UTF8.GetBytes(envelope.ToJson());
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // CancellationToken.None means a send can't be torn off mid-frame; the message is
            // always sent as one complete frame.
            await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Outer reconnect/backoff loop: drains the open socket until it closes,
    /// then waits and reconnects with exponential backoff.
    /// </summary>
    private async Task RunReceiveLoopAsync(CancellationToken ct)
    {
        // Backoff goes 500, 1000, 2000 … ms, capped at 15 s, and drops back to 500 after a
        // successful reconnect.
        var backoffMs = 500;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ReceiveUntilClosedAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch { /* socket error → reconnect */ }

            // Reported as disconnected before the delay, so the UI shows the drop while reconnect
            // is pending.
            SetConnected(false);

            if (ct.IsCancellationRequested) break;

            try
            {
                await Task.Delay(backoffMs, ct).ConfigureAwait(false);
                // The next delay is doubled before the attempt, so a failed attempt waits longer
                // next time.
                backoffMs = Math.Min(backoffMs * 2, 15000);
                await ConnectSocketAsync(ct).ConfigureAwait(false);
                backoffMs = 500; // reset on success
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch { /* try again next loop iteration */ }
        }
        // Reached only on cancellation.
        SetConnected(false);
    }

    private async Task ReceiveUntilClosedAsync(CancellationToken ct)
    {
        var ws = _ws ?? throw new InvalidOperationException("No socket.");
        // A frame can span several 16 KB reads; the chunks are gathered until EndOfMessage.
        var buffer = new byte[16 * 1024];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var sb = new StringBuilder();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            sb.Clear();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); } catch { }
                    return;
                }
                // The decoder carries a multi-byte UTF-8 character split across two reads over to
                // the next one.
                sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
            } while (!result.EndOfMessage);

            var json = sb.ToString();
            if (json.Length == 0) continue;
            var env = Envelope.FromJson(json);
            // Frames that fail to parse are skipped; one bad frame does not drop the connection.
            if (env is null) continue;

            // Response demux: a frame echoing our rid
            // completes the matching RequestAsync and is NEVER dispatched to
            // the voice engine via Received.
            if (env.Rid is not null && _pending.TryRemove(env.Rid, out var tcs))
            {
                // This check runs before the type checks, so a response of any type goes only to
                // its waiter.
                tcs.TrySetResult(env);
                continue;
            }

            // Unsolicited relay events dispatch on dedicated events.
            if (env.Type == "challenge")
            {
                // Awaited inline, so the auth reply is sent before any later frame is processed.
                try { await HandleChallengeAsync(env).ConfigureAwait(false); } catch { }
                continue;
            }
            if (env.Type == "entitlement")
            {
                try { EntitlementChanged?.Invoke(env.Entitled ?? false, env.Reason); } catch { }
                continue;
            }

            // Handler exceptions are swallowed so subscriber code can't kill the receive loop.
            try { Received?.Invoke(env); } catch { }
        }
    }

    private void SetConnected(bool value)
    {
        // Fires only on real transitions, so repeated drops during backoff don't raise duplicate
        // events.
        if (_connected == value) return;
        _connected = value;
        try { ConnectionChanged?.Invoke(value); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Waiting RequestAsync callers get null instead of hanging until their timeout.
        foreach (var kv in _pending) kv.Value.TrySetResult(null);
        _pending.Clear();
        // Cancellation comes before closing the socket, so the loop exits instead of treating the
        // close as a drop and reconnecting.
        try { _runCts?.Cancel(); } catch { }
        try
        {
            if (_ws is { State: WebSocketState.Open })
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).GetAwaiter().GetResult();
        }
        catch { }
        try { _ws?.Dispose(); } catch { }
        try { _runCts?.Dispose(); } catch { }
        _sendLock.Dispose();
        SetConnected(false);
    }
}
