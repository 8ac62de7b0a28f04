/*
 * Builds the pager on top of file-backed stores in one data folder, a relay client and an audio
 * engine, and exposes them through IOvrPagerApp. Outgoing actions (contacts, handles, profile,
 * channels, voice clips) become Envelope requests to the relay, mostly through TryRequestAsync,
 * which turns any failure into null. Incoming frames arrive through OnReceived and are routed to
 * delivery, presence or lobby-membership handling, which raise the public events. StartAsync
 * completes only once AfterConnectAsync, which runs on every reconnect, has obtained a handle. The
 * lobby table and the two recording fields are shared across threads under _sync, which allows one
 * recording, direct or lobby, at a time.
 */
using OvrPager.Core;
using OvrPager.Engine.Audio;
using OvrPager.Engine.Backup;
using OvrPager.Engine.Config;
using OvrPager.Engine.Contacts;
using OvrPager.Engine.Media;
using OvrPager.Engine.Net;

namespace OvrPager.Engine;

/// <summary>
/// The pager behind the desktop: joins the identity, config, contact and consent stores, the relay
/// connection and the audio engine into the <see cref="IOvrPagerApp"/> surface. Events fire on the
/// relay's receive thread or a worker thread.
/// </summary>
public sealed class OvrPagerEngine : IOvrPagerApp
{
    /// <summary>
    /// Host part of my contact link; TryParseContactLink only requires this word to appear
    /// somewhere in a link, not as its host.
    /// </summary>
    private const string ContactHost = "contact";
    private readonly string _configPath;
    private readonly string _avatarPath;
    private readonly AppConfig _config;
    private readonly ContactStore _contacts;
    private readonly ConsentStore _consent;
    private readonly ReplayGuard _replay;
    private readonly RelayClient _relay = new();
    private readonly AudioEngine _audio = new();
    /// <summary>
    /// Guards _lobbies and the two recording fields, which UI calls, the relay's receive thread and
    /// Task.Run workers all touch.
    /// </summary>
    private readonly object _sync = new();
    private readonly Dictionary<string, Lobby> _lobbies = new(StringComparer.Ordinal);
    private byte[] _avatar;
    private string _handle = "";
    private string _activeLobbyId = "";
    /// <summary>
    /// At most one of this and _recordingLobby is set: both Begin methods refuse while either is
    /// set, so a direct and a lobby recording never overlap.
    /// </summary>
    private Contact? _recordingFor;
    private Lobby? _recordingLobby;
    /// <summary>
    /// Completed by the first AfterConnectAsync that gets a handle; on later reconnects
    /// TrySetResult finds it done and does nothing. RunContinuationsAsynchronously keeps
    /// StartAsync's continuation off the thread that completes it.
    /// </summary>
    private readonly TaskCompletionSource _admitted = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="dataDir">Folder for the identity and every store; the app data folder when null.</param>
    public OvrPagerEngine(string? dataDir = null)
    {
        // The directory is created before any store reads or writes in it.
        string dir = dataDir ?? Path.GetDirectoryName(Identity.DefaultPath)!;
        Directory.CreateDirectory(dir);
        Identity = Identity.LoadOrCreate(Path.Combine(dir, "identity.key"));
        _configPath = Path.Combine(dir, "config.json");
        _config = AppConfig.LoadOrCreate(_configPath);
        _contacts = new ContactStore(Path.Combine(dir, "contacts.json"));
        _consent = new ConsentStore(Path.Combine(dir, "pending.json"), Path.Combine(dir, "blocked.json"), Path.Combine(dir, "consent.json"));
        _replay = new ReplayGuard(Path.Combine(dir, "seen-messages.json"));
        _avatarPath = Path.Combine(dir, "avatar.jpg");
        // A missing avatar file becomes an empty array, which SendPresenceAsync sends as no
        // avatar.
        _avatar = File.Exists(_avatarPath) ? File.ReadAllBytes(_avatarPath) : Array.Empty<byte>();
        _audio.OutputDevice = _config.OutputDevice;
        _audio.DuckOtherAudio = _consent.DuckOnPage;
        _relay.Received += OnReceived;
        // Each time the connection comes up, handle lookup and presence run on a worker thread
        // rather than inside the relay's callback.
        _relay.ConnectionChanged += up => { if (up) _ = Task.Run(AfterConnectAsync); };
        // A null reason reaches subscribers as an empty string.
        _relay.EntitlementChanged += (active, reason) => EntitlementChanged?.Invoke(active, reason ?? "");
    }

