/*
 * Connects the pager engine to the desktop window. It copies the engine's contacts, pending
 * requests and channels into bindable collections, turns user commands into engine calls, and
 * turns engine events back into status text, tile flags and an activity log. Every engine event
 * handler moves its work onto the UI thread through Post before touching bound state.
 * InitializeAsync must run once after construction to subscribe and load state, and Dispose undoes
 * the subscriptions. There are two separate recording flows, one for a single friend and one for
 * the active channel, and each has its own timer and tracked tile. Friends are shown four to a
 * page, and channels get a last page of their own.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OvrPager.Core;
using OvrPager.Desktop.Services;
using OvrPager.Engine;
using OvrPager.Engine.Backup;
using OvrPager.Engine.Media;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace OvrPager.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly EngineHost _host;
    /// <summary>
    /// App is typed nullable, so every command and handler checks it first. When it is null they do
    /// nothing or show a not-connected message.
    /// </summary>
    private IOvrPagerApp? App => _host.App;

    /// <summary>
    /// IsOwner and IsCompanion are exact opposites, read live from the host. The constructor's
    /// companion branch and CanTalk both depend on them.
    /// </summary>
    public bool IsOwner => _host.OwnsConnection;
    public bool IsCompanion => !_host.OwnsConnection;

    /// <summary>
    /// Contacts holds every friend, sorted by name ignoring case. It is fully refilled with new
    /// view models on each change, and the view shows slices of it through PageContacts.
    /// </summary>
    public ObservableCollection<ContactViewModel> Contacts { get; } = new();
    public ObservableCollection<PendingRequestViewModel> PendingRequests { get; } = new();
    /// <summary>
    /// Activity is kept newest-first and capped at 100 entries by Log.
    /// </summary>
    public ObservableCollection<string> Activity { get; } = new();

    /// <summary>
    /// HasContacts and HasPending are computed, so the rebuild methods raise their change
    /// notifications by hand after refilling the lists.
    /// </summary>
    public bool HasContacts => Contacts.Count > 0;
    public bool HasPending => PendingRequests.Count > 0;

    [ObservableProperty] private string _statusTitle = "";
    [ObservableProperty] private string _statusDetail = "";
    [ObservableProperty] private string _connectionPill = "";

    /// <summary>
    /// Changing the selection also refreshes HasSelection and CanTalk. The partial hook below keeps
    /// each tile's highlight flag in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanTalk))]
    private ContactViewModel? _selectedContact;

    public bool HasSelection => SelectedContact != null;
    public bool CanTalk => IsOwner && SelectedContact != null;

    /// <summary>
    /// Exactly one tile ends up with IsSelected set, or none when value is null. The prompt is
    /// refreshed so it names the new friend, but not while recording, because that would overwrite
    /// the live status.
    /// </summary>
    partial void OnSelectedContactChanged(ContactViewModel? value)
    {
        foreach (ContactViewModel c in Contacts) c.IsSelected = c == value;
        if (!IsRecording) RecordStatus = DefaultTalkPrompt;
    }

    [ObservableProperty] private string _recordStatus = "";
    /// <summary>
    /// IsRecording follows the engine's one-to-one RecordStateChanged events. The talk methods use
    /// it to reject a second begin, or an end or cancel when nothing is recording.
    /// </summary>
    [ObservableProperty] private bool _isRecording;

    [ObservableProperty] private string _nowTalkingName = "";
    [ObservableProperty] private string _recordTimer = "";

    [ObservableProperty] private string _myContactLink = "";
    [ObservableProperty] private string _linkInput = "";
    [ObservableProperty] private string _linkFeedback = "";

    /// <summary>
    /// MyFriendCode is formatted from the identity's public key, so it stays the same when the
    /// handle is reset. MyHandle changes only in InitializeAsync and OnHandleChanged.
    /// </summary>
    [ObservableProperty] private string _myFriendCode = "";
    [ObservableProperty] private string _myHandle = "";
    [ObservableProperty] private string _addCodeInput = "";
    [ObservableProperty] private string _oneTimeCode = "";
    [ObservableProperty] private string _handleFeedback = "";

    [ObservableProperty] private string _redeemInput = "";
    [ObservableProperty] private string _redeemFeedback = "";

    [ObservableProperty] private string _profileName = "";
    [ObservableProperty] private string _profileFeedback = "";
    /// <summary>This user's avatar image, or null while they have none (the right
    /// panel then shows their initials). Reloaded whenever the avatar changes.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMyPhoto))]
    private Bitmap? _myAvatar;
    /// <summary>True on first launch — shows the first-run onboarding strip
    /// with the add-a-friend steps. Set once in the constructor, cleared by the
    /// Finish button; never re-shown after that.</summary>
    [ObservableProperty] private bool _isFirstRun;
    /// <summary>
    /// ShowRestore only toggles the restore panel. RestorePassphrase is cleared after a successful
    /// restore.
    /// </summary>
    [ObservableProperty] private bool _showRestore;
    [ObservableProperty] private string _restorePassphrase = "";
    [ObservableProperty] private string _restoreFeedback = "";

    [ObservableProperty] private bool _doNotDisturb;
    /// <summary>
    /// Each _wiring flag is raised while InitializeAsync copies the stored setting in. That stops
    /// the matching OnXChanged hook from writing the same value back to the engine and logging it
    /// as a user toggle.
    /// </summary>
    private bool _wiringDoNotDisturb;
    [ObservableProperty] private bool _contactsOnly;
    private bool _wiringContactsOnly;
    [ObservableProperty] private bool _duckOnPage;
    private bool _wiringDuckOnPage;

    /// <summary>True from the top bar's More button until the user closes it
    /// again. Never persisted — fresh session = closed, by design.</summary>
    [ObservableProperty] private bool _showMore;

    [RelayCommand]
    private void OpenMore() => ShowMore = true;

    [RelayCommand]
    private void CloseMore() => ShowMore = false;

    // ---------- Channels ----------

    public ObservableCollection<LobbyViewModel> Lobbies { get; } = new();
    public ObservableCollection<LobbyMemberViewModel> ActiveMembers { get; } = new();

    /// <summary>
    /// Setting ActiveLobby refreshes the derived name, link, code and prompt properties. It is
    /// assigned only in RebuildLobbies, from the engine's ActiveLobbyId.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasActiveLobby), nameof(ActiveLobbyName), nameof(ActiveLobbyLink), nameof(ActiveLobbyCode), nameof(ChannelTalkPrompt))]
    private LobbyViewModel? _activeLobby;

    public bool HasLobbies => Lobbies.Count > 0;
    public bool HasActiveLobby => ActiveLobby != null;
    public string ActiveLobbyName => ActiveLobby?.Name ?? "";
    public string ActiveLobbyLink => ActiveLobby?.Model.Link ?? "";
    public string ActiveLobbyCode => ActiveLobby?.Model.Code ?? "";
    /// <summary>
    /// The prompt depends on ActiveMembers.Count, which raises no notification for it, so
    /// RebuildLobbies raises ChannelTalkPrompt by hand after refilling the members. For example, a
    /// channel whose only member is you (count 1) gets the invite-people text.
    /// </summary>
    public string ChannelTalkPrompt => ActiveLobby != null
        ? (ActiveMembers.Count > 1
            ? $"Hold to talk to everyone in #{ActiveLobby.Name}."
            : $"You're alone in #{ActiveLobby.Name}. Share the link to invite people.")
        : "Create or join a channel to talk to a group.";

    [ObservableProperty] private string _channelRecordStatus = "";
    [ObservableProperty] private string _newLobbyName = "";
    [ObservableProperty] private string _joinLobbyInput = "";
    [ObservableProperty] private string _lobbyFeedback = "";
    /// <summary>
    /// IsChannelRecording is kept apart from IsRecording. BeginChannelTalk refuses to start while
    /// either one is true.
    /// </summary>
    [ObservableProperty] private bool _isChannelRecording;
    [ObservableProperty] private string _channelRecordTimer = "";

    // ---------- Friends pager (paged, max 4 per page) ----------

    private const int PageSize = 4;
    /// <summary>
    /// Changing PageIndex refreshes the pager labels and buttons, and rebuilds the page through
    /// OnPageIndexChanged.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(PageLabel), nameof(CanPrevPage), nameof(CanNextPage), nameof(IsChannelsPage), nameof(ShowFriendsPage)), ObservableProperty]
    private int _pageIndex;
    /// <summary>The at-most-PageSize tiles rendered on the current page — what the
    /// view binds (the full list stays in Contacts).</summary>
    public ObservableCollection<ContactViewModel> PageContacts { get; } = new();

    /// <summary>The Channels section is the LAST page, after the friend pages.
    /// Channels never mix onto a friend page, so a friend list that fills pages
    /// exactly can't push channels onto a page that's already full.</summary>
    private int FriendPageCount => Math.Max(1, (Contacts.Count + PageSize - 1) / PageSize);
    /// <summary>
    /// Example: 9 friends with at least one channel give (9+3)/4 = 3 friend pages plus one channel
    /// page, so 4 in total. With no friends and no channels, Max still gives 1, so there is always
    /// a page.
    /// </summary>
    private int TotalPages => FriendPageCount + (HasLobbies ? 1 : 0);

    /// <summary>
    /// With 9 friends and channels, index 3 is the channel page. With no channels this is always
    /// false, whatever the index.
    /// </summary>
    public bool IsChannelsPage => HasLobbies && PageIndex >= FriendPageCount;
    public bool ShowFriendsPage => !IsChannelsPage;

    public bool CanPrevPage => PageIndex > 0;
    public bool CanNextPage => PageIndex < TotalPages - 1;
    /// <summary>
    /// Min keeps the label within the total while PageIndex is briefly out of range, before
    /// RebuildPage clamps it.
    /// </summary>
    public string PageLabel => $"PAGE {Math.Min(PageIndex + 1, TotalPages)}/{TotalPages}";
    /// <summary>
    /// ShowPager has no attribute-driven notification, so RebuildPage raises it explicitly.
    /// </summary>
    public bool ShowPager => TotalPages > 1;

    [RelayCommand]
    private void PrevPage() { if (CanPrevPage) PageIndex--; }

    [RelayCommand]
    private void NextPage() { if (CanNextPage) PageIndex++; }

    partial void OnPageIndexChanged(int value) => RebuildPage();

    /// <summary>Clamps the pager and rebuilds <see cref="PageContacts"/> from
    /// <see cref="Contacts"/> — called whenever the friend list, the channel
    /// block, or the page itself changes.</summary>
    private void RebuildPage()
    {
        int total = TotalPages;
        // When the list shrinks, for example from 9 friends to 4 with no channels, total drops to
        // 1 and index 2 clamps to 0. Assigning PageIndex re-enters RebuildPage through
        // OnPageIndexChanged, so this call returns to avoid building the page twice.
        int clamped = Math.Clamp(PageIndex, 0, Math.Max(0, total - 1));
        if (clamped != PageIndex) { PageIndex = clamped; return; }

        PageContacts.Clear();
        if (!IsChannelsPage)
        {
            // Page index 1 takes Contacts[4] to Contacts[7]. The last friend page may hold fewer
            // than four tiles.
            foreach (ContactViewModel t in Contacts.Skip(PageIndex * PageSize).Take(PageSize))
            {
                PageContacts.Add(t);
            }
        }
        // These are raised even when PageIndex didn't change, because a change in the friend or
        // channel count alone can shift them.
        OnPropertyChanged(nameof(IsChannelsPage));
        OnPropertyChanged(nameof(ShowFriendsPage));
        OnPropertyChanged(nameof(ShowPager));
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
    }

    /// <summary>
    /// The view supplies these delegates for file picking and the clipboard. Commands that need one
    /// do nothing while it is unset, and a null or empty picked path is treated as cancelled.
    /// </summary>
    public Func<Task<string?>>? PickAvatarFile { get; set; }
    public Func<Task<string?>>? PickBackupFile { get; set; }
    public Func<string, Task>? CopyToClipboard { get; set; }

    public MainViewModel(EngineHost host)
    {
        _host = host;
        // A companion shows fixed explanatory text and never sets IsFirstRun. In that mode the
        // owning app handles talking.
        if (IsCompanion)
        {
            StatusTitle = "OVR Pager is active in VR";
            StatusDetail = "The running VR app owns your one relay connection. You can still add friends here (they're sent to it). Close the VR app to send and receive from the desktop.";
            ConnectionPill = "Companion";
            RecordStatus = "Talking is handled by the VR app while it's running.";
        }
        else
        {
            // Before any contacts load, this yields the add-a-friend prompt.
            RecordStatus = DefaultTalkPrompt;

            // Decided before the window ever draws, so the banner is already on first
            // paint — no flash of "not first run" first.
            IsFirstRun = Program.IsFirstRun;
        }
    }

    [RelayCommand]
    private void FinishOnboarding() => IsFirstRun = false;

    [RelayCommand]
    private void ToggleRestore() => ShowRestore = !ShowRestore;

    /// <summary>
    /// The passphrase is checked before the picker opens, so the user is not sent through file
    /// selection for nothing. A missing picker makes the whole command a no-op.
    /// </summary>
    [RelayCommand]
    private async Task RestoreBackup()
    {
        if (PickBackupFile == null) return;

        if (string.IsNullOrEmpty(RestorePassphrase))
        {
            RestoreFeedback = "Enter your backup passphrase first.";
            return;
        }

        string? path = await PickBackupFile();
        if (string.IsNullOrEmpty(path))
        {
            RestoreFeedback = "No backup file chosen.";
            return;
        }

        try
        {
            // This is a static engine call on the chosen file, not a call through App. It needs no
            // engine instance from this view model.
            RestoreSummary summary = OvrPagerEngine.RestoreFromBackup(path, RestorePassphrase);
            // The passphrase is cleared only on success, so a failed attempt can be retried
            // without retyping it.
            RestorePassphrase = "";
            RestoreFeedback =
                $"Recovered \"{summary.DisplayName}\" with {summary.ContactCount} friend(s). " +
                $"Please RESTART OVR Pager to finish loading the restored identity.";
        }
        catch (Exception ex)
        {
            // Any exception from the restore is caught, and its message is shown in the panel.
            RestoreFeedback = "Restore failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Call once after construction. It returns at once without an engine. Handlers are subscribed
    /// before the initial snapshot is read, so a change that lands in between still posts a
    /// rebuild. The lists are filled before StartAsync, so they are populated while the connection
    /// starts.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (App == null) return;

        App.ContactsChanged += OnContactsChanged;
        App.PresenceChanged += OnPresenceChanged;
        App.PendingRequestsChanged += OnPendingChanged;
        App.MessageReceived += OnMessageReceived;
        App.RecordStateChanged += OnRecordStateChanged;
        App.LobbiesChanged += OnLobbiesChanged;
        App.LobbyMessageReceived += OnLobbyMessageReceived;
        App.LobbyRecordStateChanged += OnLobbyRecordStateChanged;
        App.EntitlementChanged += OnEntitlementChanged;
        App.HandleChanged += OnHandleChanged;

        ProfileName = App.DisplayName;
        MyContactLink = App.MyContactLink;
        MyFriendCode = Fingerprint.Format(App.Identity.PublicKey);
        MyHandle = App.MyHandle ?? "";
        MyAvatar = ToBitmap(App.Avatar);
        // Each stored setting is copied under its wiring flag. The flag is cleared right after, so
        // later user toggles still reach the engine and the log.
        _wiringContactsOnly = true;
        ContactsOnly = App.ContactsOnly;
        _wiringContactsOnly = false;
        _wiringDuckOnPage = true;
        DuckOnPage = App.DuckOnPage;
        _wiringDuckOnPage = false;
        _wiringDoNotDisturb = true;
        DoNotDisturb = App.DoNotDisturb;
        _wiringDoNotDisturb = false;
        StatusTitle = "You are " + App.DisplayName;
        StatusDetail = "Desktop companion — works with or without SteamVR.";
        ConnectionPill = "Connecting…";

        RebuildContacts();
        RebuildPending();
        RebuildLobbies();

        // The pill turns Online only after StartAsync completes. If StartAsync throws, it stays at
        // "Connecting…" and the exception passes to the caller.
        await _host.StartAsync();

        ConnectionPill = "Online";
        Log("Ready. Relay connection is managed in the background.");
    }

    /// <summary>Hold a friend's tile = talk to them. Begins capture targeted at them
    /// (overriding the dropdown selection).</summary>
    public void BeginTalkTo(ContactViewModel tile)
    {
        // Refuses while either kind of page is recording. A companion never starts recording here.
        if (!IsOwner || App == null || IsRecording || IsChannelRecording) return;
        // Setting the selection first also refreshes the tile highlights and the prompt through
        // OnSelectedContactChanged.
        SelectedContact = tile;     // keep the composer's target in sync
        App.BeginRecording(tile.Model);
    }

    /// <summary>Release a friend's tile = send to that friend.</summary>
    public void EndTalkTo(ContactViewModel tile)
    {
        // Acts only while a one-to-one recording runs, so releasing after a refused start does
        // nothing. The released tile's contact is passed straight to the engine as the target.
        if (App == null || !IsRecording) return;
        App.EndRecordingAndSend(tile.Model);
    }

    /// <summary>Releasing off the tile just cancels capture (safe default).</summary>
    public void CancelTalk()
    {
        if (App == null || !IsRecording) return;
        App.CancelRecording();
    }

    /// <summary>
    /// Targets the current selection. CanTalk requires both ownership and a selected friend.
    /// </summary>
    public void BeginTalk()
    {
        if (!CanTalk || IsRecording || IsChannelRecording) return;
        App!.BeginRecording(SelectedContact!.Model);
    }

    public void EndTalk()
    {
        if (App == null || !IsRecording) return;
        // The target is read at release time. If the selection became null during recording, for
        // example because a contacts rebuild dropped that friend, the recording is cancelled
        // instead of sent.
        Contact? target = SelectedContact?.Model;
        if (target == null) { App.CancelRecording(); return; }
        App.EndRecordingAndSend(target);
    }

    // ---------- Add / share friends ----------

    [RelayCommand]
    private void AddLink()
    {
        string? link = LinkInput?.Trim();
        if (string.IsNullOrEmpty(link)) { LinkFeedback = "Paste a friend's invite link first."; return; }

        // The host decides whether the link is added here or forwarded to the running app. Each
        // outcome maps to its own feedback line.
        EngineHost.LinkResult result = _host.AddOrForwardLink(link);
        LinkFeedback = result switch
        {
            EngineHost.LinkResult.Added => "Added ✓",
            EngineHost.LinkResult.Forwarded => "Sent to the running VR app ✓",
            EngineHost.LinkResult.Invalid => "That doesn't look like a valid invite link.",
            EngineHost.LinkResult.Unavailable => "Couldn't reach the running app.",
            _ => ""
        };
        // The input is cleared only on success, so an invalid link stays in the box for
        // correction.
        if (result is EngineHost.LinkResult.Added or EngineHost.LinkResult.Forwarded) LinkInput = "";
    }

    [RelayCommand]
    private async Task CopyMyLink()
    {
        // Does nothing without a clipboard delegate or before the link has loaded.
        if (CopyToClipboard == null || string.IsNullOrEmpty(MyContactLink)) return;
        await CopyToClipboard(MyContactLink);
        LinkFeedback = "Your invite link is on the clipboard ✓";
    }

    // ---------- Passphrase redemption ----------

    [RelayCommand]
    private async Task Redeem()
    {
        // Whitespace-only input is rejected before any engine call. The final outcome arrives
        // later through OnEntitlementChanged, which replaces the "Submitting…" text.
        string passphrase = RedeemInput?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            RedeemFeedback = "Paste your invite code first.";
            return;
        }
        if (App == null)
        {
            RedeemFeedback = "Not connected yet — try again in a moment.";
            return;
        }
        RedeemFeedback = "Submitting…";
        await App.RedeemCodeAsync(passphrase);
    }

    /// <summary>
    /// Posted to the UI thread like every engine handler here. The reason "code-required" gets its
    /// own prompt. Any other rejection shows the reason text, or "unknown" when it is null.
    /// </summary>
    private void OnEntitlementChanged(bool entitled, string reason)
    {
        Post(() =>
        {
            RedeemFeedback = entitled
                ? "Code accepted — you're all set ✓"
                : reason == "code-required"
                    ? "This relay needs an invite code. Paste yours below."
                    : "Code not accepted (" + (reason ?? "unknown") + ").";
        });
    }

    private void OnHandleChanged()
    {
        // The handle is re-read from App rather than passed in the event, and falls back to empty
        // when App or the handle is null.
        Post(() => { MyHandle = App?.MyHandle ?? ""; });
    }

    // ---------- Add by code ----------

    [RelayCommand]
    private async Task ResetHandle()
    {
        // A null result is shown as an offline failure. This method never sets MyHandle itself;
        // only OnHandleChanged updates it after startup.
        if (App == null) { HandleFeedback = "Not connected yet — try again in a moment."; return; }
        HandleFeedback = "Resetting…";
        string? fresh = await App.ResetHandleAsync();
        HandleFeedback = fresh == null
            ? "Couldn't reset — are you online?"
            : "New code ✓ — the old one no longer works (and is never reused).";
    }

    [RelayCommand]
    private async Task AddByCode()
    {
        string code = AddCodeInput?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code))
        {
            HandleFeedback = "Enter a friend's code first.";
            return;
        }
        if (App == null)
        {
            HandleFeedback = "Not connected yet — try again in a moment.";
            return;
        }
        HandleFeedback = "Looking up…";
        // A null contact covers every failure case named in the message. The input is kept then,
        // so it can be corrected and retried.
        Contact? added = await App.AddByCodeAsync(code);
        if (added != null)
        {
            HandleFeedback = $"Added {added.Name} ✓";
            AddCodeInput = "";
        }
        else
        {
            HandleFeedback = "That code didn't resolve (unknown/expired, your own, or you're offline).";
        }
    }

    [RelayCommand]
    private async Task NewOneTimeCode()
    {
        if (App == null)
        {
            HandleFeedback = "Not connected yet — try again in a moment.";
            return;
        }
        HandleFeedback = "Minting…";
        // The minted code goes into OneTimeCode, separate from MyHandle. A failed mint leaves any
        // earlier one-time code in place.
        string? code = await App.NewOneTimeCodeAsync();
        if (code != null)
        {
            OneTimeCode = code;
            HandleFeedback = "One-time code ready ✓ — safe to post publicly.";
        }
        else
        {
            HandleFeedback = "Couldn't mint a one-time code — are you online?";
        }
    }

    [RelayCommand]
    private async Task CopyMyHandle()
    {
        // Does nothing without a clipboard delegate or an empty handle.
        if (CopyToClipboard == null || string.IsNullOrEmpty(MyHandle)) return;
        await CopyToClipboard(MyHandle);
        HandleFeedback = "Your add-by-code handle is on the clipboard ✓";
    }

    /// <summary>
    /// These take the sender's public key as the command parameter and ignore null. None of them
    /// touches PendingRequests; that list is refilled only by RebuildPending.
    /// </summary>
    [RelayCommand] private void Accept(string? pk) { if (pk != null) App?.AcceptRequest(pk); }
    [RelayCommand] private void Ignore(string? pk) { if (pk != null) App?.IgnoreRequest(pk); }
    [RelayCommand] private void Block(string? pk) { if (pk != null) App?.BlockSender(pk); }

    [RelayCommand]
    private void RemoveSelected()
    {
        ContactViewModel? sel = SelectedContact;
        if (sel == null || App == null) return;
        // Contacts is not edited here. When RebuildContacts next runs and the removed key is gone,
        // the selection lookup returns null and the selection clears.
        App.RemoveContact(sel.PublicKeyB64);
        Log($"Removed {sel.Name} — they're a stranger again (future pages need your OK).");
    }

    [RelayCommand]
    private void SaveProfile()
    {
        string name = ProfileName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            ProfileFeedback = "Enter a name.";
            return;
        }
        if (App == null)
        {
            ProfileFeedback = "Not connected yet — try again in a moment.";
            return;
        }
        try
        {
            // The field and title are set from the name SetDisplayName returns, not the typed
            // text. The invite link is re-read from the engine after the rename.
            string saved = App.SetDisplayName(name);
            ProfileName = saved;
            MyContactLink = App.MyContactLink;
            StatusTitle = "You are " + saved;
            ProfileFeedback = "Saved ✓ — your friends will see your new name.";
        }
        catch
        {
            ProfileFeedback = "Couldn't save your profile.";
        }
    }

    [RelayCommand]
    private async Task SetPhoto()
    {
        if (App == null) { ProfileFeedback = "Not connected yet — try again in a moment."; return; }
        if (PickAvatarFile == null) return;

        // Cancelling the picker returns with no feedback.
        string? path = await PickAvatarFile();
        if (string.IsNullOrEmpty(path)) return;

        byte[] bytes;
        // Read failures become a message instead of an exception leaving the command.
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch { ProfileFeedback = "Couldn't read that image."; return; }

        // MaxPickBytes is 16 MiB. Larger files are refused before the engine sees them, and
        // SetAvatar can still reject smaller ones.
        if (bytes.Length > AvatarImage.MaxPickBytes)
        {
            ProfileFeedback = "That image is too large — pick one under 16 MB.";
            return;
        }
        if (!App.SetAvatar(bytes))
        {
            ProfileFeedback = "That image couldn't be used — try another.";
            return;
        }
        // The bitmap is rebuilt from App.Avatar, the engine's stored bytes, rather than from the
        // picked file.
        MyAvatar = ToBitmap(App.Avatar);
        ProfileFeedback = "Photo updated ✓ — your friends will see it.";
    }

    [RelayCommand]
    private void RemovePhoto()
    {
        if (App == null) return;
        // The result of SetAvatar(null) is ignored. MyAvatar is cleared regardless, which also
        // makes HasMyPhoto false.
        App.SetAvatar(null);
        MyAvatar = null;
        ProfileFeedback = "Photo removed — back to your initials.";
    }

    /// <summary>Decodes avatar bytes into an Avalonia bitmap for the UI — null when
    /// there's no photo (so the view falls back to initials).</summary>
    internal static Bitmap? ToBitmap(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        // Bytes that can't be decoded yield null instead of throwing, so the view falls back to
        // initials for them too.
        try { return new Bitmap(new MemoryStream(bytes)); }
        catch { return null; }
    }

    // ---------- Channels (hang-out lobbies) ----------

    [RelayCommand]
    private async Task CreateLobby()
    {
        // Without an engine the command does nothing, not even feedback. This method never touches
        // Lobbies; that list changes only in RebuildLobbies.
        if (App == null) return;
        string name = NewLobbyName?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
        {
            LobbyFeedback = "Name your channel first.";
            return;
        }
        try
        {
            await App.CreateLobbyAsync(name);
            NewLobbyName = "";
            LobbyFeedback = "Channel created — share its link so friends can join.";
        }
        catch (Exception ex)
        {
            LobbyFeedback = "Couldn't create the channel: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task JoinLobby()
    {
        if (App == null) return;
        string link = JoinLobbyInput?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(link))
        {
            LobbyFeedback = "Paste a channel link or code first.";
            return;
        }
        try
        {
            // Members are not added here. ActiveMembers is filled only by RebuildLobbies from the
            // engine's lobby data.
            await App.JoinLobbyAsync(link);
            JoinLobbyInput = "";
            LobbyFeedback = "Joining… you'll see the members appear once the channel responds.";
        }
        catch (Exception ex)
        {
            LobbyFeedback = "Couldn't join: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task LeaveActiveLobby()
    {
        if (App == null || ActiveLobby == null) return;
        // The name is captured before the await, because ActiveLobby can be replaced by a rebuild
        // while the leave is in flight.
        string name = ActiveLobby.Name;
        try
        {
            await App.LeaveLobbyAsync(ActiveLobby.Id);
            LobbyFeedback = "Left #" + name + ".";
        }
        catch (Exception ex)
        {
            LobbyFeedback = "Couldn't leave: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SwitchLobby(LobbyViewModel? lobby)
    {
        if (App == null || lobby == null) return;
        // This only tells the engine. ActiveLobby follows when RebuildLobbies next reads
        // ActiveLobbyId.
        App.SetActiveLobby(lobby.Id);
    }

    [RelayCommand]
    private async Task CopyLobbyLink()
    {
        if (CopyToClipboard == null || string.IsNullOrEmpty(ActiveLobbyLink)) return;
        await CopyToClipboard(ActiveLobbyLink);
        LobbyFeedback = "Channel invite link copied ✓ — drop it in Discord/text; one link adds everyone.";
    }

    // Hold-to-talk on the channel panel — same shape as the 1:1 methods above,
    // fanning out to every member of the channel instead.
    public void BeginChannelTalk()
    {
        // Refuses while either kind of recording is running, so a channel page and a one-to-one
        // page never capture at once. No target is passed; the engine records for its own active
        // channel.
        if (!IsOwner || App == null || ActiveLobby == null || IsChannelRecording || IsRecording) return;
        App.BeginLobbyRecording();
    }

    public void EndChannelTalk()
    {
        if (App == null || !IsChannelRecording) return;
        App.EndLobbyRecordingAndSend();
    }

    public void CancelChannelTalk()
    {
        if (App == null || !IsChannelRecording) return;
        App.CancelLobbyRecording();
    }

    private void OnLobbiesChanged() => Post(RebuildLobbies);

    private void OnLobbyMessageReceived(Lobby lobby, string fromName)
    {
        Post(() => Log($"▼ {fromName} in #{lobby.Name}"));
    }

    /// <summary>
    /// Drives the channel panel the way OnRecordStateChanged drives friend tiles. lobby may be
    /// null, which is why every name access is null-conditional.
    /// </summary>
    private void OnLobbyRecordStateChanged(Lobby lobby, RecordState s)
    {
        Post(() =>
        {
            switch (s)
            {
                case RecordState.Recording:
                    IsChannelRecording = true;
                    StartChannelTimer();
                    ChannelRecordStatus = $"● Talking to #{lobby?.Name} — release to send";
                    break;
                case RecordState.Sending:
                    IsChannelRecording = false;
                    StopChannelTimer();
                    ChannelRecordStatus = "Sending to the channel…";
                    break;
                case RecordState.Sent:
                    IsChannelRecording = false;
                    StopChannelTimer();
                    ChannelRecordStatus = $"Sent to #{lobby?.Name} ✓";
                    Log($"▲ Paged #{lobby?.Name}");
                    ResetChannelStatusSoon();
                    break;
                case RecordState.Failed:
                    IsChannelRecording = false;
                    StopChannelTimer();
                    // A failure with one or no members, for example only yourself, is explained as
                    // an empty channel rather than reported as a send error.
                    ChannelRecordStatus = lobby != null && lobby.Members.Count <= 1
                        ? "No one else in the channel yet — share the link first."
                        : $"Couldn't page #{lobby?.Name}.";
                    ResetChannelStatusSoon();
                    break;
                case RecordState.Idle:
                    IsChannelRecording = false;
                    StopChannelTimer();
                    ChannelRecordStatus = ChannelTalkPrompt;
                    break;
            }
        });
    }

    /// <summary>
    /// _recordingChannel records which tile received the recording flag. StopChannelTimer then
    /// clears that same tile even if ActiveLobby has changed since.
    /// </summary>
    private DispatcherTimer? _channelTick;
    private DateTime _channelStart;
    private LobbyViewModel? _recordingChannel;

    private void StartChannelTimer()
    {
        _channelStart = DateTime.Now;
        ChannelRecordTimer = "● REC 0:00";
        // The tile comes from ActiveLobby at start, not from the lobby in the event.
        _recordingChannel = ActiveLobby;
        if (_recordingChannel != null)
        {
            _recordingChannel.IsRecording = true;
            _recordingChannel.RecordLabel = ChannelRecordTimer;
        }
        if (_channelTick == null)
        {
            // The timer is created once and reused. Ticking every 250 ms keeps the seconds display
            // from visibly lagging.
            _channelTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        }
        // Removing the handler before adding it keeps exactly one attached, however often
        // recording restarts.
        _channelTick.Tick -= OnChannelTimerTick;
        _channelTick.Tick += OnChannelTimerTick;
        _channelTick.Start();
    }

    private void StopChannelTimer()
    {
        _channelTick?.Stop();
        if (_recordingChannel != null)
        {
            _recordingChannel.IsRecording = false;
            _recordingChannel.RecordLabel = "";
            _recordingChannel = null;
        }
    }

    private void OnChannelTimerTick(object? sender, EventArgs e)
    {
        TimeSpan elapsed = DateTime.Now - _channelStart;
        // Minutes are the whole part of TotalMinutes and seconds are the remainder, so 75 seconds
        // shows as 1:15.
        ChannelRecordTimer = $"● REC {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        if (_recordingChannel != null)
        {
            _recordingChannel.RecordLabel = ChannelRecordTimer;
        }
    }

    private void ResetChannelStatusSoon()
    {
        // After 1.8 seconds the sent or failed message reverts to the prompt, unless a new
        // recording has started meanwhile. The continuation posts back to the UI thread before
        // touching bound state.
        Task.Delay(1800).ContinueWith(_ => Post(() =>
        {
            if (!IsChannelRecording) ChannelRecordStatus = ChannelTalkPrompt;
        }));
    }

    private void RebuildLobbies()
    {
        if (App == null) return;
        // The active id is read first, because active flags are recomputed on brand-new view
        // models.
        string? activeId = App.ActiveLobbyId;

        Lobbies.Clear();
        LobbyViewModel? active = null;
        // Every lobby gets a fresh view model on each rebuild, ordered by name ignoring case.
        // ActiveLobby becomes null when no lobby matches the engine's active id.
        foreach (Lobby lobby in App.Lobbies.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            LobbyViewModel vm = new(lobby) { IsActive = lobby.Id == activeId };
            Lobbies.Add(vm);
            if (vm.IsActive) active = vm;
        }
        ActiveLobby = active;

        ActiveMembers.Clear();
        if (active != null)
        {
            foreach (LobbyMember member in active.Model.Members)
            {
                ActiveMembers.Add(new LobbyMemberViewModel(member));
            }
        }
        // Preserve the active lobby's record state across the rebuild — without
        // this, an unrelated lobby update (someone joined/left, a reachability
        // scan) resets IsRecording to false while LobbyRecordStateChanged still
        // believes recording is in progress, so the tile's pulse/timer and the
        // record button label both vanish mid-talk.
        if (IsChannelRecording && active != null)
        {
            _recordingChannel = active;
            active.IsRecording = true;
            active.RecordLabel = ChannelRecordTimer;
        }

        OnPropertyChanged(nameof(HasLobbies));
        OnPropertyChanged(nameof(ChannelTalkPrompt));
        NotifyTileEmptiness();
        // The prompt is refreshed only when idle, so a live status is not overwritten.
        if (!IsChannelRecording) ChannelRecordStatus = ChannelTalkPrompt;
    }

    /// <summary>Clicking a channel on this tab makes it the active one.</summary>
    public void SwitchLobbyFromTile(LobbyViewModel lobby) => SwitchLobby(lobby);

    // ---------- Events ----------

    private void OnContactsChanged() => Post(RebuildContacts);
    private void OnPendingChanged() => Post(RebuildPending);

    /// <summary>
    /// Presence updates the existing tile in place through Sync instead of rebuilding the list.
    /// Events for keys not in Contacts are ignored.
    /// </summary>
    private void OnPresenceChanged(Contact c)
    {
        Post(() =>
        {
            ContactViewModel? vm = Contacts.FirstOrDefault(x => x.PublicKeyB64 == c.PublicKeyB64);
            if (vm == null) return;
            vm.Sync();
            Log($"{vm.Name} is {(c.Online ? "online" : "offline")}.");
        });
    }

    private void OnMessageReceived(Contact c)
    {
        Post(() =>
        {
            // DND suppresses only the auto-play; it never silences the inbox.
            Log(DoNotDisturb ? $"▼ Voice from {c.Name} — (DND on; not played)." : $"▼ Voice from {c.Name}");
            // Tiles are matched by PublicKeyB64, because Contacts holds its own view models, not
            // the engine's Contact objects.
            ContactViewModel? vm = Contacts.FirstOrDefault(x => x.PublicKeyB64 == c.PublicKeyB64);
            if (vm != null) FlashIncoming(vm);
        });
    }

    /// <summary>
    /// Each flash clears its flag after a fixed delay on the same tile instance. A tile that a
    /// rebuild created in the meantime never receives the flag.
    /// </summary>
    private void FlashSent(ContactViewModel tile)
    {
        tile.IsSent = true;
        Task.Delay(1800).ContinueWith(_ => Post(() => tile.IsSent = false));
    }

    private void FlashIncoming(ContactViewModel tile)
    {
        tile.HasIncoming = true;
        Task.Delay(2200).ContinueWith(_ => Post(() => tile.HasIncoming = false));
    }

    /// <summary>
    /// Every state except Recording stops the tile timer. Sending already let go of _recordingTile,
    /// so Sent finds the tile by the contact's key to give it the sent flash.
    /// </summary>
    private void OnRecordStateChanged(Contact c, RecordState s)
    {
        Post(() =>
        {
            switch (s)
            {
                case RecordState.Recording:
                    IsRecording = true; NowTalkingName = c?.Name ?? "";
                    StartTileRecording(c);
                    RecordStatus = $"● Talking to {c?.Name} — release to send"; break;
                case RecordState.Sending:
                    IsRecording = false; StopTileRecording();
                    RecordStatus = "Sending…"; break;
                case RecordState.Sent:
                    IsRecording = false;
                    ContactViewModel? sentTile = _recordingTile ?? Contacts.FirstOrDefault(x => x.PublicKeyB64 == c?.PublicKeyB64);
                    StopTileRecording();
                    if (sentTile != null) FlashSent(sentTile);
                    RecordStatus = $"Sent to {c?.Name} ✓"; Log($"▲ Sent to {c?.Name}");
                    ResetRecordStatusSoon(); break;
                case RecordState.Failed:
                    IsRecording = false; StopTileRecording();
                    RecordStatus = $"Couldn't send to {c?.Name}."; Log($"Send to {c?.Name} failed.");
                    ResetRecordStatusSoon(); break;
                case RecordState.Idle:
                    IsRecording = false; StopTileRecording();
                    RecordStatus = DefaultTalkPrompt;
                    break;
            }
        });
    }

    private ContactViewModel? _recordingTile;
    private DispatcherTimer? _recordTick;
    private DateTime _recordStart;

    private void StartTileRecording(Contact? c)
    {
        // The tile is looked up by key from the event's contact, so the pulse lands on the friend
        // actually being recorded, selected or not.
        _recordingTile = c == null ? null : Contacts.FirstOrDefault(x => x.PublicKeyB64 == c.PublicKeyB64);
        _recordStart = DateTime.Now;
        // Called once at start, so the label reads 0:00 immediately instead of waiting for the
        // first tick.
        UpdateRecordElapsed();

        if (_recordingTile != null) _recordingTile.IsRecording = true;

        if (_recordTick == null)
        {
            _recordTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        }
        _recordTick.Tick -= OnRecordTimerTick;
        _recordTick.Tick += OnRecordTimerTick;
        _recordTick.Start();
    }

    private void StopTileRecording()
    {
        _recordTick?.Stop();
        if (_recordingTile != null)
        {
            _recordingTile.IsRecording = false;
            _recordingTile.RecordLabel = "";
            _recordingTile = null;
        }
    }

    private void OnRecordTimerTick(object? sender, EventArgs e)
    {
        UpdateRecordElapsed();
    }

    private void UpdateRecordElapsed()
    {
        TimeSpan elapsed = DateTime.Now - _recordStart;
        string stamp = $"● REC {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        if (_recordingTile != null) _recordingTile.RecordLabel = stamp;
        RecordTimer = stamp;
    }

    /// <summary>
    /// Picks one of four prompts: the companion text, add-a-friend when the list is empty, a named
    /// hint when someone is selected, or a generic hint.
    /// </summary>
    private string DefaultTalkPrompt
        => !IsCompanion
            ? HasContacts
                ? SelectedContact != null
                    ? $"Hold {SelectedContact.Name}'s tile to talk (or hold Space)."
                    : "Hold a friend's tile to talk to them."
                : "Add a friend, then hold their tile to talk."
            : "Talking is handled by the VR app while it's running.";

    private void RebuildContacts()
    {
        if (App == null) return;
        // The selection is carried over by key, because every view model is recreated below.
        string? keep = SelectedContact?.PublicKeyB64;

        Contacts.Clear();
        foreach (Contact c in App.Contacts.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            Contacts.Add(new ContactViewModel(c));
        }

        if (keep != null)
        {
            SelectedContact = Contacts.FirstOrDefault(c => c.PublicKeyB64 == keep);
        }
        foreach (ContactViewModel c in Contacts) c.IsSelected = c == SelectedContact;

        // Keep the live-recording tile reference valid across a rebuild (which
        // creates new ContactViewModel instances).
        if (IsRecording && _recordingTile != null)
        {
            _recordingTile = Contacts.FirstOrDefault(c => c.PublicKeyB64 == _recordingTile.PublicKeyB64);
            if (_recordingTile != null)
            {
                _recordingTile.IsRecording = true;
                UpdateRecordElapsed();
            }
        }

        OnPropertyChanged(nameof(HasContacts));
        NotifyTileEmptiness();
    }

    private void RebuildPending()
    {
        if (App == null) return;
        PendingRequests.Clear();
        // Pending requests keep the engine's order, unlike contacts and lobbies, which are sorted
        // by name.
        foreach (PendingRequest p in App.PendingRequests) PendingRequests.Add(new PendingRequestViewModel(p));
        OnPropertyChanged(nameof(HasPending));
    }

    private void ResetRecordStatusSoon()
    {
        Task.Delay(1800).ContinueWith(_ => Post(() => { if (!IsRecording) RecordStatus = DefaultTalkPrompt; }));
    }

    private void Log(string message)
    {
        // Entries are stamped with hours and minutes and inserted at the top. The loop trims from
        // the end until at most 100 remain.
        Activity.Insert(0, $"{DateTime.Now:HH:mm}  {message}");
        while (Activity.Count > 100) Activity.RemoveAt(Activity.Count - 1);
    }

    /// <summary>
    /// Every engine event handler goes through this, so collection and property changes happen on
    /// Avalonia's UI thread.
    /// </summary>
    private static void Post(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>
    /// ShowTiles depends on both lists, so NotifyTileEmptiness raises it after either rebuild.
    /// </summary>
    public bool ShowTiles => HasContacts || HasLobbies;
    public bool IsEmpty => !ShowTiles;

    /// <summary>Keeps the dependent empty-state/layout properties in sync whenever
    /// the friend list or the channel list changes, then rebuilds the current page.</summary>
    private void NotifyTileEmptiness()
    {
        OnPropertyChanged(nameof(ShowTiles));
        OnPropertyChanged(nameof(IsEmpty));
        RebuildPage();
    }

    // ---------- Toolbar-scoped settings (wired to the Engine + persisted) ----------

    // A friend may only page you after you accept.
    partial void OnContactsOnlyChanged(bool value)
    {
        // Without an engine the toggle still flips in the view model, but nothing is saved or
        // logged.
        if (App == null || _wiringContactsOnly) return;
        App.SetContactsOnly(value);
        Log(value
            ? "Contacts-only ON — only friends can page you; strangers are refused entirely."
            : "Contacts-only OFF — unknown senders are held for your OK (consent gate).");
    }

    // Duck audio: other apps dip while a page plays.
    partial void OnDuckOnPageChanged(bool value)
    {
        // Follows the same guard as the other settings, so the value loaded at startup is neither
        // written back nor logged.
        if (App == null || _wiringDuckOnPage) return;
        App.SetDuckOnPage(value);
        Log(value
            ? "Duck audio ON — other apps dip while a page plays so it cuts through."
            : "Duck audio OFF — pages play over your other audio at normal volume.");
    }

    // Do Not Disturb: pages arrive silently; they still show up in the activity log.
    partial void OnDoNotDisturbChanged(bool value)
    {
        // Follows the same guard, so only user toggles reach the engine and the log.
        if (App == null || _wiringDoNotDisturb) return;
        App.SetDoNotDisturb(value);
        Log(value
            ? "Do Not Disturb ON — pages arrive silently (no sound); you'll still see them."
            : "Do Not Disturb OFF — pages chime and play out loud.");
    }

    public bool HasMyPhoto => MyAvatar != null;

    /// <summary>
    /// Both timers are stopped even without an engine. The unsubscriptions mirror InitializeAsync,
    /// so the engine's events no longer call into this instance.
    /// </summary>
    public void Dispose()
    {
        _recordTick?.Stop();
        _channelTick?.Stop();
        if (App == null) return;
        App.ContactsChanged -= OnContactsChanged;
        App.PresenceChanged -= OnPresenceChanged;
        App.PendingRequestsChanged -= OnPendingChanged;
        App.MessageReceived -= OnMessageReceived;
        App.RecordStateChanged -= OnRecordStateChanged;
        App.LobbiesChanged -= OnLobbiesChanged;
        App.LobbyMessageReceived -= OnLobbyMessageReceived;
        App.LobbyRecordStateChanged -= OnLobbyRecordStateChanged;
        App.EntitlementChanged -= OnEntitlementChanged;
        App.HandleChanged -= OnHandleChanged;
    }
}
