/*
 * Signs and checks update data with Ed25519. VerifyManifest checks the signature over the exact
 * received bytes and only then parses them, so an unsigned or altered body is never deserialized.
 * Sha256Hex gives a lowercase hex digest, the form expected when comparing against the manifest's
 * sha256 field. Sign takes a raw 32-byte seed, and GenerateKeypair returns a raw seed and public
 * key.
 */
using System.Security.Cryptography;
using NSec.Cryptography;

namespace OvrPager.Core.Update;

public static class UpdateVerifier
{
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;

    /// <summary>Verify an Ed25519 signature over raw bytes against any of the trusted public keys (raw 32 bytes).</summary>
    public static bool Verify(ReadOnlySpan<byte> data, byte[] signature, IEnumerable<byte[]> trustedPublicKeys)
    {
        // An empty signature, or a key list with no usable entries, yields false.
        if (signature is null || signature.Length == 0) return false;
        foreach (var pub in trustedPublicKeys)
        {
            // Null, wrong-size or unimportable keys are skipped, and the first key that validates
            // returns true.
            if (pub is null || pub.Length != 32) continue;
            try
            {
                var pk = PublicKey.Import(Ed25519, pub, KeyBlobFormat.RawPublicKey);
                if (Ed25519.Verify(pk, data, signature)) return true;
            }
            catch { /* try next key */ }
        }
        return false;
    }

    /// <summary>Verify a signed manifest's bytes and parse them. Returns null on a bad signature or a malformed body.</summary>
    public static UpdateManifest? VerifyManifest(byte[] manifestBytes, byte[] signature, IEnumerable<byte[]> trustedPublicKeys)
    {
        if (!Verify(manifestBytes, signature, trustedPublicKeys)) return null;
        return UpdateManifest.Parse(manifestBytes);
    }

    public static string Sha256Hex(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static byte[] Sign(byte[] seed, ReadOnlySpan<byte> data)
    {
        if (seed is null || seed.Length != 32) throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed));
        // Plaintext export is allowed so that GenerateKeypair-style raw seeds can round-trip;
        // importing a seed of any other length is rejected above.
        using var key = Key.Import(Ed25519, seed, KeyBlobFormat.RawPrivateKey,
            new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return Ed25519.Sign(key, data);
    }
    public static (byte[] seed, byte[] publicKey) GenerateKeypair()
    {
        using var key = Key.Create(Ed25519, new KeyCreationParameters { ExportPolicy = KeyExportPolicies.AllowPlaintextExport });
        return (key.Export(KeyBlobFormat.RawPrivateKey), key.PublicKey.Export(KeyBlobFormat.RawPublicKey));
    }
}
