/*
 * Maps a presence value to one of two shared brushes. Anything but a boxed true, null included,
 * gives the offline brush.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace OvrPager.Desktop.ViewModels;

/// <summary>A tile's presence lamp: green when online, grey otherwise.</summary>
public sealed class PresenceBrushConverter : IValueConverter
{
    public static readonly PresenceBrushConverter Instance = new();
    private static readonly IBrush OnlineBrush = new SolidColorBrush(Color.Parse("#4DE06C"));
    private static readonly IBrush OfflineBrush = new SolidColorBrush(Color.Parse("#565274"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? OnlineBrush : OfflineBrush;

    /// <summary>
    /// Converting back throws, so this converter only works in one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
