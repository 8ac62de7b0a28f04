/*
 * Serves WebSocket clients on /ws and / and keeps all users, queues, handles, codes and rooms in
 * dictionaries guarded by the single _sync lock. ReceiveLoop joins message fragments into one JSON
 * envelope and passes it to Handle, which before authentication acts only on Register (records the
 * claimed key and sends a random nonce) and Auth (checks the signature over that nonce, closing
 * the socket on failure). Once authenticated, each request is handled under the lock and its
 * replies are gathered in an outbox, which SendAll writes only after the lock is released, one
 * frame at a time per connection through its SendLock. Direct sends to an offline key are queued
 * and flushed on that key's next authentication, while lobby sends reach only members online at
 * that moment, and presence changes go to every online connection watching the key. Disconnected
 * removes a key from the online set only if it still maps to the closing connection, so a newer
 * connection for the same key is not dropped.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using OvrPager.Core;

namespace OvrPager.Relay;

/// <summary>The relay stand-in's state and frame handling (see Program.cs).</summary>
public sealed class RelayServer
{
    private sealed class Conn(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string Key = "";
        public byte[]? Nonce;
        public bool Authed;
        public HashSet<string> Watch = new(StringComparer.Ordinal);
    }

    private sealed class Profile
    {
        public string Name = "";
        public bool Online = true;
        public byte[]? Avatar;
    }

    private sealed class OneTimeCode(string key, int uses, DateTimeOffset? expires)
    {
        public string Key = key;
        public int Uses = uses;
        public DateTimeOffset? Expires = expires;
    }

    private sealed class Room(string id, string name, string code)
    {
        public string Id = id, Name = name, Code = code;
        public List<string> Members = new();
    }

    private const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";
    private readonly object _sync = new();
    private readonly Dictionary<string, Conn> _online = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Envelope>> _queues = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Profile> _profiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _handleOf = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _keyOfHandle = new(StringComparer.Ordinal);
    private readonly HashSet<string> _issuedHandles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, OneTimeCode> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);

    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://localhost:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        var relay = new RelayServer();
        app.Map("/ws", relay.Accept);
        app.Map("/", relay.Accept);
        return app;
    }

    private async Task Accept(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        var conn = new Conn(await http.WebSockets.AcceptWebSocketAsync());
        try { await ReceiveLoop(conn); }
        catch { /* a dropped socket ends the session */ }
        finally { Disconnected(conn); }
    }

    private async Task ReceiveLoop(Conn conn)
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        while (conn.Ws.State == WebSocketState.Open)
        {
            var result = await conn.Ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var env = Envelope.FromJson(Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
            if (env is null) continue;
            if (!await Handle(conn, env)) return;
        }
    }

    /// <summary>Returns false when the socket must be closed.</summary>
    private async Task<bool> Handle(Conn conn, Envelope env)
    {
        var outbox = new List<(Conn, Envelope)>();
        if (!conn.Authed)
        {
            if (env.Type == MsgType.Register && !string.IsNullOrEmpty(env.From))
            {
                conn.Key = env.From;
                conn.Nonce = RandomNumberGenerator.GetBytes(RelayAuth.NonceLen);
                lock (_sync) ProfileOf(conn.Key).Name = DisplayNames.Sanitize(env.DisplayName);
                outbox.Add((conn, new Envelope { Type = MsgType.Challenge, Nonce = Convert.ToBase64String(conn.Nonce) }));
            }
            else if (env.Type == MsgType.Auth)
            {
                if (conn.Nonce is null || env.From != conn.Key || !RelayAuth.Verify(Decode(conn.Key), conn.Nonce, Decode(env.Sig)))
                {
                    try { await conn.Ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth failed", CancellationToken.None); } catch { }
                    return false;
                }
                lock (_sync) Authenticated(conn, outbox);
            }
            await SendAll(outbox);
            return true;
        }

        lock (_sync)
        {
            switch (env.Type)
            {
                case MsgType.Ping: outbox.Add((conn, new Envelope { Type = MsgType.Pong, Rid = env.Rid })); break;
                case MsgType.Send: Send(conn, env, outbox); break;
                case MsgType.Presence: Presence(conn, env, outbox); break;
                case MsgType.HandleInfo: outbox.Add((conn, HandleInfo(conn.Key, env.Rid, rotate: false))); break;
                case MsgType.HandleRotate: outbox.Add((conn, HandleInfo(conn.Key, env.Rid, rotate: true))); break;
                case MsgType.HandleMint: outbox.Add((conn, Mint(conn.Key, env))); break;
                case MsgType.HandleResolve: outbox.Add((conn, Resolve(conn.Key, env))); break;
                case MsgType.LobbyCreate: LobbyCreate(conn, env, outbox); break;
                case MsgType.LobbyJoin: LobbyJoin(conn, env, outbox); break;
                case MsgType.LobbyLeave: LobbyLeave(conn, env, outbox); break;
                case MsgType.Redeem:
                    outbox.Add((conn, new Envelope { Type = MsgType.Entitlement, Rid = env.Rid, Entitled = false, Reason = "invalid-code" }));
                    break;
            }
        }
        await SendAll(outbox);
        return true;
    }

    private void Authenticated(Conn conn, List<(Conn, Envelope)> outbox)
    {
        conn.Authed = true;
        _online[conn.Key] = conn;
        if (_queues.Remove(conn.Key, out var queued))
            foreach (var env in queued) outbox.Add((conn, env));
        foreach (var room in _rooms.Values.Where(r => r.Members.Contains(conn.Key)))
            outbox.Add((conn, Members(room, null)));
        Broadcast(conn.Key, outbox);
    }

    private void Disconnected(Conn conn)
    {
        var outbox = new List<(Conn, Envelope)>();
        lock (_sync)
        {
            if (!conn.Authed || !_online.TryGetValue(conn.Key, out var current) || current != conn) return;
            _online.Remove(conn.Key);
            Broadcast(conn.Key, outbox);
        }
        _ = SendAll(outbox);
    }

    private void Send(Conn conn, Envelope env, List<(Conn, Envelope)> outbox)
    {
        var deliver = new Envelope
        {
            Type = MsgType.Deliver, From = conn.Key, Kind = env.Kind, Payload = env.Payload, MsgId = env.MsgId,
            Ts = env.Ts ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), DisplayName = ProfileOf(conn.Key).Name,
        };
        if (!string.IsNullOrEmpty(env.Lobby))
        {
            if (!_rooms.TryGetValue(env.Lobby, out var room) || !room.Members.Contains(conn.Key))
            {
                outbox.Add((conn, new Envelope { Type = MsgType.Ack, Rid = env.Rid, Reason = "unknown-lobby" }));
                return;
            }
            deliver.Lobby = room.Id;
            foreach (var key in room.Members.Where(k => k != conn.Key))
                if (_online.TryGetValue(key, out var member)) outbox.Add((member, deliver));
        }
        else if (string.IsNullOrEmpty(env.To))
        {
            outbox.Add((conn, new Envelope { Type = MsgType.Ack, Rid = env.Rid, Reason = "no-to" }));
            return;
        }
        else if (_online.TryGetValue(env.To, out var to)) outbox.Add((to, deliver));
        else
        {
            if (!_queues.TryGetValue(env.To, out var queue)) _queues[env.To] = queue = new();
            queue.Add(deliver);
        }
        outbox.Add((conn, new Envelope { Type = MsgType.Ack, Rid = env.Rid }));
    }

    private void Presence(Conn conn, Envelope env, List<(Conn, Envelope)> outbox)
    {
        var me = ProfileOf(conn.Key);
        if (env.Online is bool online) me.Online = online;
        if (env.DisplayName is not null) me.Name = DisplayNames.Sanitize(env.DisplayName);
        me.Avatar = env.Avatar;
        var watch = new HashSet<string>(env.Watch ?? Array.Empty<string>(), StringComparer.Ordinal);
        foreach (var key in watch.Where(k => !conn.Watch.Contains(k)))
            outbox.Add((conn, PresenceOf(key)));
        conn.Watch = watch;
        Broadcast(conn.Key, outbox);
    }

    /// <summary>Tells everyone who watches <paramref name="key"/> its presence now.</summary>
    private void Broadcast(string key, List<(Conn, Envelope)> outbox)
    {
        var frame = PresenceOf(key);
        foreach (var watcher in _online.Values.Where(c => c.Watch.Contains(key)))
            outbox.Add((watcher, frame));
    }

    private Envelope PresenceOf(string key)
    {
        var p = ProfileOf(key);
        return new Envelope
        {
            Type = MsgType.Presence, From = key, Online = _online.ContainsKey(key) && p.Online, DisplayName = p.Name, Avatar = p.Avatar,
        };
    }

    private Envelope HandleInfo(string key, string? rid, bool rotate)
    {
        if (_handleOf.TryGetValue(key, out var old))
        {
            if (!rotate) return new Envelope { Type = MsgType.HandleInfo, Rid = rid, Handle = old };
            _keyOfHandle.Remove(old);
        }
        string handle;
        do handle = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
        while (!_issuedHandles.Add(handle));
        _handleOf[key] = handle;
        _keyOfHandle[handle] = key;
        return new Envelope { Type = MsgType.HandleInfo, Rid = rid, Handle = handle };
    }

    private Envelope Mint(string key, Envelope env)
    {
        string code;
        do code = RandomNumberGenerator.GetString(CodeAlphabet, 10);
        while (_codes.ContainsKey(code));
        long ttl = env.Ttl ?? 0;
        _codes[code] = new OneTimeCode(key, Math.Max(1, env.Uses ?? 1), ttl > 0 ? DateTimeOffset.UtcNow.AddSeconds(ttl) : null);
        return new Envelope { Type = MsgType.HandleMinted, Rid = env.Rid, Code = code };
    }

    private Envelope Resolve(string asker, Envelope env)
    {
        string code = (env.Code ?? "").Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        string? key = null;
        if (_keyOfHandle.TryGetValue(code, out var byHandle)) key = byHandle;
        else if (_codes.TryGetValue(code, out var once))
        {
            if (once.Expires < DateTimeOffset.UtcNow)
            {
                _codes.Remove(code);
                return Error(env.Rid, "expired");
            }
            if (once.Key != asker && --once.Uses <= 0) _codes.Remove(code);
            key = once.Key;
        }
        if (key is null) return Error(env.Rid, "unknown");
        if (key == asker) return Error(env.Rid, "own");
        return new Envelope { Type = MsgType.HandleResolved, Rid = env.Rid, From = key, DisplayName = ProfileOf(key).Name };
    }

    private static Envelope Error(string? rid, string reason) => new() { Type = MsgType.HandleError, Rid = rid, Reason = reason };

    private void LobbyCreate(Conn conn, Envelope env, List<(Conn, Envelope)> outbox)
    {
        string code;
        do code = RandomNumberGenerator.GetString(CodeAlphabet, 6);
        while (_rooms.Values.Any(r => r.Code == code));
        var room = new Room(Guid.NewGuid().ToString("N"), DisplayNames.Sanitize(env.DisplayName), code);
        room.Members.Add(conn.Key);
        _rooms[room.Id] = room;
        outbox.Add((conn, Members(room, env.Rid)));
    }

    private void LobbyJoin(Conn conn, Envelope env, List<(Conn, Envelope)> outbox)
    {
        string code = (env.Code ?? "").Trim().ToUpperInvariant();
        var room = env.Lobby is { } id && _rooms.TryGetValue(id, out var byId) ? byId
            : _rooms.Values.FirstOrDefault(r => code.Length > 0 && r.Code == code);
        if (room is null)
        {
            outbox.Add((conn, new Envelope { Type = MsgType.LobbyMembers, Rid = env.Rid, Reason = "unknown-lobby" }));
            return;
        }
        if (!room.Members.Contains(conn.Key)) room.Members.Add(conn.Key);
        outbox.Add((conn, Members(room, env.Rid)));
        TellOthers(room, conn.Key, outbox);
    }

    private void LobbyLeave(Conn conn, Envelope env, List<(Conn, Envelope)> outbox)
    {
        if (env.Lobby is { } id && _rooms.TryGetValue(id, out var room) && room.Members.Remove(conn.Key))
        {
            if (room.Members.Count == 0) _rooms.Remove(id);
            else TellOthers(room, conn.Key, outbox);
        }
        outbox.Add((conn, new Envelope { Type = MsgType.Ack, Rid = env.Rid }));
    }

    private void TellOthers(Room room, string key, List<(Conn, Envelope)> outbox)
    {
        var frame = Members(room, null);
        foreach (var other in room.Members.Where(k => k != key))
            if (_online.TryGetValue(other, out var c)) outbox.Add((c, frame));
    }

    private Envelope Members(Room room, string? rid) => new()
    {
        Type = MsgType.LobbyMembers, Rid = rid, Lobby = room.Id, DisplayName = room.Name, Code = room.Code,
        Members = room.Members.Select(k => new LobbyMemberDto { PublicKeyB64 = k, Name = ProfileOf(k).Name }).ToList(),
    };

    private Profile ProfileOf(string key) =>
        _profiles.TryGetValue(key, out var p) ? p : _profiles[key] = new Profile();

    private static byte[] Decode(string? b64)
    {
        try { return Convert.FromBase64String(b64 ?? ""); } catch { return Array.Empty<byte>(); }
    }

    private static async Task SendAll(List<(Conn Conn, Envelope Env)> outbox)
    {
        foreach (var (conn, env) in outbox)
        {
            var bytes = Encoding.UTF8.GetBytes(env.ToJson());
            await conn.SendLock.WaitAsync();
            try { await conn.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { /* the receiver's loop notices the drop */ }
            finally { conn.SendLock.Release(); }
        }
    }
}
