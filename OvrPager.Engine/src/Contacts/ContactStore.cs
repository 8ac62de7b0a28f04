/*
 * Keeps contacts in memory, loaded once from a JSON file in the constructor and rewritten in full
 * after mutations. Each contact is identified by the base64 text of its public key, so lookup,
 * removal, renaming and avatar updates all compare that string. Every access to the list goes
 * through one lock, and Save only runs while a mutation holds it. At load, entries whose key is
 * missing, malformed or not 32 bytes long are dropped, and a file that fails to parse leaves the
 * store empty.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OvrPager.Core;

namespace OvrPager.Engine.Contacts;

/// <summary>
/// JSON-backed contact book, persisted next to the config. Contact IDs
/// on the wire ARE the base64(publicKey) strings; this store just maps names.
/// </summary>
internal sealed class ContactStore
{
    // --- DTO keeps the on-disk format stable regardless of Core model shape. ---
    private sealed class ContactDto
    {
        [JsonPropertyName("name")]      public string Name { get; set; } = "";
        [JsonPropertyName("publicKey")] public string PublicKeyB64 { get; set; } = "";
        [JsonPropertyName("added")]     public DateTimeOffset? Added { get; set; }
        [JsonPropertyName("avatar")]    public byte[]? Avatar { get; set; }
    }

    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _path;
    private readonly object _sync = new();
    private readonly List<Contact> _contacts = new();

    public ContactStore(string? path = null)
    {
        _path = path ?? DefaultPath;
        Load();
    }

    public static string DefaultPath
    {
        get
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvrPager");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "contacts.json");
        }
    }

    public IReadOnlyList<Contact> Snapshot()
    {
        // Returns a copy of the list so callers can enumerate without holding the lock, but the
        // Contact objects are shared and a later rename or avatar change shows through.
        lock (_sync) return _contacts.ToList();
    }

    // ------------------------------------------------------------------------------------
    // Persistence.
    // ------------------------------------------------------------------------------------
    private void Load()
    {
        lock (_sync)
        {
            _contacts.Clear();
            if (!File.Exists(_path)) return;
            // Any parse failure also clears entries already added from the file, so a bad file
            // yields an empty store rather than a partial one.
            try
            {
                var list = JsonSerializer.Deserialize<List<ContactDto>>(File.ReadAllText(_path), Opts);
                if (list is null) return;
                foreach (var dto in list)
                {
                    byte[]? pk = TryDecode(dto.PublicKeyB64);
                    // A 32-byte key is 44 base64 characters; shorter, longer or undecodable keys
                    // skip only that entry.
                    if (pk is null || pk.Length != 32) continue;
                    // A blank name becomes "Friend" and a missing added time takes the load time,
                    // which reaches disk only at the next Save.
                    _contacts.Add(new Contact
                    {
                        Name = string.IsNullOrWhiteSpace(dto.Name) ? "Friend" : dto.Name,
                        PublicKey = pk,
                        Added = dto.Added ?? DateTimeOffset.UtcNow,
                        Avatar = dto.Avatar,
                    });
                }
            }
            catch
            {
                // Corrupt file — start fresh rather than crashing the app.
                _contacts.Clear();
            }
        }
    }

    private void Save()
    {
        // Reads _contacts without locking, so it relies on the caller holding _sync; a write
        // exception reaches the mutation's caller after the in-memory change is already made.
        var dtos = _contacts.Select(c => new ContactDto
        {
            Name = c.Name,
            PublicKeyB64 = c.PublicKeyB64,
            Added = c.Added,
            Avatar = c.Avatar,
        }).ToList();
        File.WriteAllText(_path, JsonSerializer.Serialize(dtos, Opts));
    }

    // ------------------------------------------------------------------------------------
    // Mutations (all thread-safe, all persist immediately).
    // ------------------------------------------------------------------------------------

    /// <summary>Adds a contact, or updates the name if the key is already known. Returns the contact.</summary>
    public Contact AddOrUpdate(string name, byte[] publicKey, out bool changed)
    {
        lock (_sync)
        {
            // Matching is on the base64 text, so the same key bytes always hit the same entry.
            string id = Convert.ToBase64String(publicKey);
            var existing = _contacts.FirstOrDefault(c => c.PublicKeyB64 == id);
            changed = false;
            if (existing is not null)
            {
                // A blank name never overwrites an existing one, and an identical name leaves
                // changed false and skips the write.
                if (!string.IsNullOrWhiteSpace(name) && existing.Name != name)
                {
                    existing.Name = name;
                    changed = true;
                    Save();
                }
                return existing;
            }
            var contact = new Contact
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Friend" : name,
                PublicKey = publicKey
            };
            _contacts.Add(contact);
            changed = true;
            Save();
            return contact;
        }
    }

    public bool Remove(string publicKeyB64)
    {
        lock (_sync)
        {
            // Removes every entry with this key, including duplicates that a hand-edited file may
            // have loaded, and rewrites the file only when at least one was removed.
            int removed = _contacts.RemoveAll(c => c.PublicKeyB64 == publicKeyB64);
            if (removed > 0) Save();
            return removed > 0;
        }
    }

    /// <summary>
    /// Stores the avatar a contact shared with us. Returns true when it actually changed (so the caller
    /// can notify the UI only on a real change).
    /// </summary>
    public bool SetAvatar(string publicKeyB64, byte[]? avatar)
    {
        lock (_sync)
        {
            var contact = _contacts.FirstOrDefault(c => c.PublicKeyB64 == publicKeyB64);
            if (contact is null) return false;
            // Null to null, or byte-for-byte equal arrays, count as no change and skip the write;
            // null against non-null counts as a change.
            if (contact.Avatar is null && avatar is null) return false;
            if (contact.Avatar is not null && avatar is not null && contact.Avatar.AsSpan().SequenceEqual(avatar)) return false;
            contact.Avatar = avatar;
            Save();
            return true;
        }
    }

    public bool Rename(string publicKeyB64, string newName)
    {
        lock (_sync)
        {
            // Unlike AddOrUpdate, the new name is taken as given, blank included, and the file is
            // rewritten even if the name is unchanged.
            var contact = _contacts.FirstOrDefault(c => c.PublicKeyB64 == publicKeyB64);
            if (contact is null) return false;
            contact.Name = newName;
            Save();
            return true;
        }
    }

    public Contact? FindByPublicKey(string publicKeyB64)
    {
        lock (_sync) return _contacts.FirstOrDefault(c => c.PublicKeyB64 == publicKeyB64);
    }

    private static byte[]? TryDecode(string b64)
    {
        // Returns null instead of throwing, which lets Load skip just the bad entry.
        if (string.IsNullOrWhiteSpace(b64)) return null;
        try { return Convert.FromBase64String(b64); }
        catch { return null; }
    }
}
