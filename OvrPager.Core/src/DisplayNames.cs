using System.Globalization;
using System.Text;

namespace OvrPager.Core;

public static class DisplayNames
{
    public const int MaxLength = 32;

    /// <summary>
    /// A peer's name as it may be shown: control and format characters (bidi overrides included)
    /// removed, runs of white space made one space, trimmed, and cut to <see cref="MaxLength"/>.
    /// </summary>
    public static string Sanitize(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var sb = new StringBuilder(name.Length);
        foreach (char ch in name)
        {
            var cat = char.GetUnicodeCategory(ch);
            if (char.IsWhiteSpace(ch)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); }
            else if (cat is not (UnicodeCategory.Control or UnicodeCategory.Format)) sb.Append(ch);
        }
        var s = sb.ToString().Trim();
        if (s.Length > MaxLength) s = s[..MaxLength].TrimEnd();
        // Never end on half a surrogate pair.
        if (s.Length > 0 && char.IsHighSurrogate(s[^1])) s = s[..^1];
        return s;
    }
}
