/*
 * Tests for the shared core library: passphrase-protected identity backups, identity persistence,
 * lobby links, relay challenge signing, envelope JSON, display-name cleanup, key fingerprints and
 * signed update manifests with their version and date gate. The static identity Me is created once
 * in a temp folder and reused by several tests as a signer and backup subject.
 */
using OvrPager.Client.Update;
using OvrPager.Core;
using OvrPager.Core.Update;

namespace OvrPager.Tests;

public class CoreTests
{
    /// <summary>
    /// The field is static, so every test in the class shares this one key.
    /// </summary>
    private static readonly Identity Me = Identity.LoadOrCreate(Path.Combine(TestKit.TempDir(), "identity.key"));

    [Fact]
    public void Backup_RoundTripsSeedNameAndContacts()
    {
        byte[] friend = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        // The second contact has a blank name and comes back as "Friend", so blank names are
        // replaced.
        string file = IdentityBackup.Export(Me, "Ann", [new BackupContact("Ben", friend), new BackupContact(" ", friend)], "pass");
        var bundle = IdentityBackup.Import(file, "pass");
        Assert.Equal(Me.ExportSeed(), bundle.Seed);
        Assert.Equal("Ann", bundle.DisplayName);
        Assert.Equal(["Ben", "Friend"], bundle.Contacts.Select(c => c.Name));
        Assert.Equal(friend, bundle.Contacts[0].PublicKey);
    }

    [Fact]
    public void Backup_RefusesWrongPassphraseTamperingAndOtherFiles()
    {
        string file = IdentityBackup.Export(Me, "Ann", [], "pass");
        Assert.Throws<BackupException>(() => IdentityBackup.Import(file, "other"));
        // This points just past the opening quote of the "ct" value and flips its first character
        // between A and B, so only the ciphertext changes and the passphrase is still right.
        int at = file.IndexOf("\"ct\":\"", StringComparison.Ordinal) + 6;
        string tampered = file[..at] + (file[at] == 'A' ? 'B' : 'A') + file[(at + 1)..];
        Assert.Throws<BackupException>(() => IdentityBackup.Import(tampered, "pass"));
        // Wrong magic and non-JSON text surface as BackupException too, not as other exception
        // types.
        Assert.Throws<BackupException>(() => IdentityBackup.Import("{\"magic\":\"NOPE\"}", "pass"));
        Assert.Throws<BackupException>(() => IdentityBackup.Import("not json", "pass"));
    }

    [Fact]
    public void Identity_PersistsAndRestoresFromSeed()
    {
        string path = Path.Combine(TestKit.TempDir(), "identity.key");
        var created = Identity.LoadOrCreate(path);
        // A second LoadOrCreate on the same path reads the saved key instead of making a new one.
        // RestoreFromSeed then overwrites that file with Me's seed.
        Assert.Equal(created.PublicKeyB64, Identity.LoadOrCreate(path).PublicKeyB64);
        Identity.RestoreFromSeed(Me.ExportSeed(), path);
        Assert.Equal(Me.PublicKeyB64, Identity.LoadOrCreate(path).PublicKeyB64);
    }

    [Fact]
    public void LobbyLink_BuildsAndParses()
    {
        // The id holds a space and the name an ampersand, so the round trip shows Build escapes
        // query values.
        string link = LobbyLink.Build("id 1", "Ops & Co", "ABC123");
        Assert.True(LobbyLink.TryParse(link, out var id, out var name, out var code));
        Assert.Equal(("id 1", "Ops & Co", "ABC123"), (id, name, code));
        // An empty name and a blank code are left out, leaving only the id. Lines below show that
        // a missing id, no query, or another link kind all fail to parse.
        Assert.Equal("ovrpager://lobby?id=x", LobbyLink.Build("x", "", " "));
        Assert.False(LobbyLink.TryParse("ovrpager://lobby?n=NoId", out _, out _, out _));
        Assert.False(LobbyLink.TryParse("ovrpager://lobby", out _, out _, out _));
        Assert.False(LobbyLink.TryParse("ovrpager://contact?id=x", out _, out _, out _));
    }

    [Fact]
    public void RelayAuth_VerifiesOnlyTheSignedNonce()
    {
        byte[] nonce = new byte[RelayAuth.NonceLen];
        nonce[0] = 7;
        // The signature is made over MessageToSign(nonce), not over the raw nonce. Verify rejects
        // it for another nonce, for a raw-nonce signature and for a 16-byte truncated key,
        // returning false each time.
        byte[] sig = Me.Sign(RelayAuth.MessageToSign(nonce));
        Assert.True(RelayAuth.Verify(Me.PublicKey, nonce, sig));
        Assert.False(RelayAuth.Verify(Me.PublicKey, new byte[RelayAuth.NonceLen], sig));
        Assert.False(RelayAuth.Verify(Me.PublicKey, nonce, Me.Sign(nonce)));     // no domain separator
        Assert.False(RelayAuth.Verify(Me.PublicKey[..16], nonce, sig));
    }

