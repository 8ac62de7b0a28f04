/*
 * Builds and checks the relay sign-in proof. The signed message is a fixed UTF-8 domain-separation
 * prefix followed by the nonce, and Verify checks an Ed25519 signature over exactly those bytes.
 * Verify returns false instead of throwing on a key that isn't 32 bytes, a nonce that isn't 32
 * bytes, a null signature, or a failed key import.
 */
using NSec.Cryptography;

namespace OvrPager.Core;

public static class RelayAuth
{
    public const int NonceLen = 32;
    private static readonly byte[] DomainSep = System.Text.Encoding.UTF8.GetBytes("ovrpager/relay-auth/v2\n");
    private static readonly SignatureAlgorithm Ed25519 = SignatureAlgorithm.Ed25519;

    /// <summary>Bytes the client signs: domain separator || nonce.</summary>
    public static byte[] MessageToSign(byte[] nonce)
    {
        byte[] m = new byte[DomainSep.Length + nonce.Length];
        Buffer.BlockCopy(DomainSep, 0, m, 0, DomainSep.Length);
        Buffer.BlockCopy(nonce, 0, m, DomainSep.Length, nonce.Length);
        return m;
    }

    public static bool Verify(byte[] addressEd25519, byte[] nonce, byte[] signature)
    {
        if (addressEd25519 is null || addressEd25519.Length != 32) return false;
        if (nonce is null || nonce.Length != NonceLen) return false;
        if (signature is null) return false;
        try
        {
            var pk = PublicKey.Import(Ed25519, addressEd25519, KeyBlobFormat.RawPublicKey);
            return Ed25519.Verify(pk, MessageToSign(nonce), signature);
        }
        catch { return false; }
    }
}
