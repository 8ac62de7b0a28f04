using Avalonia.Media;

namespace OvrPager.Desktop.ViewModels;

/// <summary>The initials and colour shown for someone without a photo.</summary>
public static class Avatars
{
    private static readonly IBrush[] Palette =
        new[] { "#FF455E", "#4DE06C", "#5CC8FF", "#FFCB3D", "#B07AC8", "#FFB23D", "#FF6FB5", "#187A33" }
            .Select(c => (IBrush)new SolidColorBrush(Color.Parse(c))).ToArray();

    /// <summary>Up to two letters: the first of the first two words ("Ann Lee" gives "AL").</summary>
    public static string InitialsFor(string name)
    {
        var words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "?";
        return string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }

    /// <summary>A colour picked from the key, so it stays the same whatever the name.</summary>
    public static IBrush BrushFor(byte[] publicKey)
    {
        int sum = 0;
        foreach (byte b in publicKey ?? Array.Empty<byte>()) sum = sum * 31 + b;
        return Palette[(sum & int.MaxValue) % Palette.Length];
    }
}
