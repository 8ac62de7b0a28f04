using System.Security.Cryptography;

namespace OvrPager.Core
{
public static class Fingerprint
{
    /// <summary>
    /// 32 symbols, one per 5 bits; I, L, O and U are absent.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
}
}
