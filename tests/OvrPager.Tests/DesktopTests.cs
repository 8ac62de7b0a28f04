using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using OvrPager.Client;
using OvrPager.Core;
using OvrPager.Desktop;
using OvrPager.Desktop.Services;
using OvrPager.Desktop.ViewModels;
using OvrPager.Desktop.Views;
using OvrPager.Engine;
using static OvrPager.Tests.TestKit;

[assembly: AvaloniaTestApplication(typeof(OvrPager.Tests.TestAppBuilder))]

namespace OvrPager.Tests;

public static class TestAppBuilder
{
    /// <summary>
    /// UseHeadlessDrawing = false together with UseSkia makes the headless windows render through
    /// Skia.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>MainViewModel driven as the window drives it, over a real engine and the relay stand-in.</summary>
public class DesktopTests
{
    /// <summary>
    /// InitializeAsync already reports Online on return, but the relay-issued handle may come
    /// later, so it is polled.
    /// </summary>
    private static async Task<(MainViewModel Vm, OvrPagerEngine Engine)> StartApp(string name)
    {
        var engine = NewEngine(name);
        var vm = new MainViewModel(new EngineHost(engine));
        await vm.InitializeAsync();
        Assert.Equal("Online", vm.ConnectionPill);
        Assert.True(await Until(() => vm.MyHandle != ""));
        return (vm, engine);
    }

