namespace OvrPager.Core;

/// <summary>
/// Application surface the UI drives. Contacts and requests are addressed by their base64 public
/// key string.
/// </summary>
public interface IOvrPagerApp
{
    Identity Identity { get; }
    IReadOnlyList<Contact> Contacts { get; }
    /// <summary>Share link for adding me as a contact.</summary>
    string MyContactLink { get; }
    /// <summary>My display name. Empty until set.</summary>
    string DisplayName { get; }
    /// <summary>My card number, decoupled from my key.</summary>
    string MyHandle { get; }
    /// <summary>Add a contact by card number or a one-time code.</summary>
    Task<Contact> AddByCodeAsync(string code);
    /// <summary>Issue a fresh card number, invalidating the old one. Returns it.</summary>
    Task<string> ResetHandleAsync();
    /// <summary>Mint a one-time add code.</summary>
    Task<string> NewOneTimeCodeAsync(int uses = 1, long ttlSeconds = 0);
    event Action HandleChanged;
    /// <summary>Set and publish my display name.</summary>
    string SetDisplayName(string name);
    /// <summary>My avatar, or empty if unset.</summary>
    byte[] Avatar { get; }
    /// <summary>Set and publish my avatar. Returns false if rejected.</summary>
    bool SetAvatar(byte[] rawImageBytes);
    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// A direct message is recorded between BeginRecording and EndRecordingAndSend, or dropped by
    /// CancelRecording. Progress is reported through RecordStateChanged.
    /// </summary>
    void BeginRecording(Contact contact);
    void EndRecordingAndSend(Contact contact);
    void CancelRecording();
    /// <summary>
    /// Takes a link of the kind MyContactLink shares and returns the resulting contact.
    /// </summary>
    Contact AddContactFromLink(string link);
    void RemoveContact(string publicKeyB64);
    /// <summary>Write a passphrase-encrypted backup of your identity and contacts to <paramref name="filePath"/>.</summary>
    void ExportBackup(string filePath, string passphrase);
    /// <summary>Pending inbound contact requests awaiting accept/block.</summary>
    IReadOnlyList<PendingRequest> PendingRequests { get; }
    /// <summary>
    /// Each of these takes the base64 public key of a pending request's sender.
    /// </summary>
    void AcceptRequest(string publicKeyB64);
    void IgnoreRequest(string publicKeyB64);
    void BlockSender(string publicKeyB64);
    /// <summary>True = only contacts may reach me.</summary>
    bool ContactsOnly { get; }
    void SetContactsOnly(bool enabled);
    /// <summary>True = fade other audio while a page plays.</summary>
    bool DuckOnPage { get; }
    void SetDuckOnPage(bool enabled);
    /// <summary>True = Do Not Disturb.</summary>
    bool DoNotDisturb { get; }
    void SetDoNotDisturb(bool enabled);
    /// <summary>Redeem a pass code.</summary>
    Task RedeemCodeAsync(string code);
    /// <summary>Fires when your entitlement changes (active, expiry).</summary>
    event Action<bool, string> EntitlementChanged;
    /// <summary>The lobbies you belong to.</summary>
    IReadOnlyList<Lobby> Lobbies { get; }
    /// <summary>Lobby receiving push-to-talk audio (empty = DMs).</summary>
    string ActiveLobbyId { get; }
    /// <summary>
    /// An empty lobby id sends push-to-talk audio back to direct messages.
    /// </summary>
    void SetActiveLobby(string lobbyId);
    /// <summary>Create a new lobby on the relay.</summary>
    Task CreateLobbyAsync(string name);
    /// <summary>Join a lobby from a full link or a short code.</summary>
    Task JoinLobbyAsync(string linkOrCode);
    Task LeaveLobbyAsync(string lobbyId);
    // ---- Lobby voice: same push-to-talk flow as DMs ----
    void BeginLobbyRecording();
    /// <summary>
    /// Lobby recordings follow the same begin, send-or-cancel sequence and report through
    /// LobbyRecordStateChanged.
    /// </summary>
    void EndLobbyRecordingAndSend();
    void CancelLobbyRecording();
    event Action LobbiesChanged;
    event Action<Lobby, string> LobbyMessageReceived;
    event Action<Lobby, RecordState> LobbyRecordStateChanged;
    event Action<Contact, RecordState> RecordStateChanged;
    event Action<Contact> MessageReceived;
    event Action<Contact> PresenceChanged;
    event Action ContactsChanged;
    event Action PendingRequestsChanged;
}

/// <summary>
/// States carried by RecordStateChanged and LobbyRecordStateChanged.
/// </summary>
public enum RecordState { Idle, Recording, Sending, Sent, Failed }