    [Fact]
    public void Envelope_RoundTripsAndRejectsOtherText()
    {
        var env = new Envelope { Type = MsgType.Send, To = "k", Payload = [1, 2], Members = [new LobbyMemberDto { PublicKeyB64 = "p", Name = "n" }] };
        string json = env.ToJson();
        // Null fields are omitted from the JSON, and a member's public key is written under the
        // short name "k".
        Assert.DoesNotContain("from", json);
        Assert.Contains("\"k\":\"p\"", json);
        var back = Envelope.FromJson(json)!;
        Assert.Equal([1, 2], back.Payload);
        Assert.Equal("n", back.Members![0].Name);
        // FromJson returns null instead of throwing for a JSON array, for an object with only a
        // "to" field, and for text that is not JSON.
        Assert.Null(Envelope.FromJson("[1,2]"));
        Assert.Null(Envelope.FromJson("{\"to\":\"x\"}"));
        Assert.Null(Envelope.FromJson("garbage"));
    }

    [Fact]
    public void DisplayNames_StripControlsCollapseSpaceAndCap()
    {
        // The tab and newline runs collapse to one space, the right-to-left override and bell
        // characters are dropped, and the ends are trimmed.
        Assert.Equal("Ann Lee", DisplayNames.Sanitize(" Ann\t\n  Lee\u202E\u0007 "));
        Assert.Equal(DisplayNames.MaxLength, DisplayNames.Sanitize(new string('x', 100)).Length);
        Assert.Equal("", DisplayNames.Sanitize(null));
    }

    [Fact]
    public void Fingerprint_IsStableGroupedAndUsesTheAlphabet()
    {
        string code = Fingerprint.Format(Me.PublicKey);
        // Four space-separated groups of four, drawn from the digits and the letters except I, L,
        // O and U.
        Assert.Matches("^[0-9A-HJKMNP-TV-Z]{4}( [0-9A-HJKMNP-TV-Z]{4}){3}$", code);
        // A separate copy of the key gives the same text, so the result depends only on the bytes.
        Assert.Equal(code, Fingerprint.Format(Me.PublicKey.ToArray()));
        Assert.NotEqual(code, Fingerprint.Format(new byte[32]));
    }

    [Fact]
    public async Task UpdateManifest_SignedVerifiedAndGated()
    {
        var (seed, pub) = UpdateVerifier.GenerateKeypair();
        var now = DateTimeOffset.UtcNow;
        byte[] bytes = new UpdateManifest { Version = "1.3", PubDate = now.AddDays(-1), ArtifactUrl = "https://updates.example/a.zip" }.ToBytes();
        byte[] sig = UpdateVerifier.Sign(seed, bytes);
        Assert.Equal("1.3", UpdateVerifier.VerifyManifest(bytes, sig, [pub])!.Version);
        Assert.Null(UpdateVerifier.VerifyManifest(bytes, sig, [UpdateVerifier.GenerateKeypair().publicKey]));
        // Flipping one bit near the end of the signed bytes is enough to fail verification.
        bytes[^2] ^= 1;
        Assert.Null(UpdateVerifier.VerifyManifest(bytes, sig, [pub]));

        // Each manifest is judged against the installed version 1.2 at the same instant now.
        UpdateOutcome Gate(string version, double daysOld) =>
            UpdateGate.Evaluate(new UpdateManifest { Version = version, PubDate = now.AddDays(-daysOld) }, new Version(1, 2), now);
        // "1.2.0" counts as newer than Version(1,2), because System.Version treats the missing
        // build number as lower than 0. Plain "1.2" is equal and so NotNewer.
        Assert.Equal(UpdateOutcome.Apply, Gate("1.2.0", 1));
        Assert.Equal(UpdateOutcome.NotNewer, Gate("1.2", 1));
        Assert.Equal(UpdateOutcome.BadVersion, Gate("one", 1));
        // A manifest 61 days old is refused as stale, and one dated 2 days ahead is refused as
        // FuturePubDate.
        Assert.Equal(UpdateOutcome.Stale, Gate("1.3", 61));
        Assert.Equal(UpdateOutcome.FuturePubDate, Gate("1.3", -2));

        // This build trusts no update key, so the updater stops before any download.
        Assert.False(await Updater.CheckAsync(CancellationToken.None, autoConfirm: true));
    }
}
