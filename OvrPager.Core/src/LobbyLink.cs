/*
 * Builds and parses lobby links. Build always includes the escaped id and adds the name and short
 * code only when they are not blank. TryParse only requires the host text somewhere in the input
 * and a query string with a non-blank id.
 */
namespace OvrPager.Core;

/// <summary>Shareable lobby deep link: <c>ovrpager://lobby?id=&lt;LobbyId&gt;&amp;n=&lt;name&gt;&amp;c=&lt;short&gt;</c>.</summary>
public static class LobbyLink
{
    public const string Host = "lobby";

    public static string Build(string lobbyId, string lobbyName, string shortCode)
    {
        string link = $"ovrpager://{Host}?id={Uri.EscapeDataString(lobbyId)}";
        if (!string.IsNullOrWhiteSpace(lobbyName)) link += "&n=" + Uri.EscapeDataString(lobbyName);
        if (!string.IsNullOrWhiteSpace(shortCode)) link += "&c=" + Uri.EscapeDataString(shortCode);
        return link;
    }

    public static bool TryParse(string input, out string lobbyId, out string lobbyName, out string shortCode)
    {
        lobbyId = lobbyName = shortCode = "";
        if (string.IsNullOrWhiteSpace(input)) return false;
        string s = input.Trim();
        if (s.IndexOf(Host, StringComparison.OrdinalIgnoreCase) < 0) return false;
        int q = s.IndexOf('?');
        if (q < 0) return false;
        string? id = null, n = null, c = null;
        // Parts without '=' and unknown keys are skipped, and a repeated key keeps its last value.
        foreach (string part in s[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            if (eq < 0) continue;
            string key = part[..eq];
            string val = Uri.UnescapeDataString(part[(eq + 1)..]);
            switch (key)
            {
                case "id": id = val; break;
                case "n": n = val; break;
                case "c": c = val; break;
            }
        }
        if (string.IsNullOrWhiteSpace(id)) return false;
        lobbyId = id;
        lobbyName = n ?? "";
        shortCode = c ?? "";
        return true;
    }
}
