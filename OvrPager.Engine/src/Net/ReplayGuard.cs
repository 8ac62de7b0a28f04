using System.Text.Json;

namespace OvrPager.Engine.Net;

/// <summary>
/// Replay / stale-message guard for signed ratchet message envelopes.
/// Tracks seen <c>msgId</c> values in a bounded,
/// JSON-persisted cache and rejects anything outside the freshness window
/// (and anything already seen).
/// </summary>
/// <remarks>
/// Thread-safe (single lock). The persisted cache holds only message ids and
/// timestamps.
/// </remarks>
internal sealed class ReplayGuard
{
    /// <summary>
    /// Bounds ts from above: with now = 1,000,000, any ts above 1,300,000 is rejected.
    /// </summary>
    private const long FutureSkewMs = 5 * 60 * 1000; // reject ts > now + 5 min
    /// <summary>
    /// The past window must not be longer than MaxAgeMs. Otherwise a pruned id could still pass the
    /// age check and be accepted again.
    /// </summary>
    private const long MaxPastAgeMs = 10 * 60 * 1000;
    private const long MaxAgeMs = 10 * 60 * 1000;
    /// <summary>
    /// A hard cap keeps memory use and the per-message file rewrite bounded even under a flood of
    /// fresh ids.
    /// </summary>
    private const int MaxEntries = 8192;

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    private readonly object _sync = new();
    private readonly string _path;
    private readonly Dictionary<string, long> _seen = new(StringComparer.Ordinal); // msgId → ts

    public ReplayGuard(string? path = null)
    {
        _path = path ?? DefaultPath;
        Load();
    }

    /// <summary>Default path under <c>%APPDATA%\OvrPager</c>.</summary>
    public static string DefaultPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvrPager");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "seen-messages.json");
        }
    }

    /// <summary>
    /// Returns true iff the message is fresh and not yet seen; on acceptance
    /// the id is recorded (and persisted). Stale/duplicate messages return
    /// <c>false</c>.
    /// </summary>
    public bool IsFresh(string msgId, long ts, long nowMs)
    {
        if (ts > nowMs + FutureSkewMs) return false;  // future-dated beyond skew
        if (ts < nowMs - MaxPastAgeMs) return false;  // too old
        // An empty id skips dedupe entirely, so such messages are limited only by the time window.
        if (string.IsNullOrEmpty(msgId)) return true; // no id to dedupe; freshness already checked

        lock (_sync)
        {
            if (_seen.ContainsKey(msgId)) return false; // replay
            // Recorded before pruning; when the cache is full, a new id with an old ts can be
            // evicted at once.
            _seen[msgId] = ts;
            Prune(nowMs);
            // The whole cache is rewritten to disk on every accepted message.
            Save();
            return true;
        }
    }

    /// <summary>Drop expired ids and cap the cache size (oldest first).</summary>
    private void Prune(long nowMs)
    {
        // drop anything older than the max age window
        foreach (var key in _seen.Where(kv => kv.Value < nowMs - MaxAgeMs).Select(kv => kv.Key).ToList())
            _seen.Remove(key);

        if (_seen.Count <= MaxEntries) return;

        // cap: keep the most recent MaxEntries
        foreach (var key in _seen.OrderBy(kv => kv.Value).Take(_seen.Count - MaxEntries).Select(kv => kv.Key).ToList())
            _seen.Remove(key);
    }

    private void Load()
    {
        lock (_sync)
        {
            _seen.Clear();
            if (!File.Exists(_path)) return;
            try
            {
                var json = File.ReadAllText(_path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, long>>(json, Opts);
                if (dict is not null)
                {
                    var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    foreach (var (k, v) in dict)
                        if (v >= nowMs - MaxAgeMs) _seen[k] = v; // restore only fresh ids
                }
            }
            catch
            {
                _seen.Clear(); // corrupt cache → start empty
            }
        }
    }

    private void Save()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_seen, Opts));
        }
        catch
        {
            // best-effort persistence; in-memory guard still functions
        }
    }
}
