/*
 * Checks for, verifies and installs client updates through a console dialogue. CheckAsync fetches
 * a signed manifest, gates it on version and age, and asks the user unless autoConfirm is set. It
 * then downloads the artifact and requires size, SHA-256 and signature to match before
 * StageVersion unpacks the zip into a per-version folder under AppRoot and Relaunch starts the new
 * executable. Each rejection or error prints a message and returns false.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using OvrPager.Core.Update;

namespace OvrPager.Client.Update;

public static class Updater {
    private const string PinnedHost = "updates.example";
    private const string ManifestUrl = "https://updates.example/ovrpager/manifest.json";

    /// <summary>
    /// Falls back to 0.0.0 when the executing assembly carries no version number.
    /// </summary>
    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    /// <summary>
    /// Each installed version gets its own subfolder here, and current.txt beside them names the
    /// active one.
    /// </summary>
    private static string AppRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OvrPager", "app");

    /// <summary>
    /// Returns true only after an update has been staged and the new process started. Cancellation
    /// during a download is caught and reported like a network error.
    /// </summary>
    public static async Task<bool> CheckAsync(CancellationToken ct, bool autoConfirm = false) {
        // With no trusted keys nothing could verify, so the check stops before any network access.
        if (TrustedUpdateKeys.Keys.Count == 0) {
            Console.WriteLine("  Auto-update isn't configured for this build. Get the latest from https://updates.example/ovrpager/");
            return false;
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        Console.WriteLine("  Checking for updates…");
        byte[] manifestBytes, manifestSig;
        try {
            manifestBytes = await http.GetByteArrayAsync(ManifestUrl, ct);
            manifestSig = await http.GetByteArrayAsync(ManifestUrl + ".sig", ct);
        } catch (Exception ex) {
            Console.WriteLine("  Couldn't reach the update server (" + ex.Message + "). Try again later."); return false;
        }
        // Manifest fields are only read after its detached signature verifies; a null result means
        // it was rejected.
        var manifest = UpdateVerifier.VerifyManifest(manifestBytes, manifestSig, TrustedUpdateKeys.Keys);
        if (manifest is null) { Console.WriteLine("  Update REJECTED: the manifest signature did not verify. Ignoring it."); return false; }

        var outcome = UpdateGate.Evaluate(manifest, CurrentVersion, DateTimeOffset.UtcNow, UpdateGate.DefaultMaxAgeDays);
        // Any outcome not handled in this switch falls through to the artifact checks and download
        // below.
        switch (outcome) {
            case UpdateOutcome.NotNewer:
                Console.WriteLine($"  You're up to date (v{CurrentVersion}).");
                return false;
            case UpdateOutcome.Stale:
                Console.WriteLine("  Update REJECTED: the manifest is stale (too old). Ignoring it.");
                return false;
            case UpdateOutcome.FuturePubDate:
                Console.WriteLine("  Update REJECTED: the manifest is implausibly future-dated. Ignoring it.");
                return false;
            case UpdateOutcome.BadVersion:
                Console.WriteLine("  Update REJECTED: the manifest version is malformed. Ignoring it.");
                return false;
        }

        // Runs after signature and gate checks, so a signed manifest must still name an absolute
        // HTTPS URL on the pinned host; http on that host fails the scheme test.
        if (!IsPinnedHttps(manifest.ArtifactUrl)) { Console.WriteLine("  Update REJECTED: the artifact URL is off-host or not HTTPS. Ignoring it."); return false; }

        Console.WriteLine($"  Update available: v{manifest.Version} (you have v{CurrentVersion}).");
        if (!string.IsNullOrWhiteSpace(manifest.NotesUrl)) Console.WriteLine("  Release notes: " + manifest.NotesUrl);
        if (!autoConfirm) {
            Console.Write("  Download and install it now? [y/N]: ");
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            if (answer is not ("y" or "yes")) { Console.WriteLine("  Skipped. You can update any time with: update"); return false; }
        }

        Console.WriteLine("  Downloading…");
        byte[] artifact, artifactSig;
        try {
            artifact = await http.GetByteArrayAsync(manifest.ArtifactUrl, ct);
            artifactSig = await http.GetByteArrayAsync(manifest.ArtifactUrl + ".sig", ct);
        } catch (Exception ex) {
            Console.WriteLine("  Download failed (" + ex.Message + "). Nothing changed."); return false;
        }

        // Size, then hash, then signature are checked in that order, and all three must pass
        // before anything is written to disk.
        if (artifact.Length != manifest.Size) { Console.WriteLine("  Update REJECTED: artifact size does not match the signed manifest."); return false; }
        if (!string.Equals(UpdateVerifier.Sha256Hex(artifact), manifest.Sha256, StringComparison.OrdinalIgnoreCase)) { Console.WriteLine("  Update REJECTED: artifact SHA-256 does not match the signed manifest."); return false; }
        if (!UpdateVerifier.Verify(artifact, artifactSig, TrustedUpdateKeys.Keys)) { Console.WriteLine("  Update REJECTED: artifact signature did not verify."); return false; }

        // StageVersion and Relaunch share one catch, so a failure in either is reported as an
        // install failure and returns false.
        try {
            var exe = StageVersion(manifest.Version, artifact);
            Console.WriteLine("  Installed v" + manifest.Version + ". Restarting…");
            Relaunch(exe);
            return true;
        } catch (Exception ex) {
            Console.WriteLine("  Install failed (" + ex.Message + "). Your current version is untouched.");
            return false;
        }
    }

    private static bool IsPinnedHttps(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps &&
        string.Equals(u.Host, PinnedHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An existing folder for the same version is deleted first, so files from an earlier extract
    /// don't mix with the new ones.
    /// </summary>
    private static string StageVersion(string version, byte[] artifactZip) {
        var staging = Path.Combine(AppRoot, version);
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        using (var zip = new ZipArchive(new MemoryStream(artifactZip), ZipArchiveMode.Read)) {
            // The trailing separator stops a sibling folder such as "1.2evil" from passing the
            // prefix test for "1.2". An entry like "../x.dll" resolves outside root and throws,
            // leaving current.txt unchanged.
            var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            foreach (var entry in zip.Entries) {
                var dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Refusing zip entry that escapes the target dir: " + entry.FullName);
                // Names ending in a slash are directory records; they are created and not
                // extracted.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }
        var exe = Path.Combine(staging, "OvrPager.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("The update did not contain OvrPager.exe.", exe);
        // Written only after the executable is confirmed present, so a bad archive never repoints
        // current.txt.
        File.WriteAllText(Path.Combine(AppRoot, "current.txt"), version);
        return exe;
    }

    private static void Relaunch(string exePath) {
        // Starts the staged executable as a separate process with its own folder as working
        // directory; this method neither waits for it nor ends the current process.
        var psi = new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exePath) };
        Process.Start(psi);
    }
}