    public Identity Identity { get; }
    public IReadOnlyList<Contact> Contacts => _contacts.Snapshot();
    /// <summary>
    /// Key and name are percent-escaped, so a name "Ana B" gives n=Ana%20B; TryParseContactLink
    /// unescapes both.
    /// </summary>
    public string MyContactLink =>
        $"ovrpager://{ContactHost}?k={Uri.EscapeDataString(Identity.PublicKeyB64)}&n={Uri.EscapeDataString(DisplayName)}";
    public string DisplayName => _config.DisplayName;
    public string MyHandle => _handle;
    public byte[] Avatar => _avatar;
    public IReadOnlyList<PendingRequest> PendingRequests => _consent.SnapshotPending();
    public bool ContactsOnly => _consent.ContactsOnly;
    public bool DuckOnPage => _consent.DuckOnPage;
    public bool DoNotDisturb => _consent.DoNotDisturb;
    /// <summary>
    /// A copy taken under the lock, so callers can enumerate it while incoming frames change the
    /// table.
    /// </summary>
    public IReadOnlyList<Lobby> Lobbies { get { lock (_sync) return _lobbies.Values.ToList(); } }
    public string ActiveLobbyId => _activeLobbyId;

    public event Action? HandleChanged;
    public event Action<bool, string>? EntitlementChanged;
    public event Action? LobbiesChanged;
    public event Action<Lobby, string>? LobbyMessageReceived;
    public event Action<Lobby, RecordState>? LobbyRecordStateChanged;
    public event Action<Contact, RecordState>? RecordStateChanged;
    public event Action<Contact>? MessageReceived;
    public event Action<Contact>? PresenceChanged;
    public event Action? ContactsChanged;
    public event Action? PendingRequestsChanged;

