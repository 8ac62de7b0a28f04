/*
 * Pairs a contact's name with its public key as raw bytes.
 */
namespace OvrPager.Core
{
    /// <summary>
    /// Equality compares the PublicKey array by reference, not by content.
    /// </summary>
    public sealed record BackupContact(string Name, byte[] PublicKey);
}
