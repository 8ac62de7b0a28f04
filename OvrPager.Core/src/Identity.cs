using NSec.Cryptography;

namespace OvrPager.Core;

/// <summary>
/// The user's Ed25519 key. Its 32-byte seed lives in its own file in the app data folder
/// (<c>%APPDATA%\OvrPager\identity.key</c>), apart from the config and contacts.
/// </summary>
public sealed class Identity
{
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;
    private readonly Key _key;

    private Identity(Key key)
    {
        _key = key;
        PublicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    }

    public byte[] PublicKey { get; }
    public string PublicKeyB64 => Convert.ToBase64String(PublicKey);

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OvrPager", "identity.key");

    public byte[] Sign(byte[] data) => Ed25519.Sign(_key, data);

    /// <summary>The raw 32-byte seed; the caller owns the copy.</summary>
    public byte[] ExportSeed() => _key.Export(KeyBlobFormat.RawPrivateKey);

    /// <summary>Loads the key from <paramref name="path"/>, or creates and saves a new one.</summary>
    public static Identity LoadOrCreate(string? path = null)
    {
        path ??= DefaultPath;
        if (File.Exists(path))
        {
            var seed = File.ReadAllBytes(path);
            if (seed.Length == 32) return FromSeed(seed);
        }
        var created = new Identity(Key.Create(Ed25519, Exportable));
        Save(created.ExportSeed(), path);
        return created;
    }

    /// <summary>Writes <paramref name="seed"/> as the stored key, so the next launch loads it.</summary>
    public static Identity RestoreFromSeed(byte[] seed, string? path = null)
    {
        if (seed is not { Length: 32 }) throw new ArgumentException("An identity seed is 32 bytes.", nameof(seed));
        var restored = FromSeed(seed);
        Save(seed, path ?? DefaultPath);
        return restored;
    }

    private static KeyCreationParameters Exportable => new() { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };

    private static Identity FromSeed(byte[] seed) =>
        new(Key.Import(Ed25519, seed, KeyBlobFormat.RawPrivateKey, Exportable));

    private static void Save(byte[] seed, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, seed);
    }
}
