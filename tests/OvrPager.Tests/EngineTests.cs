/*
 * Runs end-to-end scenarios between several OvrPagerEngine instances, each with its own temp data
 * folder and identity, all talking through one relay that TestKit starts inside the test process.
 * Delivery is asynchronous, so most checks poll with Until for up to ten seconds, and checks that
 * something did not happen wait a fixed delay first. Microphone input, speaker output and the
 * config folder are steered through process environment variables, which each test clears or
 * restores in finally so later tests start clean.
 */
using OvrPager.Core;
using OvrPager.Engine;
using OvrPager.Engine.Net;
using static OvrPager.Tests.TestKit;

namespace OvrPager.Tests;

/// <summary>Two engines with two identities, through the relay stand-in.</summary>
public class EngineTests
{
    [Fact]
    public async Task AddByLink_ThenTheOtherSideAcceptsIgnoresOrBlocks()
    {
        var a = await StartEngine("Ann");
        // NewEngine does not start Ben, so Ann's request has to wait at the relay until StartAsync
        // below.
        var b = NewEngine("Ben");
        // Adding needs only the link, which carries Ben's key and name, so it succeeds while Ben
        // is offline.
        var added = a.AddContactFromLink(b.MyContactLink);
        Assert.Equal("Ben", added.Name);
        Assert.Contains(a.Contacts, x => x.PublicKeyB64 == b.Identity.PublicKeyB64);
        // Ben was offline: the relay queued the request until he connected.
        await b.StartAsync();
        Assert.True(await Until(() => b.PendingRequests.Any(p => p.Name == "Ann")));
        var c = await StartEngine("Cy");
        var d = await StartEngine("Di");

        b.AcceptRequest(a.Identity.PublicKeyB64);
        Assert.Empty(b.PendingRequests);
        Assert.Contains(b.Contacts, x => x.Name == "Ann");

        c.AddContactFromLink(b.MyContactLink);
        d.AddContactFromLink(b.MyContactLink);
        // Both requests use Ben's link, yet they arrive as two separate pending entries, one per
        // sender.
        Assert.True(await Until(() => b.PendingRequests.Count == 2));
        b.IgnoreRequest(c.Identity.PublicKeyB64);
        // Ignoring and blocking both clear the entry at once; the difference only shows in the
        // next round.
        b.BlockSender(d.Identity.PublicKeyB64);
        Assert.Empty(b.PendingRequests);
        Assert.Single(b.Contacts);

        // A blocked sender's later requests never come back.
        d.RemoveContact(b.Identity.PublicKeyB64);
        d.AddContactFromLink(b.MyContactLink);
        c.AddContactFromLink(b.MyContactLink);
        // Di removed and re-added Ben, but only Cy's repeat shows up, so the block outlasted the
        // first request while the ignore did not.
        Assert.True(await Until(() => b.PendingRequests.Count == 1));
        Assert.Equal(c.Identity.PublicKeyB64, b.PendingRequests[0].PublicKeyB64);

        // A link whose key is unusable is refused, and so is an engine's own link.
        Assert.Throws<ArgumentException>(() => a.AddContactFromLink("ovrpager://contact?k=bogus"));
        Assert.Throws<ArgumentException>(() => a.AddContactFromLink(a.MyContactLink));
    }

    [Fact]
    public async Task CardNumber_RotatesAndOneTimeCodesAddOnce()
    {
        var a = await StartEngine("Ann");
        var b = await StartEngine("Ben");
        string first = b.MyHandle;
        // ResetHandleAsync returns the new card number, and MyHandle already holds it when the
        // call completes.
        string second = await b.ResetHandleAsync();
        Assert.NotEqual(first, second);
        Assert.Equal(second, b.MyHandle);

        Assert.Null(await a.AddByCodeAsync(first));                 // the old number stopped resolving
        Assert.Null(await a.AddByCodeAsync("no-such-code"));
        Assert.Null(await b.AddByCodeAsync(second));                // my own number

        var byHandle = await a.AddByCodeAsync(second);
        Assert.Equal("Ben", byHandle.Name);

        var c = await StartEngine("Cy");
        // A one-time code resolves only once: Cy's lookup uses it up, so Di gets null.
        string once = await b.NewOneTimeCodeAsync();
        Assert.Equal("Ben", (await c.AddByCodeAsync(once)).Name);
        var d = await StartEngine("Di");
        Assert.Null(await d.AddByCodeAsync(once));                  // used up
        // Ann's add by handle and Cy's add by code each left one request at Ben; Di's failed
        // lookup left none.
        Assert.True(await Until(() => b.PendingRequests.Count == 2));
    }

