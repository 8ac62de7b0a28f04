/*
 * Tests the engine's building blocks one at a time, with no relay involved: Opus encoding with the
 * clip container, generated cue tones, the contact and consent stores, the replay guard, config
 * loading and the relay URL rule. Each store test writes to a fresh temp folder, then builds a new
 * instance on the same files to show that state survives a restart.
 */
using OvrPager.Engine.Audio;
using OvrPager.Engine.Config;
using OvrPager.Engine.Contacts;
using OvrPager.Engine.Net;

namespace OvrPager.Tests;

public class EngineUnitTests
{
    /// <summary>
    /// Fixed 32-byte keys of all ones and all twos make the base64 lookups repeatable.
    /// </summary>
    private static readonly byte[] KeyA = Enumerable.Repeat((byte)1, 32).ToArray();
    private static readonly byte[] KeyB = Enumerable.Repeat((byte)2, 32).ToArray();

    [Fact]
    public void OpusAndVoiceClip_RoundTrip()
    {
        using var codec = new OpusCodec();
        var pcm = Enumerable.Range(0, 1000).Select(i => (short)(8000 * Math.Sin(i / 10.0))).ToArray();
        var packets = codec.Encode(pcm);
        // The 1000 samples fill more than one frame, so a second, padded packet holds the
        // remainder and decoding yields two full frames.
        Assert.Equal(2, packets.Length);                        // the last frame is padded
        byte[] clip = VoiceClip.Serialize(packets);
        Assert.True(VoiceClip.TryDeserialize(clip, out var back, out int rate, out byte channels));
        Assert.Equal((48000, (byte)1), (rate, channels));
        Assert.Equal(packets, back);
        Assert.Equal(2 * OpusCodec.FrameSize, codec.Decode(back).Length);

        // A clip cut short by one byte, or one whose first four bytes are replaced, is rejected.
        Assert.False(VoiceClip.TryDeserialize(clip[..^1], out _, out _, out _));
        Assert.False(VoiceClip.TryDeserialize("XXXX"u8.ToArray().Concat(clip[4..]).ToArray(), out _, out _, out _));
    }

