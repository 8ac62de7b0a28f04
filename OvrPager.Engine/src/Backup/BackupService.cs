using OvrPager.Core;
using OvrPager.Engine.Config;
using OvrPager.Engine.Contacts;

namespace OvrPager.Engine.Backup;

/// <summary>
/// Ties the identity + contacts together into an exportable bundle and brings it back. This is the
/// journey-friendly escape hatch for PLAIN (non-roaming) installs: export before you travel, restore on the
/// laptop or the steam deck, same identity and friends — no cloud, no account.
/// </summary>
/// <remarks>
/// NO UI HERE: this is a pure backend operation — the caller supplies the file path and passphrase, so the
/// same service serves the future mobile/web and steam-deck frontends unchanged.
/// Avatars are deliberately NOT carried in the bundle (they're excluded from the format for size; re-fetch
/// rides the presence path after a restore), and the running <see cref="Identity"/>/config are unchanged —
/// a restart is what actually swaps to the restored keypair.
/// </remarks>
public static class BackupService
{
    /// <summary>Exports <paramref name="app"/>'s identity as a key + friend list, encrypted under the passphrase.</summary>
    public static void Export(IOvrPagerApp app, string filePath, string passphrase)
    {
        ArgumentNullException.ThrowIfNull(app);
        if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("A destination path is required.", nameof(filePath));

        var contacts = app.Contacts.Select(c => new BackupContact(c.Name, c.PublicKey)).ToList();
        // The passphrase goes straight to IdentityBackup.Export, with no check here.
        string blob = IdentityBackup.Export(app.Identity, app.DisplayName, contacts, passphrase);

        // Resolving the full path first means a bare file name still yields its parent folder,
        // which is created if missing.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(filePath, blob);
    }

    /// <summary>
    /// Restores an identity + friend list from a backup file, replacing the local seed, contacts and display
    /// name. Throws <see cref="BackupException"/> for a missing file or a bad passphrase/corrupt blob.
    /// </summary>
    public static RestoreSummary Restore(string filePath, string passphrase)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new BackupException("Backup file not found.");

        // Decryption happens before the try block, so a failed import has no Seed to zero and
        // changes nothing on disk.
        BackupBundle bundle = IdentityBackup.Import(File.ReadAllText(filePath), passphrase);
        try
        {
            // 1) Swap the persisted identity (takes effect on the next launch, since the running
            //    process's Identity instance is already bound to the old file).
            Identity.RestoreFromSeed(bundle.Seed);

            // 2) Re-add the friend list. AddOrUpdate is idempotent per public key, so re-running a restore
            //    (or restoring onto an install that already knows some friends) merges rather than duplicates.
            var store = new ContactStore();
            // Names from the bundle replace local names for keys that are already known, unless
            // the bundled name is blank.
            foreach (BackupContact c in bundle.Contacts)
                store.AddOrUpdate(c.Name, c.PublicKey, out _);

            // 3) Carry the display name across so the restored profile reads the same to friends.
            if (!string.IsNullOrWhiteSpace(bundle.DisplayName))
            {
                // This loads and saves config.json; a relay override active at restore time is not
                // written into the file.
                var cfg = AppConfig.LoadOrCreate();
                cfg.DisplayName = bundle.DisplayName;
                cfg.Save();
            }

            // This counts contacts in the bundle, not how many were actually new or changed.
            return new RestoreSummary(bundle.DisplayName, bundle.Contacts.Count);
        }
        finally
        {
            // The seed we just persisted is the only thing that should ever live in that file; the transient
            // copy we decrypted is zeroed rather than left to drift on the heap.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bundle.Seed);
        }
    }
}