    /// <summary>Connects; returns once the relay has first let me in, however long it is unreachable.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        _relay.DisplayName = DisplayName;
        await _relay.ConnectAsync(_config.RelayUrl, Identity, ct);
        // The token ends only this wait; _admitted can still complete later on a reconnect.
        await _admitted.Task.WaitAsync(ct);
    }

    /// <summary>
    /// The relay serves nothing before auth, which follows its challenge, so my card number is
    /// asked for until it answers, each try waiting twice as long as the last, up to a request's
    /// own timeout; then my presence goes out.
    /// </summary>
    private async Task AfterConnectAsync()
    {
        // Waits run 250, 500, 1000, 2000, 4000, 8000 ms, then stay at 10000; there are at most 40
        // tries, and the loop stops early once the connection drops.
        for (int i = 0, waitMs = 250; i < 40 && _relay.IsConnected; i++, waitMs = Math.Min(waitMs * 2, 10_000))
        {
            // This token bounds one request; a timeout makes TryRequestAsync return null and the
            // loop tries again with a longer wait.
            using var wait = new CancellationTokenSource(waitMs);
            var reply = await TryRequestAsync(new Envelope { Type = MsgType.HandleInfo }, wait.Token);
            if (reply?.Handle is { } handle) { SetHandle(handle); break; }
        }
        // Presence goes out even when no handle came back, but _admitted then stays pending, so
        // StartAsync keeps waiting for a later connect.
        await SendPresenceAsync();
        if (_handle != "") _admitted.TrySetResult();
    }

    // ---------------------------------------------------------------- contacts

    public Contact AddContactFromLink(string link)
    {
        // A link carrying my own key is refused as well.
        if (!TryParseContactLink(link, out var key, out var name) || key.AsSpan().SequenceEqual(Identity.PublicKey))
            throw new ArgumentException("That isn't a contact link.", nameof(link));
        return AddContact(name, key);
    }

    private static bool TryParseContactLink(string link, out byte[] key, out string name)
    {
        key = Array.Empty<byte>();
        name = "";
        string s = link?.Trim() ?? "";
        int q = s.IndexOf('?');
        // Only the presence of '?' and of the word contact, in any case, is checked; scheme and
        // host are not parsed.
        if (q < 0 || s.IndexOf(ContactHost, StringComparison.OrdinalIgnoreCase) < 0) return false;
        foreach (string part in s[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq < 0) continue;
            // Parameters other than n and k are ignored; a repeated one keeps its last value.
            string val = Uri.UnescapeDataString(part[(eq + 1)..]);
            if (part[..eq] == "n") name = val;
            else if (part[..eq] == "k") { try { key = Convert.FromBase64String(val); } catch { return false; } }
        }
        // Only a 32-byte key makes a valid link; bad Base64 fails the whole link, while a missing
        // n just leaves the name empty.
        return key.Length == 32;
    }

    /// <summary>Saves the contact, clears any request of theirs, and sends them a contact-req with my name.</summary>
    private Contact AddContact(string name, byte[] publicKey)
    {
        // The name is sanitized before the store sees it; changed reports whether the stored
        // contact actually differed.
        var contact = _contacts.AddOrUpdate(DisplayNames.Sanitize(name), publicKey, out bool changed);
        if (_consent.RemovePending(contact.PublicKeyB64)) PendingRequestsChanged?.Invoke();
        if (changed) ContactsChanged?.Invoke();
        // Fire-and-forget: the contact stays saved even if the contact-req never reaches the
        // relay.
        _ = SendDirectAsync(contact.PublicKeyB64, PayloadKind.ContactReq, null);
        // Presence carries the watch list, so this resend adds the new contact to it.
        _ = SendPresenceAsync();
        return contact;
    }

    public void RemoveContact(string publicKeyB64)
    {
        // An unknown key raises no event and sends no presence.
        if (!_contacts.Remove(publicKeyB64)) return;
        ContactsChanged?.Invoke();
        _ = SendPresenceAsync();
    }

    public async Task<Contact> AddByCodeAsync(string code)
    {
        var reply = await TryRequestAsync(new Envelope { Type = MsgType.HandleResolve, Code = code.Trim() });
        // No reply, or any reply other than HandleResolved with a sender, gives null.
        if (reply is not { Type: MsgType.HandleResolved, From: { } from }) return null!;
        byte[] key;
        try { key = Convert.FromBase64String(from); } catch { return null!; }
        // A missing display name in the reply becomes an empty name.
        return key.Length == 32 ? AddContact(reply.DisplayName ?? "", key) : null!;
    }

    public async Task<string> ResetHandleAsync()
    {
        var reply = await TryRequestAsync(new Envelope { Type = MsgType.HandleRotate });
        // On failure the current handle stays and null is returned.
        if (reply?.Handle is not { } handle) return null!;
        SetHandle(handle);
        return handle;
    }

    public async Task<string> NewOneTimeCodeAsync(int uses = 1, long ttlSeconds = 0)
    {
        var reply = await TryRequestAsync(new Envelope { Type = MsgType.HandleMint, Uses = uses, Ttl = ttlSeconds });
        return reply is { Type: MsgType.HandleMinted, Code: { } code } ? code : null!;
    }

    private void SetHandle(string handle)
    {
        // A repeated handle, such as the same one after each reconnect, raises no HandleChanged.
        if (_handle == handle) return;
        _handle = handle;
        HandleChanged?.Invoke();
    }

    // ---------------------------------------------------------------- profile

    public string SetDisplayName(string name)
    {
        string clean = DisplayNames.Sanitize(name);
        // Checked after sanitizing, so a name that sanitizes to nothing is refused.
        if (clean.Length == 0) throw new ArgumentException("A name is required.", nameof(name));
        _config.DisplayName = clean;
        // Saved to disk before the relay is told, so the name survives a restart even while
        // offline.
        _config.Save(_configPath);
        _relay.DisplayName = clean;
        _ = SendPresenceAsync();
        return clean;
    }

    public bool SetAvatar(byte[] rawImageBytes)
    {
        // Null clears the avatar; File.Delete does nothing when the file is absent.
        if (rawImageBytes is null)
        {
            _avatar = Array.Empty<byte>();
            File.Delete(_avatarPath);
        }
        else
        {
            // A null result means the image was refused; then nothing changes and false is
            // returned.
            var normalized = AvatarImage.Normalize(rawImageBytes, AvatarImage.MaxPickBytes);
            if (normalized is null) return false;
            // The file is written before the field, so a failed write throws without changing
            // _avatar.
            File.WriteAllBytes(_avatarPath, normalized);
            _avatar = normalized;
        }
        _ = SendPresenceAsync();
        return true;
    }

    /// <summary>Presence carries my watch list, name and avatar; Do Not Disturb appears offline.</summary>
    private async Task SendPresenceAsync()
    {
        // While offline nothing is sent; AfterConnectAsync sends presence once connected.
        if (!_relay.IsConnected) return;
        try
        {
            await _relay.SendAsync(new Envelope
            {
                Type = MsgType.Presence, Online = !_consent.DoNotDisturb, DisplayName = DisplayName,
                Watch = _contacts.Snapshot().Select(c => c.PublicKeyB64).ToArray(),
                Avatar = _avatar.Length > 0 ? _avatar : null,
            });
        }
        catch { /* the next connect sends it again */ }
    }

    // ---------------------------------------------------------------- talking

    public void BeginRecording(Contact contact)
    {
        lock (_sync)
        {
            // A second begin while any recording is in progress is ignored without an event.
            if (_recordingFor != null || _recordingLobby != null) return;
            _recordingFor = contact;
        }
        // The slot is claimed before capture starts and released if capture fails, so a parallel
        // begin cannot start a second capture in between.
        if (!StartCapture()) { lock (_sync) _recordingFor = null; RecordStateChanged?.Invoke(contact, RecordState.Failed); return; }
        RecordStateChanged?.Invoke(contact, RecordState.Recording);
    }

    public void EndRecordingAndSend(Contact contact)
    {
        // Without a recording in progress this does nothing; the slot is cleared before encoding,
        // so a new recording can begin right away.
        lock (_sync) { if (_recordingFor is null) return; _recordingFor = null; }
        // Encoding runs on the caller's thread; only the send moves to a worker.
        byte[] clip = _audio.StopCaptureAndEncode();
        RecordStateChanged?.Invoke(contact, RecordState.Sending);
        _ = Task.Run(async () =>
        {
            // Counts as sent only when the relay answers with an Ack carrying no reason.
            bool sent = await SendDirectAsync(contact.PublicKeyB64, PayloadKind.Voice, clip);
            _audio.PlayCue(sent ? CueType.Sent : CueType.Cancelled);
            RecordStateChanged?.Invoke(contact, sent ? RecordState.Sent : RecordState.Failed);
        });
    }

    public void CancelRecording()
    {
        Contact? contact;
        // Taking and clearing in one lock means only one of two racing cancels stops the capture.
        lock (_sync) { contact = _recordingFor; _recordingFor = null; }
        if (contact is null) return;
        _audio.CancelCapture();
        _audio.PlayCue(CueType.Cancelled);
        RecordStateChanged?.Invoke(contact, RecordState.Idle);
    }

    public void BeginLobbyRecording()
    {
        Lobby? lobby;
        lock (_sync)
        {
            if (_recordingFor != null || _recordingLobby != null) return;
            // Nothing starts when no channel is active or the active one is no longer in the
            // table.
            if (!_lobbies.TryGetValue(_activeLobbyId, out lobby)) return;
            _recordingLobby = lobby;
        }
        if (!StartCapture()) { lock (_sync) _recordingLobby = null; LobbyRecordStateChanged?.Invoke(lobby, RecordState.Failed); return; }
        LobbyRecordStateChanged?.Invoke(lobby, RecordState.Recording);
    }

    public void EndLobbyRecordingAndSend()
    {
        Lobby? lobby;
        lock (_sync) { lobby = _recordingLobby; _recordingLobby = null; }
        if (lobby is null) return;
        byte[] clip = _audio.StopCaptureAndEncode();
        LobbyRecordStateChanged?.Invoke(lobby, RecordState.Sending);
        _ = Task.Run(async () =>
        {
            // With nobody else in the channel as it stands now there is no one to page.
            lock (_sync) lobby = _lobbies.GetValueOrDefault(lobby.Id, lobby);
            // With no other member the && skips the request entirely, and the result is Failed.
            bool sent = lobby.Members.Any(m => !m.IsSelf) && IsAck(await TryRequestAsync(NewMessage(PayloadKind.Voice, clip, lobby: lobby.Id)));
            _audio.PlayCue(sent ? CueType.Sent : CueType.Cancelled);
            LobbyRecordStateChanged?.Invoke(lobby, sent ? RecordState.Sent : RecordState.Failed);
        });
    }

    public void CancelLobbyRecording()
    {
        Lobby? lobby;
        lock (_sync) { lobby = _recordingLobby; _recordingLobby = null; }
        if (lobby is null) return;
        _audio.CancelCapture();
        _audio.PlayCue(CueType.Cancelled);
        LobbyRecordStateChanged?.Invoke(lobby, RecordState.Idle);
    }

    private bool StartCapture()
    {
        // Any exception from the audio device counts as failure; the start cue plays only once
        // capture has begun.
        try { _audio.StartCapture(); }
        catch { return false; }
        _audio.PlayCue(CueType.RecordStart);
        return true;
    }

    /// <summary>
    /// Each message gets a fresh 32-hex-digit id and a millisecond timestamp, the two values
    /// OnDeliver passes to ReplayGuard on the receiving side.
    /// </summary>
    private Envelope NewMessage(string kind, byte[]? payload, string? to = null, string? lobby = null) => new()
    {
        Type = MsgType.Send, To = to, Lobby = lobby, Kind = kind, Payload = payload, DisplayName = DisplayName,
        MsgId = Guid.NewGuid().ToString("N"), Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    private async Task<bool> SendDirectAsync(string to, string kind, byte[]? payload) =>
        IsAck(await TryRequestAsync(NewMessage(kind, payload, to: to)));

    /// <summary>
    /// An Ack that carries a Reason is a refusal.
    /// </summary>
    private static bool IsAck(Envelope? reply) => reply is { Type: MsgType.Ack, Reason: null };

    /// <summary>A request's reply, or null when offline, refused or timed out.</summary>
    private async Task<Envelope?> TryRequestAsync(Envelope request, CancellationToken ct = default)
    {
        // Every exception, cancellation by ct included, becomes null.
        try { return await _relay.RequestAsync(request, ct); }
        catch { return null; }
    }

    // ---------------------------------------------------------------- receiving

    private void OnReceived(Envelope env)
    {
        // Frames of any other type are ignored here.
        switch (env.Type)
        {
            case MsgType.Deliver: OnDeliver(env); break;
            case MsgType.Presence: OnPresence(env); break;
            case MsgType.LobbyMembers: if (ApplyLobby(env)) LobbiesChanged?.Invoke(); break;
        }
    }

    private void OnDeliver(Envelope env)
    {
        // Frames without a sender are dropped before any other check.
        if (string.IsNullOrEmpty(env.From)) return;
        // A missing id or timestamp is passed as an empty string or 0, and ReplayGuard decides
        // against the current time.
        if (!_replay.IsFresh(env.MsgId ?? "", env.Ts ?? 0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) return;
        // The block list applies to channel and direct messages alike.
        if (_consent.IsBlocked(env.From)) return;

        if (env.Lobby is not null)
        {
            Lobby? lobby;
            lock (_sync) _lobbies.TryGetValue(env.Lobby, out lobby);
            // Only voice for a channel in my table plays; other kinds are dropped.
            if (lobby is null || env.Kind != PayloadKind.Voice) return;
            PlayIncoming(env.Payload);
            LobbyMessageReceived?.Invoke(lobby, DisplayNames.Sanitize(env.DisplayName));
            return;
        }

        var contact = _contacts.FindByPublicKey(env.From);
        if (contact is not null)
        {
            // A contact's contact-req and any other non-voice kind is dropped.
            if (env.Kind != PayloadKind.Voice) return;
            PlayIncoming(env.Payload);
            MessageReceived?.Invoke(contact);
            return;
        }

        // A stranger is never played: at most a pending request, and not even that under Contacts-only.
        if (_consent.ContactsOnly || env.Kind is not (PayloadKind.Voice or PayloadKind.ContactReq)) return;
        byte[] key;
        try { key = Convert.FromBase64String(env.From); } catch { return; }
        // The same 32-byte rule as for contact links.
        if (key.Length != 32) return;
        if (_consent.AddOrUpdatePending(key, DisplayNames.Sanitize(env.DisplayName), env.Kind)) PendingRequestsChanged?.Invoke();
    }

    /// <summary>The incoming earcon, then the clip; nothing plays under Do Not Disturb.</summary>
    private void PlayIncoming(byte[]? clip)
    {
        // Under Do Not Disturb the message events still fire in OnDeliver; only the sound is
        // suppressed.
        if (_consent.DoNotDisturb || clip is null) return;
        _audio.PlayCue(CueType.Incoming);
        // The clip waits for the cue's length so the two don't overlap; playback runs on a
        // thread-pool continuation.
        _ = Task.Delay(SoundCues.DurationMs(CueType.Incoming)).ContinueWith(_ =>
        {
            try { _audio.Play(clip); } catch { /* a damaged clip is dropped */ }
        });
    }

    private void OnPresence(Envelope env)
    {
        // Presence from anyone who isn't a contact is ignored.
        if (env.From is null || _contacts.FindByPublicKey(env.From) is not { } contact) return;
        bool wasOnline = contact.Online;
        // A missing Online reads as offline, which is also how a contact under Do Not Disturb
        // appears.
        contact.Online = env.Online ?? false;
        string name = DisplayNames.Sanitize(env.DisplayName);
        // An empty or unchanged name causes no rename; only a rename the store reports counts as a
        // change.
        bool changed = name.Length > 0 && name != contact.Name && _contacts.Rename(contact.PublicKeyB64, name);
        // An absent or refused avatar is passed on as null; SetAvatar's result says whether the
        // stored avatar changed.
        var avatar = env.Avatar is null ? null : AvatarImage.Normalize(env.Avatar, AvatarImage.MaxInboundBytes);
        changed |= _contacts.SetAvatar(contact.PublicKeyB64, avatar);
        // One frame can raise both PresenceChanged and ContactsChanged.
        if (contact.Online != wasOnline) PresenceChanged?.Invoke(contact);
        if (changed) ContactsChanged?.Invoke();
    }

    // ---------------------------------------------------------------- pending requests

    public void AcceptRequest(string publicKeyB64)
    {
        // An unknown key does nothing; accepting goes through AddContact, which also removes the
        // pending request and raises its event.
        var request = _consent.SnapshotPending().FirstOrDefault(p => p.PublicKeyB64 == publicKeyB64);
        if (request is not null) AddContact(request.Name, request.PublicKey);
    }

    public void IgnoreRequest(string publicKeyB64)
    {
        if (_consent.RemovePending(publicKeyB64)) PendingRequestsChanged?.Invoke();
    }

    public void BlockSender(string publicKeyB64)
    {
        // PendingRequestsChanged fires only when Block returns true.
        if (_consent.Block(publicKeyB64)) PendingRequestsChanged?.Invoke();
    }

    // ---------------------------------------------------------------- settings

    public void SetContactsOnly(bool enabled) => _consent.SetContactsOnly(enabled);

    public void SetDuckOnPage(bool enabled)
    {
        _consent.SetDuckOnPage(enabled);
        // The setting is stored and applied to the running audio engine at once.
        _audio.DuckOtherAudio = enabled;
    }

    public void SetDoNotDisturb(bool enabled)
    {
        // Presence is resent only when the setting really changed, since it flips the Online flag
        // others see.
        if (_consent.SetDoNotDisturb(enabled)) _ = SendPresenceAsync();
    }

    /// <summary>Sends the code; with the relay down the refusal comes through EntitlementChanged.</summary>
    public async Task RedeemCodeAsync(string code)
    {
        // Any failure is reported through the event as not entitled, reason relay-unreachable,
        // instead of being thrown.
        try { await _relay.RedeemAsync(code); }
        catch { EntitlementChanged?.Invoke(false, "relay-unreachable"); }
    }

    // ---------------------------------------------------------------- channels

    public void SetActiveLobby(string lobbyId)
    {
        // The id isn't checked against _lobbies; BeginLobbyRecording refuses one it can't find.
        _activeLobbyId = lobbyId ?? "";
        LobbiesChanged?.Invoke();
    }

    public async Task CreateLobbyAsync(string name)
    {
        var reply = await TryRequestAsync(new Envelope { Type = MsgType.LobbyCreate, DisplayName = name });
        JoinFromReply(reply);
    }

    public async Task JoinLobbyAsync(string linkOrCode)
    {
        // A parsed link supplies both channel id and code; anything else is sent as a bare trimmed
        // code.
        var request = LobbyLink.TryParse(linkOrCode, out var id, out _, out var code)
            ? new Envelope { Type = MsgType.LobbyJoin, Lobby = id, Code = code }
            : new Envelope { Type = MsgType.LobbyJoin, Code = linkOrCode.Trim() };
        JoinFromReply(await TryRequestAsync(request));
    }

    private void JoinFromReply(Envelope? reply)
    {
        if (reply is null) throw new InvalidOperationException("The relay didn't answer.");
        if (reply.Lobby is null || !ApplyLobby(reply)) throw new InvalidOperationException("No such channel.");
        // A created or joined channel becomes the active one.
        _activeLobbyId = reply.Lobby;
        LobbiesChanged?.Invoke();
    }

    public async Task LeaveLobbyAsync(string lobbyId)
    {
        // The channel is removed locally only after an Ack; otherwise nothing changes and the call
        // throws.
        if (!IsAck(await TryRequestAsync(new Envelope { Type = MsgType.LobbyLeave, Lobby = lobbyId })))
            throw new InvalidOperationException("The relay didn't answer.");
        lock (_sync) _lobbies.Remove(lobbyId);
        if (_activeLobbyId == lobbyId) _activeLobbyId = "";
        LobbiesChanged?.Invoke();
    }

    /// <summary>Stores a lobby-members frame; false when it names no lobby I am in.</summary>
    private bool ApplyLobby(Envelope env)
    {
        if (env.Lobby is null || env.Members is null) return false;
        // An undecodable member key becomes an empty array instead of failing the whole frame.
        var members = env.Members.Select(m => new LobbyMember
        {
            PublicKey = TryDecode(m.PublicKeyB64), Name = DisplayNames.Sanitize(m.Name), IsSelf = m.PublicKeyB64 == Identity.PublicKeyB64,
        }).ToList();
        lock (_sync)
        {
            if (!members.Any(m => m.IsSelf)) return _lobbies.Remove(env.Lobby);
            // The whole entry is replaced, so Lobby objects already handed out keep their old
            // member list.
            _lobbies[env.Lobby] = new Lobby { Id = env.Lobby, Name = env.DisplayName ?? "", Code = env.Code ?? "", Members = members };
        }
        return true;
    }

    private static byte[] TryDecode(string b64)
    {
        try { return Convert.FromBase64String(b64); } catch { return Array.Empty<byte>(); }
    }

    // ---------------------------------------------------------------- backup

    public void ExportBackup(string filePath, string passphrase) => BackupService.Export(this, filePath, passphrase);

    /// <summary>Restores a backup into the app data folder; the next launch loads it.</summary>
    public static RestoreSummary RestoreFromBackup(string filePath, string passphrase) => BackupService.Restore(filePath, passphrase);
}
