/*
 * Pressing the round tile ORs the int in its Tag into the view model's shared BtnMask, and
 * releasing it or losing pointer capture clears that bit again. After each change the handler
 * sends twice the whole mask as the axis value on channel 1. Each handler does nothing unless the
 * sender is a Border with an int Tag and the DataContext is a MainViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using OvrPager.Desktop.ViewModels;

namespace OvrPager.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The DataContext must be set here, because every tile handler type-checks it and
        // otherwise skips both the mask update and the send.
        DataContext = new MainViewModel();
        // Suppress any stray focus ring on mouse-down across ALL tiles. This window-level
        // handler fires for every pointer-press regardless of the element hit.
        AddHandler(InputElement.PointerPressedEvent, (_, _) => FocusManager?.ClearFocus(), RoutingStrategies.Tunnel);
    }

    // Bind-on-press relay, keyboard-free. Press sets this tile's bit, release and
    // capture loss clear it; each change is sent through the view model's move path.
    private void Tile_PointerPressed(object? s, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Bit-pack ALL buttons (grip/index/system) as ONE axis on channel 1; the value sent
        // is (byte)(2*mask). Set the bit on press, clear only that exact bit on release.

        if (s is Border b && b.Tag is int bit && this.DataContext is MainViewModel vm)
        {
            vm.BtnMask |= bit;   // OR this button's bit (grip2/index4/trigger8/system16)
            // Example: with tags 2 and 4 held together, the mask is 6 and the value sent is 12.
            vm.SendAxisMove(1, (byte)(2 * vm.BtnMask));
        }
    }
    private void Tile_PointerReleased(object? s, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (s is Border b && b.Tag is int bit && this.DataContext is MainViewModel vm)
        {
            // Any other buttons still held keep their bits, so releasing 2 while 4 is held sends
            // 8.
            vm.BtnMask &= ~bit;   // clear only this button's bit
            vm.SendAxisMove(1, (byte)(2 * vm.BtnMask));
        }
    }
    /// <summary>
    /// This clears the bit when the tile loses capture, so the bit does not stay set when no
    /// release arrives. Clearing an already-clear bit leaves the mask unchanged, so if both
    /// handlers run, the same value is just sent again.
    /// </summary>
    private void Tile_PointerCaptureLost(object? s, Avalonia.Input.PointerCaptureLostEventArgs e)
    {
        if (s is Border b && b.Tag is int bit && this.DataContext is MainViewModel vm)
        {
            vm.BtnMask &= ~bit;   // clear only this button's bit
            vm.SendAxisMove(1, (byte)(2 * vm.BtnMask));
        }
    }
}