    [Fact]
    public async Task VoicePage_ArrivesAsWav_UnlessDndBlockedOrStrangerUnderContactsOnly()
    {
        string speaker = TempDir();
        // The microphone reads a two-second 440 Hz tone from this file, and anything played lands
        // as WAV files in the speaker folder.
        Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", ToneWav(2));
        Environment.SetEnvironmentVariable("OVRPAGER_SPEAKER_DIR", speaker);
        try
        {
            var a = await StartEngine("Ann");
            var b = await StartEngine("Ben");
            var ben = a.AddContactFromLink(b.MyContactLink);
            // Adding each other keeps Ann from counting as a stranger to Ben once the later
            // restrictions switch on.
            b.AddContactFromLink(a.MyContactLink);
            int received = 0;
            b.MessageReceived += _ => received++;
            var states = new List<RecordState>();
            // The event may fire off the test thread, so writes to the list take a lock.
            a.RecordStateChanged += (_, s) => { lock (states) states.Add(s); };

            await Page(a, ben);
            Assert.True(await Until(() => states.Contains(RecordState.Sent)));
            // A successful page reports exactly these three states in this order.
            Assert.Equal([RecordState.Recording, RecordState.Sending, RecordState.Sent], states);
            Assert.True(await Until(() => received == 1));
            // VoiceWavs counts only files over 57600 bytes, which is 0.6 s of 16-bit mono at 48
            // kHz, so cue sounds are not mistaken for the played page.
            Assert.True(await Until(() => VoiceWavs(speaker) == 1));

            b.SetDoNotDisturb(true);
            await Page(a, ben);
            // Under do-not-disturb the page still raises MessageReceived; the fixed delay then
            // gives any playback time to show up.
            Assert.True(await Until(() => received == 2));
            await Task.Delay(500);
            Assert.Equal(1, VoiceWavs(speaker));                    // delivered, not played

            var c = await StartEngine("Cy");
            var benForC = c.AddContactFromLink(b.MyContactLink);
            Assert.True(await Until(() => b.PendingRequests.Count == 1));
            // Cy is blocked, and contacts-only makes Di, whom Ben never added, a stranger.
            b.BlockSender(c.Identity.PublicKeyB64);
            b.SetContactsOnly(true);
            var d = await StartEngine("Di");
            var benForD = d.AddContactFromLink(b.MyContactLink);
            await Page(c, benForC);
            await Page(d, benForD);
            // Nothing should arrive here, so a fixed wait replaces polling before checking that
            // the count stayed at 2 and that no request was queued.
            await Task.Delay(800);
            Assert.Equal(2, received);
            Assert.Empty(b.PendingRequests);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", null);
            Environment.SetEnvironmentVariable("OVRPAGER_SPEAKER_DIR", null);
        }
    }

    private static async Task Page(OvrPagerEngine from, Contact to)
    {
        // Keeps the recording open for one second of the tone, then sends it to the given contact.
        from.BeginRecording(to);
        await Task.Delay(1000);
        from.EndRecordingAndSend(to);
    }

    /// <summary>Played WAVs longer than every earcon (the longest is under 0.4 s).</summary>
    private static int VoiceWavs(string dir) =>
        Directory.GetFiles(dir, "*.wav").Count(f => new FileInfo(f).Length > 48000 * 2 * 6 / 10);

    [Fact]
    public async Task Presence_CarriesOnlineNameAndAvatar()
    {
        var a = await StartEngine("Ann");
        var b = await StartEngine("Ben");
        a.AddContactFromLink(b.MyContactLink);
        // The local function rereads Contacts on every call, so each poll sees the latest presence
        // data.
        Contact Ben() => a.Contacts.Single();
        Assert.True(await Until(() => Ben().Online));

        Assert.True(b.SetAvatar(ImageTests.Png(300, 200)));
        // The name is trimmed and the U+202E right-to-left override is stripped, and the call
        // returns the cleaned name.
        Assert.Equal("Benjamin", b.SetDisplayName("  Benjamin\u202E "));
        Assert.True(await Until(() => Ben().Name == "Benjamin" && Ben().Avatar is { Length: > 0 }));

        b.SetDoNotDisturb(true);
        // Under do-not-disturb, Ben's contacts see him as offline.
        Assert.True(await Until(() => !Ben().Online));
        Assert.False(b.SetAvatar([1, 2, 3]));

        // A relay client moved to another relay leaves the first: its watchers see it go offline.
        var cy = Identity.LoadOrCreate(Path.Combine(TempDir(), "identity.key"));
        // A bare RelayClient with its own identity and no engine acts as Cy, so the test can move
        // it between relays.
        using var relay = new RelayClient();
        await relay.ConnectAsync(RelayUrl, cy);
        // The link is built by hand, and the base64 key is escaped because it can contain plus,
        // slash or equals signs.
        a.AddContactFromLink($"ovrpager://contact?k={Uri.EscapeDataString(cy.PublicKeyB64)}&n=Cy");
        Contact Cy() => a.Contacts.Single(c => c.Name == "Cy");
        Assert.True(await Until(() => Cy().Online));
        // Reconnecting the same client to a fresh relay on a free port drops its first connection,
        // and Ann sees Cy go offline.
        await relay.ConnectAsync(StartRelay(FreePort()), cy);
        Assert.True(await Until(() => !Cy().Online));
    }

