/*
 * Keeps three per-device on/off settings, a list of pending inbound requests and a set of blocked
 * base64 public keys, all guarded by one lock and each stored in its own JSON file. The
 * constructor resolves the three paths and loads every file once. After that, each mutator changes
 * memory first and then rewrites only the affected file, ignoring write errors. Blocking is a hard
 * gate: a blocked key is removed from pending, refused by AddOrUpdatePending and filtered out when
 * pending is loaded.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OvrPager.Core;

namespace OvrPager.Engine.Contacts;

/// <summary>
/// The user's gate: pending inbound contact requests and the block list.
/// The relay only delivers discovery envelopes; what becomes a real contact
/// requires the recipient to approve here (consent-first). Persisted under
/// <c>%APPDATA%\OvrPager\</c> as <c>pending.json</c> (pending),
/// <c>blocked.json</c> (block list) and <c>consent.json</c> (settings).
/// </summary>
internal sealed class ConsentStore
{
    /// <summary>
    /// One options object serves all three files; WhenWritingNull drops a null FirstSeen from
    /// pending.json, and Load then falls back to the current time.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    private readonly string _pendingPath;
    private readonly string _blockedPath;
    private readonly string _settingsPath;
    private bool _contactsOnly; // the ContactsOnly policy
    private bool _duckOnPage;   // page-ducking toggle.
    private bool _doNotDisturb; // presence/DND — this DEVICE.

    private sealed class SettingsDto
    {
        [JsonPropertyName("contactsOnly")] public bool ContactsOnly { get; set; }
        [JsonPropertyName("duckOnPage")] public bool DuckOnPage { get; set; }
        [JsonPropertyName("doNotDisturb")] public bool DoNotDisturb { get; set; }
    }

    /// <summary>
    /// Every Save method is called only while this lock is held, so file writes happen in the same
    /// order as the in-memory changes they record.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<PendingRequest> _pending = new();
    /// <summary>
    /// Ordinal comparison means blocked keys must match the base64 text exactly, letter case
    /// included.
    /// </summary>
    private readonly HashSet<string> _blocked = new(StringComparer.Ordinal);

    /// <summary>
    /// Null arguments fall back to files in the roaming app-data folder, and that folder is created
    /// even when all three paths are supplied. Load runs last, after every path field is set.
    /// </summary>
    public ConsentStore(string? pendingPath = null, string? blockedPath = null, string? settingsPath = null)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvrPager");
        Directory.CreateDirectory(dir);
        _pendingPath = pendingPath ?? Path.Combine(dir, "pending.json");
        _blockedPath = blockedPath ?? Path.Combine(dir, "blocked.json");
        _settingsPath = settingsPath ?? Path.Combine(dir, "consent.json");
        Load();
    }

    public bool IsBlocked(string publicKeyB64)
    {
        lock (_sync) return _blocked.Contains(publicKeyB64);
    }

    public bool ContactsOnly { get { lock (_sync) return _contactsOnly; } }

    /// <summary>
    /// Like the other two setters, this returns false and writes nothing when the value is
    /// unchanged; otherwise it stores the value, saves it and returns true.
    /// </summary>
    public bool SetContactsOnly(bool value)
    {
        lock (_sync) { if (_contactsOnly == value) return false; _contactsOnly = value; SaveSettings(); return true; }
    }

    // Page-ducking is OFF by default (user-declared requirement),
    // independent of Contacts-only — they never infer each other.
    public bool DuckOnPage { get { lock (_sync) return _duckOnPage; } }

    public bool SetDuckOnPage(bool value)
    {
        lock (_sync) { if (_duckOnPage == value) return false; _duckOnPage = value; SaveSettings(); return true; }
    }

    /// <summary>
    /// Do Not Disturb / appear-offline — presence cloaking. PER-DEVICE:
    /// each device of my identity decides independently, and this device
    /// delegates presence to the relay claim so my other devices are unaffected.
    /// OFF by default; independent of Contacts-only and Page Ducking.
    /// </summary>
    public bool DoNotDisturb { get { lock (_sync) return _doNotDisturb; } }

    public bool SetDoNotDisturb(bool value)
    {
        lock (_sync) { if (_doNotDisturb == value) return false; _doNotDisturb = value; SaveSettings(); return true; }
    }

    public IReadOnlyList<PendingRequest> SnapshotPending()
    {
        lock (_sync) return _pending.ToList();
    }

    /// <summary>Track an inbound request as pending. Returns true if a NEW pending entry was added.</summary>
    public bool AddOrUpdatePending(byte[] publicKey, string? sanitizedName, string kind)
    {
        // Converting to base64 puts the key in the same form that IsBlocked, RemovePending and
        // Block take as input.
        var b64 = Convert.ToBase64String(publicKey);
        lock (_sync)
        {
            if (_blocked.Contains(b64)) return false; // hard gate
            var existing = _pending.FirstOrDefault(p => p.PublicKeyB64 == b64);
            if (existing is not null)
            {
                var changed = false;
                // An existing entry only ever gains a new non-blank name or moves up to "voice",
                // and is never moved back down. Example: the entry is "contact-req", the incoming
                // kind is "voice" and the name is unchanged; Kind becomes "voice", the file is
                // saved and the method returns true.
                if (!string.IsNullOrWhiteSpace(sanitizedName) && existing.Name != sanitizedName)
                {
                    existing.Name = sanitizedName!;
                    changed = true;
                }
                if (existing.Kind != "voice" && kind == "voice")
                {
                    existing.Kind = "voice";
                    changed = true;
                }
                if (changed) SavePending();
                return changed;
            }
            // A blank name falls back to "Friend". Kind is stored as given here, but Load turns
            // anything other than "voice" into "contact-req".
            _pending.Add(new PendingRequest { Name = string.IsNullOrWhiteSpace(sanitizedName) ? "Friend" : sanitizedName!, PublicKey = publicKey, Kind = kind });
            SavePending();
            return true;
        }
    }

    public bool RemovePending(string publicKeyB64)
    {
        lock (_sync)
        {
            // Every entry with this key is removed, and the file is rewritten only if at least one
            // was found.
            var n = _pending.RemoveAll(p => p.PublicKeyB64 == publicKeyB64);
            if (n > 0) { SavePending(); return true; }
            return false;
        }
    }

    public bool Block(string publicKeyB64)
    {
        lock (_sync)
        {
            // The result is true if the key was newly blocked or a pending entry was removed. If
            // the key was already blocked and nothing was pending for it, the method returns false
            // and writes nothing.
            var changed = _blocked.Add(publicKeyB64);
            var removedPending = _pending.RemoveAll(p => p.PublicKeyB64 == publicKeyB64);
            if (removedPending > 0) changed = true; // also clear the pending entry
            if (changed) { SaveBlocked(); SavePending(); }
            return changed;
        }
    }

    // --- Persistence ----------------------------------------------------

    private void Load()
    {
        lock (_sync)
        {
            try
            {
                // Each file is read inside its own try, so a corrupt file only resets its own
                // state; here the flags simply stay false.
                if (File.Exists(_settingsPath))
                {
                    var dto = JsonSerializer.Deserialize<SettingsDto>(File.ReadAllText(_settingsPath), Opts);
                    if (dto is not null) { _contactsOnly = dto.ContactsOnly; _duckOnPage = dto.DuckOnPage; _doNotDisturb = dto.DoNotDisturb; }
                }
            }
            catch { /* fresh-install defaults on any corrupt file */ }

            // The block list is loaded before pending so the pending loop can skip blocked keys.
            try
            {
                if (File.Exists(_blockedPath))
                {
                    var raw = File.ReadAllText(_blockedPath);
                    var list = JsonSerializer.Deserialize<List<string>>(raw, Opts);
                    if (list is not null) foreach (var k in list) _blocked.Add(k);
                }
            }
            catch { /* fresh-install defaults */ }

            // Any exception thrown partway through this file clears every entry already added from
            // it, leaving pending empty.
            try
            {
                if (File.Exists(_pendingPath))
                {
                    var raw = File.ReadAllText(_pendingPath);
                    var list = JsonSerializer.Deserialize<List<PendingDto>>(raw, Opts);
                    if (list is not null)
                        foreach (var d in list)
                        {
                            byte[] pk;
                            // An entry with invalid base64 is skipped on its own, and the rest of
                            // the file still loads.
                            try { pk = Convert.FromBase64String(d.PublicKeyB64); }
                            catch { continue; }
                            // Only 32-byte keys are kept. Names are sanitized again, any kind
                            // other than "voice" becomes "contact-req", and a missing FirstSeen
                            // becomes the time of loading.
                            if (pk.Length == 32 && !_blocked.Contains(d.PublicKeyB64))
                                _pending.Add(new PendingRequest
                                {
                                    Name = DisplayNames.Sanitize(d.Name),
                                    PublicKey = pk,
                                    Kind = d.Kind == "voice" ? "voice" : "contact-req",
                                    FirstSeen = d.FirstSeen ?? DateTimeOffset.UtcNow,
                                });
                        }
                }
            }
            catch { _pending.Clear(); /* fresh-install defaults */ }
        }
    }

    private sealed class PendingDto
    {
        [JsonPropertyName("firstSeen")] public DateTimeOffset? FirstSeen { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("publicKey")] public string PublicKeyB64 { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "contact-req";
    }

    private void SavePending()
    {
        // The whole list is rewritten each time, not appended to.
        var dtos = _pending.Select(p => new PendingDto { Name = p.Name, PublicKeyB64 = p.PublicKeyB64, Kind = p.Kind, FirstSeen = p.FirstSeen }).ToList();
        try { File.WriteAllText(_pendingPath, JsonSerializer.Serialize(dtos, Opts)); }
        catch { /* best-effort persistence; in-memory state remains authoritative */ }
    }

    private void SaveBlocked()
    {
        // The set has no defined order, so the order of keys in the file carries no meaning.
        try { File.WriteAllText(_blockedPath, JsonSerializer.Serialize(_blocked.ToList(), Opts)); }
        catch { /* ignore */ }
    }

    private void SaveSettings()
    {
        // All three flags are written together, so each setter also saves the current values of
        // the other two.
        try { File.WriteAllText(_settingsPath, JsonSerializer.Serialize(new SettingsDto { ContactsOnly = _contactsOnly, DuckOnPage = _duckOnPage, DoNotDisturb = _doNotDisturb }, Opts)); }
        catch { /* ignore */ }
    }
}