    [AvaloniaFact]
    public async Task FriendAddedByLink_IsATile_AndHoldToTalkEndsInSent()
    {
        Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", ToneWav(1));
        try
        {
            var (vm, _) = await StartApp("Ann");
            var ben = await StartEngine("Ben");
            int heard = 0;
            ben.MessageReceived += _ => heard++;

            // Ben adds Ann's link first, so Ann's add of Ben's link is accepted between two
            // engines that know each other.
            ben.AddContactFromLink(vm.MyContactLink);
            vm.LinkInput = ben.MyContactLink;
            vm.AddLinkCommand.Execute(null);
            Assert.Equal("Added ✓", vm.LinkFeedback);
            Assert.True(await Until(() => vm.PageContacts.Any(t => t.Name == "Ben")));
            // Single holds because Ben is Ann's only contact on the page.
            var tile = vm.PageContacts.Single();
            Assert.True(await Until(() => tile.Online));

            vm.BeginTalkTo(tile);
            Assert.True(await Until(() => vm.IsRecording && tile.IsRecording));
            // Talking is held for 700 ms so a non-trivial clip is recorded before release.
            await Task.Delay(700);
            vm.EndTalkTo(tile);
            Assert.True(await Until(() => vm.RecordStatus == "Sent to Ben ✓"));
            Assert.True(tile.IsSent);
            Assert.True(await Until(() => heard == 1));
        }
        finally { Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", null); }
    }

    [AvaloniaFact]
    public async Task PendingRequest_ShowsAsACardAndIsAccepted()
    {
        var (vm, _) = await StartApp("Ann");
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var cy = await StartEngine("Cy");
        cy.AddContactFromLink(vm.MyContactLink);
        Assert.True(await Until(() => vm.HasPending));
        var card = vm.PendingRequests.Single();
        Assert.Equal(("Cy", Fingerprint.Format(cy.Identity.PublicKey)), (card.ClaimedName, card.Fingerprint));

        // The short delay lets the shown window lay out the request card before its buttons are
        // searched.
        await Task.Delay(100);
        var accept = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "ACCEPT");
        // Runs the ACCEPT button's command with its own parameter, as a click would.
        accept.Command!.Execute(accept.CommandParameter);
        Assert.True(await Until(() => !vm.HasPending && vm.Contacts.Any(c => c.Name == "Cy")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Channel_CreatedJoinedAndPaged()
    {
        Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", ToneWav(1));
        try
        {
            var (vm, _) = await StartApp("Ann");
            var window = new MainWindow { DataContext = vm };
            window.Show();
            vm.NewLobbyName = "Ops";
            await vm.CreateLobbyCommand.ExecuteAsync(null);
            Assert.True(await Until(() => vm.ActiveLobbyName == "Ops"));
            vm.NextPageCommand.Execute(null);
            Assert.True(vm.IsChannelsPage);

            var ben = await StartEngine("Ben");
            string? heard = null;
            ben.LobbyMessageReceived += (_, from) => heard = from;
            // Ben joins through the link Ann's channel exposes. ActiveMembers reaching 2 means
            // Ann's view has seen him arrive.
            await ben.JoinLobbyAsync(vm.ActiveLobbyLink);
            Assert.True(await Until(() => vm.ActiveMembers.Count == 2));
            Assert.Equal("Hold to talk to everyone in #Ops.", vm.ChannelTalkPrompt);
            // Exactly one TextBlock in the window shows the prompt text.
            Assert.Single(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vm.ChannelTalkPrompt);

            vm.BeginChannelTalk();
            Assert.True(await Until(() => vm.IsChannelRecording));
            await Task.Delay(600);
            vm.EndChannelTalk();
            Assert.True(await Until(() => vm.ChannelRecordStatus == "Sent to #Ops ✓"));
            // The second handler argument is the sender's display name, which must be Ann.
            Assert.True(await Until(() => heard == "Ann"));
            window.Close();
        }
        finally { Environment.SetEnvironmentVariable("OVRPAGER_MIC_WAV", null); }
    }

    [AvaloniaFact]
    public async Task Toggles_ReachTheEngine()
    {
        var (vm, engine) = await StartApp("Ann");
        vm.ContactsOnly = true;
        vm.DuckOnPage = true;
        vm.DoNotDisturb = true;
        Assert.True(engine.ContactsOnly && engine.DuckOnPage && engine.DoNotDisturb);
        // The newest activity entry is checked after its first seven characters are skipped.
        Assert.StartsWith("Do Not Disturb ON", vm.Activity[0][7..]);
        vm.ContactsOnly = false;
        Assert.False(engine.ContactsOnly);
    }

    [AvaloniaFact]
    public async Task RestoreFromBackup_ReportsEachOutcome()
    {
        var (vm, engine) = await StartApp("Ann");
        string file = Path.Combine(TempDir(), "me.ovrpbk");
        engine.ExportBackup(file, "secret");
        vm.PickBackupFile = () => Task.FromResult<string?>(file);

        // With no passphrase set, the command stops with this message before any restore.
        await vm.RestoreBackupCommand.ExecuteAsync(null);
        Assert.Equal("Enter your backup passphrase first.", vm.RestoreFeedback);

        string? before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The restore runs with XDG_CONFIG_HOME pointed at a fresh temp folder, and the earlier
        // value is put back afterwards.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
        try
        {
            vm.RestorePassphrase = "wrong";
            await vm.RestoreBackupCommand.ExecuteAsync(null);
            Assert.StartsWith("Restore failed: Wrong passphrase", vm.RestoreFeedback);
            vm.RestorePassphrase = "secret";
            await vm.RestoreBackupCommand.ExecuteAsync(null);
            Assert.StartsWith("Recovered \"Ann\" with 0 friend(s).", vm.RestoreFeedback);
            // A successful restore clears the passphrase field.
            Assert.Equal("", vm.RestorePassphrase);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }

    [AvaloniaFact]
    public async Task EngineHost_OwnerAdds_CompanionForwards_BadLinkIsInvalid()
    {
        // Started before its relay: "Connecting…" until the relay comes up and lets it in.
        int port = FreePort();
        // Both engines point at a free port where nothing listens yet.
        var owner = NewEngine("Ann", RelayUrlAt(port));
        var ben = NewEngine("Ben", RelayUrlAt(port));
        // A link on the owner's own command line is added once the engine is in.
        var host = new EngineHost(owner, ben.MyContactLink);
        var vm = new MainViewModel(host);
        var start = vm.InitializeAsync();
        // For 1.5 s no relay exists, so the pill still reads "Connecting…". After StartRelay,
        // InitializeAsync is allowed up to 30 s to finish.
        await Task.Delay(1500);
        Assert.Equal("Connecting…", vm.ConnectionPill);
        StartRelay(port);
        await start.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Online", vm.ConnectionPill);
        // Ben's link, passed to the host, is added once the owner is in.
        Assert.Single(owner.Contacts);
        await ben.StartAsync();
        // Ben starts later and sees Ann's pending request, which shows the owner really sent it.
        Assert.True(await Until(() => ben.PendingRequests.Any(p => p.Name == "Ann")));
        var cy = NewEngine("Cy");
        Assert.Equal(EngineHost.LinkResult.Added, host.AddOrForwardLink(cy.MyContactLink));
        Assert.Equal(EngineHost.LinkResult.Invalid, host.AddOrForwardLink("https://example.invalid/"));

        // A host with no engine does not own a connection. It rejects text that is not a link as
        // Invalid and reports a valid link Unavailable while no primary instance listens.
        var companion = new EngineHost(null);
        Assert.False(companion.OwnsConnection);
        Assert.Equal(EngineHost.LinkResult.Invalid, companion.AddOrForwardLink("hello"));
        Assert.Equal(EngineHost.LinkResult.Unavailable, companion.AddOrForwardLink(ben.MyContactLink));

        // Once this process holds the primary SingleInstance and runs its server, the companion
        // forwards the link, and it arrives unchanged.
        using var primary = SingleInstance.Acquire();
        Assert.True(primary.IsPrimary);
        var received = new TaskCompletionSource<string>();
        primary.StartServer(link => received.TrySetResult(link), CancellationToken.None);
        Assert.Equal(EngineHost.LinkResult.Forwarded, companion.AddOrForwardLink(ben.MyContactLink));
        Assert.Equal(ben.MyContactLink, await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
