/*
 * Turns space-bar, contact-tile and channel-tile gestures into begin, end and cancel talk calls on
 * the view model, and on load gives that view model delegates for clipboard text and single-file
 * pickers. Each press handler stores a tick count. The matching release handler commits only if
 * the pointer is still over the tile and the hold reached MinHoldMs; otherwise it cancels. Losing
 * pointer capture always cancels. Every call goes through Vm, so nothing happens unless the
 * DataContext is a MainViewModel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using OvrPager.Desktop.ViewModels;

namespace OvrPager.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by the first space KeyDown and cleared on KeyUp. It keeps auto-repeated KeyDown events
    /// from calling BeginTalk again, and it lets KeyUp end only a talk this window started.
    /// </summary>
    private bool _spaceDown;

    // A press shorter than this counts as a tap, and a tap is cancelled rather than sent.
    private const int MinHoldMs = 300;
    /// <summary>
    /// Set from Environment.TickCount64 in milliseconds. For example, a press at 10,000 and a
    /// release at 10,250 gives a 250 ms hold, which is under 300, so the message is cancelled.
    /// </summary>
    private long _tilePressTicks;
    /// <summary>
    /// Kept apart from the contact stamp and refreshed on every channel press, even on inactive
    /// tiles.
    /// </summary>
    private long _channelPressTicks;

    public MainWindow()
    {
        InitializeComponent();
        // The request cards (MainWindow.RequestCards.cs) and the channel tiles
        // (MainWindow.ChannelTiles.cs) are built in code.
        RequestsList.ItemsPanel = new FuncTemplate<Panel?>(BuildRequestGridPanel);
        RequestsList.ItemTemplate = new FuncDataTemplate<PendingRequestViewModel>((_, _) => BuildRequestCard());
        var root = new RootProvider(this);
        ChannelsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ChannelTemplates.BuildChannelGridPanel(root));
        ChannelsList.ItemTemplate = new FuncDataTemplate<LobbyViewModel>((_, _) => (Control)ChannelTemplates.BuildChannelTile(root));
        // Tunnel routing lets the window see keys before the focused control does, and marking
        // space handled keeps it from going on to that control.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // The delegates are installed only if a MainViewModel is already the DataContext at load.
        if (Vm is not { } vm)
            return;

        // File and clipboard glue lives here because it is inherently window-scoped.
        vm.CopyToClipboard = async text =>
        {
            // With no clipboard available, copying quietly does nothing.
            if (Clipboard is { } cb)
                await cb.SetTextAsync(text);
        };
        vm.PickBackupFile = async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose your OVR Pager backup",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("OVR Pager backup") { Patterns = ["*.ovrpbk"] },
                    new FilePickerFileType("All files") { Patterns = ["*"] },
                ],
            });
            // A cancelled picker returns an empty list, which gives null here; TryGetLocalPath
            // also returns null for items that have no local path.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        };
        vm.PickAvatarFile = async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a profile photo",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Images")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif"],
                    },
                    new FilePickerFileType("All files") { Patterns = ["*"] },
                ],
            });
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        };
    }

    private static ContactViewModel? TileVm(object? sender) =>
        ((sender as Control)?.DataContext) as ContactViewModel;

    private void Tile_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var contact = TileVm(sender);
        if (contact is null)
            return;

        // The stamp is taken only for tiles bound to a contact, the same case in which talking
        // begins.
        _tilePressTicks = Environment.TickCount64;
        Vm?.BeginTalkTo(contact);
    }

    private void Tile_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control tile || TileVm(sender) is not { } contact)
            return;

        // Releasing outside the tile is a cancelled press, never a send.
        var pos = e.GetPosition(tile);
        // The bounds test uses the tile's own coordinates and is inclusive. On a tile 120 wide, a
        // release at X = 130 is outside and cancels.
        var over = pos.X >= 0 && pos.Y >= 0 &&
                   pos.X <= tile.Bounds.Width && pos.Y <= tile.Bounds.Height;

        // Hold-to-talk only counts once the press looks deliberate; a quick tap is cancelled.
        var held = Environment.TickCount64 - _tilePressTicks;
        if (over && held >= MinHoldMs)
            Vm?.EndTalkTo(contact);
        else
            Vm?.CancelTalk();
    }

    /// <summary>
    /// Capture loss cancels whatever the elapsed time.
    /// </summary>
    private void Tile_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) =>
        Vm?.CancelTalk();

    private static LobbyViewModel? ChannelVm(object? sender) =>
        ((sender as Control)?.DataContext) as LobbyViewModel;

    private void Channel_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _channelPressTicks = Environment.TickCount64;

        // Only the active channel (or a tile without a lobby) starts talking on press.
        var lobby = ChannelVm(sender);
        // An inactive lobby starts nothing on press; its release handler decides what to do
        // instead.
        if (lobby is null || lobby.IsActive)
            Vm?.BeginChannelTalk();
    }

    private void Channel_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Control tile)
        {
            // With no tile to test bounds against, the release is treated as cancelled.
            Vm?.CancelChannelTalk();
            return;
        }

        // Releasing outside the tile is a cancelled press, never a send.
        var pos = e.GetPosition(tile);
        var over = pos.X >= 0 && pos.Y >= 0 &&
                   pos.X <= tile.Bounds.Width && pos.Y <= tile.Bounds.Height;

        // An inactive channel tile never talks; releasing over it switches to that lobby.
        if (ChannelVm(sender) is { IsActive: false } lobby)
        {
            Vm?.CancelChannelTalk();
            // The hold time is not checked here, so even a quick tap switches lobbies.
            if (over)
                Vm?.SwitchLobbyFromTile(lobby);
            return;
        }

        var held = Environment.TickCount64 - _channelPressTicks;
        if (over && held >= MinHoldMs)
            Vm?.EndChannelTalk();
        else
            Vm?.CancelChannelTalk();
    }

    private void Channel_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) =>
        Vm?.CancelChannelTalk();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // While a TextBox has focus, space goes to the text and _spaceDown stays false, so the
        // matching KeyUp ends nothing.
        if (e.Key != Key.Space || _spaceDown || IsTextInputFocused())
            return;

        _spaceDown = true;
        Vm?.BeginTalk();
        e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Space || !_spaceDown)
            return;

        _spaceDown = false;
        Vm?.EndTalk();
        e.Handled = true;
    }

    private bool IsTextInputFocused() => FocusManager?.GetFocusedElement() is TextBox;

    /// <summary>Hands this window to the channel tile builders as their root object.</summary>
    private sealed class RootProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
