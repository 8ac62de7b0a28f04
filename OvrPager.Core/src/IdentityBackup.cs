/*
 * Turns an identity seed, a display name and a contact list into passphrase-protected JSON text,
 * and back again. Export serializes an inner payload to JSON, derives a key from the passphrase
 * with Argon2id over a fresh random salt, and seals the bytes with ChaCha20-Poly1305. It then
 * stores the KDF parameters, salt, nonce and ciphertext as an outer JSON record. Import reverses
 * these steps using the parameters recorded in the file, and the AEAD tag catches a wrong
 * passphrase or altered bytes. Both paths zero their plaintext buffers in finally blocks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace OvrPager.Core;

public static class IdentityBackup
{
    /// <summary>
    /// Written into each file and also used as the AEAD associated data, so a ciphertext only
    /// decrypts when this same marker is supplied.
    /// </summary>
    private const string Magic = "OVRPBK1";
    /// <summary>
    /// 65536 KiB is 64 MiB of Argon2id memory, and Import rejects any file asking for more than
    /// this.
    /// </summary>
    private const long DefaultMemoryKib = 65536;
    private const long DefaultPasses = 3;
    private const int Parallelism = 1;
    private const int SaltLen = 16;
    /// <summary>
    /// 12 bytes is the nonce size ChaCha20-Poly1305 takes.
    /// </summary>
    private const int NonceLen = 12;
    private static readonly AeadAlgorithm Aead = AeadAlgorithm.ChaCha20Poly1305;
    private static readonly byte[] Ad = Encoding.ASCII.GetBytes(Magic);
    /// <summary>
    /// Null properties are left out when writing; the same options are used for both the outer
    /// record and the inner payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static string Export(Identity me, string displayName, IReadOnlyList<BackupContact> contacts, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(me);
        ArgumentNullException.ThrowIfNull(contacts);
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("A passphrase is required.", nameof(passphrase));

        var inner = new InnerPayload
        {
            Seed = me.ExportSeed(),
            Name = displayName ?? "",
            Contacts = contacts.Select(c => new InnerContact { Name = c.Name, Key = Convert.ToBase64String(c.PublicKey) }).ToList(),
        };
        var plain = JsonSerializer.SerializeToUtf8Bytes(inner, Json);
        try
        {
            // A new salt and nonce are drawn for each export, so the key differs every time and a
            // nonce is never paired twice with the same key.
            var salt = RandomNumberGenerator.GetBytes(SaltLen);
            var nonce = RandomNumberGenerator.GetBytes(NonceLen);
            using var key = DeriveKey(passphrase, salt, DefaultMemoryKib, DefaultPasses);
            var ct = Aead.Encrypt(key, nonce, Ad, plain);
            var file = new BackupFile
            {
                Magic = Magic, Kdf = "argon2id", Ops = DefaultPasses, Mem = DefaultMemoryKib, Par = Parallelism,
                Salt = Convert.ToBase64String(salt), Nonce = Convert.ToBase64String(nonce), Ct = Convert.ToBase64String(ct),
            };
            return JsonSerializer.Serialize(file, Json);
        }
        finally
        {
            // Runs even if derivation or encryption throws; the returned text holds only
            // ciphertext, so the seed copy and the JSON plaintext can be wiped.
            CryptographicOperations.ZeroMemory(inner.Seed);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static BackupBundle Import(string fileText, string passphrase)
    {
        if (string.IsNullOrWhiteSpace(fileText)) throw new BackupException("The backup file is empty.");
        if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("A passphrase is required.", nameof(passphrase));

        BackupFile? file;
        // Any parse failure gets the same message as a wrong magic value, so callers see one error
        // for a file that isn't a backup.
        try { file = JsonSerializer.Deserialize<BackupFile>(fileText, Json); }
        catch { throw new BackupException("This doesn't look like an OVR Pager backup file."); }
        if (file == null || !string.Equals(file.Magic, Magic, StringComparison.Ordinal))
            throw new BackupException("This doesn't look like an OVR Pager backup file.");

        byte[] salt, nonce, ct;
        try
        {
            salt = Convert.FromBase64String(file.Salt);
            nonce = Convert.FromBase64String(file.Nonce);
            ct = Convert.FromBase64String(file.Ct);
        }
        catch { throw new BackupException("The backup file is corrupt."); }

        // Use the params recorded in the file, falling back to the defaults; Export never writes more than the defaults.
        if (file.Mem > DefaultMemoryKib || file.Ops > DefaultPasses)
            throw new BackupException("The backup file is corrupt.");
        // Zero or negative values, including fields missing from the JSON (which default to 0),
        // fall back to the defaults; for example mem 0 gives 65536, and ops 2 gives 2 passes.
        long mem = file.Mem > 0 ? file.Mem : DefaultMemoryKib;
        long passes = file.Ops > 0 ? file.Ops : DefaultPasses;

        // Derivation must reuse the salt and parameters from the file, or it yields a different
        // key and decryption fails.
        using var key = DeriveKey(passphrase, salt, mem, passes);
        var plain = Aead.Decrypt(key, nonce, Ad, ct);
        // Decrypt returns null when the tag fails to verify, and a wrong passphrase cannot be told
        // apart from tampering, so both share one message.
        if (plain == null) throw new BackupException("Wrong passphrase, or the backup file has been altered.");

        try
        {
            var inner = JsonSerializer.Deserialize<InnerPayload>(plain, Json)
                ?? throw new BackupException("The backup file is corrupt.");
            // A missing seed deserializes to the empty default array and is rejected here along
            // with any length other than 32.
            if (inner.Seed is not { Length: 32 })
                throw new BackupException("The backup file is corrupt (bad identity seed).");
            var contacts = new List<BackupContact>();
            foreach (var c in inner.Contacts ?? new())
            {
                byte[] pk;
                // A contact whose key is not valid base64 or not 32 bytes is dropped rather than
                // failing the whole import; a blank name becomes "Friend".
                try { pk = Convert.FromBase64String(c.Key); } catch { continue; }
                if (pk.Length != 32) continue;
                contacts.Add(new BackupContact(string.IsNullOrWhiteSpace(c.Name) ? "Friend" : c.Name, pk));
            }
            // The seed array is handed to the caller; only the decrypted JSON buffer is zeroed
            // below.
            return new BackupBundle { Seed = inner.Seed, DisplayName = inner.Name ?? "", Contacts = contacts };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>
    /// Argon2id with parallelism fixed at 1; the same passphrase, salt, memory and passes always
    /// reproduce the same ChaCha20-Poly1305 key.
    /// </summary>
    private static Key DeriveKey(string passphrase, byte[] salt, long memKib, long passes)
    {
        var p = new Argon2Parameters
        {
            DegreeOfParallelism = Parallelism,
            MemorySize = memKib,
            NumberOfPasses = passes,
        };
        var kdf = PasswordBasedKeyDerivationAlgorithm.Argon2id(p);
        return kdf.DeriveKey(passphrase, salt, Aead, new KeyCreationParameters());
    }

    /// <summary>
    /// Kdf and Par are written, but Import reads only Mem and Ops and always derives with Argon2id
    /// at parallelism 1.
    /// </summary>
    private sealed class BackupFile
    {
        [JsonPropertyName("magic")] public string Magic { get; set; } = "";
        [JsonPropertyName("kdf")]  public string Kdf { get; set; } = "";
        [JsonPropertyName("ops")]  public long Ops { get; set; }
        [JsonPropertyName("mem")]  public long Mem { get; set; }
        [JsonPropertyName("par")]  public int Par { get; set; }
        [JsonPropertyName("salt")] public string Salt { get; set; } = "";
        [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
        [JsonPropertyName("ct")]   public string Ct { get; set; } = "";
    }

    private sealed class InnerPayload
    {
        /// <summary>
        /// System.Text.Json writes a byte array as a base64 string.
        /// </summary>
        [JsonPropertyName("seed")] public byte[] Seed { get; set; } = Array.Empty<byte>();
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("contacts")] public List<InnerContact> Contacts { get; set; } = new();
    }

    private sealed class InnerContact
    {
        [JsonPropertyName("n")] public string Name { get; set; } = "";
        [JsonPropertyName("k")] public string Key { get; set; } = "";
    }
}
