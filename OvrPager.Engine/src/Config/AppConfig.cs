using System.Text.Json;
using System.Text.Json.Serialization;

namespace OvrPager.Engine.Config;

/// <summary>
/// User-visible configuration: which relay to talk to and the display name shown to contacts.
/// Identity lives in its own file (<see cref="OvrPager.Core.Identity"/>) and is never reachable
/// from this class — config is the *profile* arguments, identity is your soul, and the two
/// should never travel together.
/// Persisted as JSON to the app data folder so it survives updating the exe.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// Nulls are left out, so an unset OutputDevice is simply absent from the file and reads back
    /// as null.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>WebSocket URL of a relay (trailing path may be "/" or "/ws").</summary>
    [JsonPropertyName("relayUrl")]
    public string RelayUrl { get; set; } = "ws://localhost:8080/ws";

    /// <summary>How other people see you in chat. Cosmetic only — identity is the key.</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = System.Environment.UserName;

    /// <summary>Playback device name; null means the OS default.</summary>
    [JsonPropertyName("outputDevice")]
    public string? OutputDevice { get; set; }

    /// <summary>The file's relay URL while an override replaces it; Save writes this one.</summary>
    private string? _fileRelayUrl;

    public static string DefaultPath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvrPager");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "config.json");
        }
    }

    /// <summary>Loads config from disk, returning defaults if the file is missing or corrupt.</summary>
    public static AppConfig LoadOrCreate(string? path = null)
    {
        path ??= DefaultPath;
        // A file that exists but fails to parse falls through to the defaults, and those defaults
        // are then saved over it.
        if (File.Exists(path))
        {
            try
            {
                string json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<AppConfig>(json, Opts);
                if (cfg is not null)
                {
                    // Blank values from hand-edited files are repaired in memory only; the file
                    // keeps them until the next Save.
                    if (string.IsNullOrWhiteSpace(cfg.RelayUrl)) cfg.RelayUrl = "ws://localhost:8080/ws";
                    if (string.IsNullOrWhiteSpace(cfg.DisplayName)) cfg.DisplayName = Environment.UserName;
                    // The override is applied after loading and is never written back.
                    ApplyRelayOverride(cfg);
                    return cfg;
                }
            }
            catch { /* fall through to defaults */ }
        }
        var fresh = new AppConfig();
        fresh.Save(path);
        ApplyRelayOverride(fresh);
        return fresh;
    }

    /// <summary>
    /// Lets a release pin the relay without touching the user's config: if a <c>relay.url</c> file sits
    /// beside the app, it supplies the relay. Deliberately NOT persisted — the bundled relay still works
    /// when the user later goes back to localhost, and a new release re-pins it. This is what keeps CD
    /// builds pointing at the relay server once one is deployed.
    /// </summary>
    private static void ApplyRelayOverride(AppConfig cfg)
    {
        // An explicit environment override wins.
        string? env = Environment.GetEnvironmentVariable("OVRPAGER_RELAY");
        // The environment variable takes precedence over the relay.url file, and the file is not
        // read at all when the variable is set.
        if (!string.IsNullOrWhiteSpace(env)) { cfg._fileRelayUrl = cfg.RelayUrl; cfg.RelayUrl = env.Trim(); return; }
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "relay.url");
            if (File.Exists(path))
            {
                string url = File.ReadAllText(path).Trim();
                // An empty or whitespace-only override file leaves the configured relay as it is.
                if (!string.IsNullOrWhiteSpace(url)) { cfg._fileRelayUrl = cfg.RelayUrl; cfg.RelayUrl = url; }
            }
        }
        catch { /* never let an override file break startup */ }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        var onDisk = (AppConfig)MemberwiseClone();
        if (_fileRelayUrl is not null) onDisk.RelayUrl = _fileRelayUrl;
        File.WriteAllText(path, JsonSerializer.Serialize(onDisk, Opts));
    }
}