    [Fact]
    public void SoundCues_AreShortHalfScaleTones()
    {
        Assert.Equal(145, SoundCues.DurationMs(CueType.RecordStart));
        byte[] pcm = SoundCues.Pcm(CueType.Sent);
        int peak = Enumerable.Range(0, pcm.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2)));
        // The peak lies between 16000 and 16384, about half of the 16-bit full scale of 32767.
        Assert.InRange(peak, 16000, 16384);
        // An undefined cue value yields no samples rather than throwing.
        Assert.Empty(SoundCues.Pcm((CueType)99));
    }

    [Fact]
    public void ContactStore_AddsRenamesRemovesAndPersists()
    {
        string path = Path.Combine(TestKit.TempDir(), "contacts.json");
        var store = new ContactStore(path);
        store.AddOrUpdate("Ann", KeyA, out bool changed);
        Assert.True(changed);
        store.AddOrUpdate(" ", KeyA, out changed);
        Assert.False(changed);                                   // a blank name keeps the known one
        // A new key added with an empty name is stored as "Friend", as the reload shows.
        store.AddOrUpdate("", KeyB, out _);
        Assert.True(store.SetAvatar(Convert.ToBase64String(KeyA), [9]));
        // Setting the same avatar again reports no change.
        Assert.False(store.SetAvatar(Convert.ToBase64String(KeyA), [9]));

        var reloaded = new ContactStore(path);
        Assert.Equal(["Ann", "Friend"], reloaded.Snapshot().Select(c => c.Name));
        Assert.Equal([9], reloaded.FindByPublicKey(Convert.ToBase64String(KeyA))!.Avatar);
        Assert.True(reloaded.Remove(Convert.ToBase64String(KeyB)));
        Assert.Single(new ContactStore(path).Snapshot());

        // Entries are checked on load: the first one is dropped and only the second survives.
        File.WriteAllText(path, """[{"name":"Bad","publicKey":"AAAA"},{"name":"Ok","publicKey":"AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQE="}]""");
        Assert.Equal("Ok", Assert.Single(new ContactStore(path).Snapshot()).Name);
    }

    [Fact]
    public void ConsentStore_PendingBlockAndSettingsPersist()
    {
        string dir = TestKit.TempDir();
        // Each call opens a new store on the same three files for pending, blocked and settings.
        ConsentStore Open() => new(Path.Combine(dir, "p.json"), Path.Combine(dir, "b.json"), Path.Combine(dir, "s.json"));
        var consent = Open();
        Assert.True(consent.AddOrUpdatePending(KeyA, "Ann", "contact-req"));
        Assert.True(consent.AddOrUpdatePending(KeyA, "Ann", "voice"));
        Assert.False(consent.AddOrUpdatePending(KeyA, "Ann", "contact-req"));   // never back down from voice
        Assert.True(consent.AddOrUpdatePending(KeyB, null, "contact-req"));
        Assert.True(consent.Block(Convert.ToBase64String(KeyB)));
        // Blocking KeyB removed its pending entry and keeps it out, which is why the reopened
        // store holds a single entry.
        Assert.False(consent.AddOrUpdatePending(KeyB, "Ben", "voice"));
        Assert.True(consent.SetDoNotDisturb(true));
        // The setter returns whether the value changed, so setting true twice gives false the
        // second time.
        Assert.False(consent.SetDoNotDisturb(true));

        var reopened = Open();
        var pending = Assert.Single(reopened.SnapshotPending());
        Assert.Equal(("Ann", "voice"), (pending.Name, pending.Kind));
        Assert.True(reopened.IsBlocked(Convert.ToBase64String(KeyB)));
        Assert.True(reopened.DoNotDisturb);
        Assert.False(reopened.ContactsOnly);
    }

    [Fact]
    public void ReplayGuard_AcceptsEachFreshIdOnce()
    {
        string path = Path.Combine(TestKit.TempDir(), "seen.json");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var guard = new ReplayGuard(path);
        Assert.True(guard.IsFresh("m1", now, now));
        Assert.False(guard.IsFresh("m1", now, now));
        // An unseen id is still refused when it is 11 minutes old or, below, 6 minutes ahead.
        Assert.False(guard.IsFresh("m2", now - 11 * 60_000, now));
        Assert.False(guard.IsFresh("m3", now + 6 * 60_000, now));
        Assert.False(new ReplayGuard(path).IsFresh("m1", now, now));   // remembered across restarts
    }

    [Fact]
    public void AppConfig_LoadsRepairsAndTakesTheEnvironmentOverride()
    {
        string path = Path.Combine(TestKit.TempDir(), "config.json");
        File.WriteAllText(path, """{"relayUrl":"wss://relay.example/ws","displayName":" ","outputDevice":"Desk"}""");
        var cfg = AppConfig.LoadOrCreate(path);
        // A blank display name falls back to the OS user name, while the other fields load as
        // written.
        Assert.Equal(("wss://relay.example/ws", Environment.UserName, "Desk"), (cfg.RelayUrl, cfg.DisplayName, cfg.OutputDevice));

        // OVRPAGER_RELAY overrides the file's URL and is trimmed first.
        Environment.SetEnvironmentVariable("OVRPAGER_RELAY", " ws://localhost:9/ws ");
        try { Assert.Equal("ws://localhost:9/ws", AppConfig.LoadOrCreate(path).RelayUrl); }
        finally { Environment.SetEnvironmentVariable("OVRPAGER_RELAY", null); }

        File.WriteAllText(path, "{corrupt");
        // Unparseable JSON falls back to the default local relay URL.
        Assert.Equal("ws://localhost:8080/ws", AppConfig.LoadOrCreate(path).RelayUrl);
        Assert.Contains("localhost:8080", File.ReadAllText(path));      // defaults written over it
    }

    [Fact]
    public void RelayUrlPolicy_AllowsTlsOrLoopbackOnly()
    {
        RelayUrlPolicy.Validate("wss://relay.example/ws");
        RelayUrlPolicy.Validate("ws://localhost:8080/ws");
        // Plain ws is allowed only for localhost; other hosts need wss, and other schemes or
        // relative URLs throw.
        Assert.Throws<InvalidOperationException>(() => RelayUrlPolicy.Validate("ws://relay.example/ws"));
        Assert.Throws<InvalidOperationException>(() => RelayUrlPolicy.Validate("https://relay.example/"));
        Assert.Throws<InvalidOperationException>(() => RelayUrlPolicy.Validate("/ws"));
    }
}
