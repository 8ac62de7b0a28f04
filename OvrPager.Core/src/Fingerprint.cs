using System.Security.Cryptography;

namespace OvrPager.Core
{
public static class Fingerprint
{
    /// <summary>
    /// 32 symbols, one per 5 bits; I, L, O and U are absent.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The friend code of a public key: the first 80 bits of its SHA-256, 16 symbols in groups of
    /// four, e.g. "7KQ2 M9XD 4RTA 0PZW".
    /// </summary>
    public static string Format(byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        byte[] hash = SHA256.HashData(publicKey);
        var sb = new System.Text.StringBuilder(19);
        for (int i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            int bit = i * 5, value = 0;
            for (int b = 0; b < 5; b++, bit++)
                value = (value << 1) | ((hash[bit / 8] >> (7 - bit % 8)) & 1);
            sb.Append(Alphabet[value]);
        }
        return sb.ToString();
    }
}
}