    [Fact]
    public async Task Channel_CreatedJoinedByCodePagedAndLeft()
    {
        Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", ToneWav(1));
        try
        {
            var a = await StartEngine("Ann");
            var b = await StartEngine("Ben");
            await a.CreateLobbyAsync("Ops");
            var lobby = Assert.Single(a.Lobbies);
            Assert.Equal(lobby.Id, a.ActiveLobbyId);
            Assert.StartsWith("ovrpager://lobby?id=", lobby.Link);

            // Joining uses the short Code, not the link, and an unknown code throws
            // InvalidOperationException.
            await b.JoinLobbyAsync(lobby.Code);
            Assert.Equal("Ops", Assert.Single(b.Lobbies).Name);
            Assert.True(await Until(() => a.Lobbies.Single().Members.Count == 2));
            await Assert.ThrowsAsync<InvalidOperationException>(() => b.JoinLobbyAsync("ZZZZZZ"));

            string? heardFrom = null;
            b.LobbyMessageReceived += (_, name) => heardFrom = name;
            var states = new List<RecordState>();
            a.LobbyRecordStateChanged += (_, s) => states.Add(s);
            // Begin and end take no channel argument and act on the active one.
            a.BeginLobbyRecording();
            await Task.Delay(600);
            a.EndLobbyRecordingAndSend();
            Assert.True(await Until(() => heardFrom == "Ann"));
            Assert.True(await Until(() => states.Contains(RecordState.Sent)));

            // Leaving empties Ben's list and resets ActiveLobbyId to the empty string, and Ann's
            // member list drops back to one.
            await b.LeaveLobbyAsync(lobby.Id);
            Assert.Empty(b.Lobbies);
            Assert.Equal("", b.ActiveLobbyId);
            Assert.True(await Until(() => a.Lobbies.Single().Members.Count == 1));

            // Alone in the channel there is no one to page.
            states.Clear();
            a.BeginLobbyRecording();
            a.EndLobbyRecordingAndSend();
            Assert.True(await Until(() => states.Contains(RecordState.Failed)));

            // Someone who joins while I hold the tile is paged.
            states.Clear();
            a.BeginLobbyRecording();
            // Ben rejoins after Ann starts recording, and Ann sees him before she sends, so the
            // page still reaches him.
            await b.JoinLobbyAsync(lobby.Code);
            Assert.True(await Until(() => a.Lobbies.Single().Members.Count == 2));
            a.EndLobbyRecordingAndSend();
            Assert.True(await Until(() => states.Contains(RecordState.Sent)));
        }
        finally { Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", null); }
    }

    [Fact]
    public async Task PassCode_IsRefused()
    {
        var a = await StartEngine("Ann");
        var answer = new TaskCompletionSource<(bool, string)>();
        a.EntitlementChanged += (ok, reason) => answer.TrySetResult((ok, reason));
        await a.RedeemCodeAsync("FREE-STUFF");
        // The relay refuses an unknown pass code and reports the reason "invalid-code" through the
        // event.
        Assert.Equal((false, "invalid-code"), await answer.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // With no relay the code is refused, not thrown.
        var offline = NewEngine("Ben");
        var refused = new TaskCompletionSource<(bool, string)>();
        offline.EntitlementChanged += (ok, reason) => refused.TrySetResult((ok, reason));
        await offline.RedeemCodeAsync("FREE-STUFF");
        Assert.False((await refused.Task.WaitAsync(TimeSpan.FromSeconds(10))).Item1);
    }

    [Fact]
    public async Task Backup_ExportThenRestore()
    {
        var a = await StartEngine("Ann");
        var b = await StartEngine("Ben");
        a.AddContactFromLink(b.MyContactLink);
        string file = Path.Combine(TempDir(), "me.ovrpbk");
        a.ExportBackup(file, "correct horse");

        string appData = TempDir();
        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The restore and the parameterless engine below both read this config folder, so it is
        // pointed at an empty temp folder and put back afterwards.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        try
        {
            // A wrong passphrase throws BackupException, while the right one returns the name and
            // contact count.
            Assert.Throws<BackupException>(() => OvrPagerEngine.RestoreFromBackup(file, "wrong"));
            var summary = OvrPagerEngine.RestoreFromBackup(file, "correct horse");
            Assert.Equal(("Ann", 1), (summary.DisplayName, summary.ContactCount));
            // A parameterless engine then loads the restored identity, display name and one
            // contact.
            var restored = new OvrPagerEngine();
            Assert.Equal(a.Identity.PublicKeyB64, restored.Identity.PublicKeyB64);
            Assert.Equal("Ann", restored.DisplayName);
            Assert.Equal("Ben", Assert.Single(restored.Contacts).Name);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }
}
