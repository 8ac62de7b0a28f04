using NAudio.Wave;
using OvrPager.Core;

namespace OvrPager.Engine.Audio;

/// <summary>
/// NAudio-backed implementation of <see cref="IAudioEngine"/>.
/// 48kHz, 16-bit signed PCM mono end-to-end so clips round-trip without resampling. Captured
/// audio is run through the Opus codec (<see cref="OpusCodec"/>) — voice-optimised, ~24× smaller
/// than raw PCM on the wire.
///
/// Two helpers live alongside, both deliberately small and OS-specific:
///   * <see cref="AudioDucker"/> — turns other apps' audio down (not muted) while we play a clip.
///   * <see cref="SoundCues"/>   — short synthesized in/out earcons so push-to-talk is self-explanatory.
/// </summary>
internal sealed class AudioEngine : IAudioEngine, IDisposable
{
    private static readonly WaveFormat Format = new(OpusCodec.SampleRate, Bits, OpusCodec.Channels);
    /// <summary>Upper bound on the raw-PCM capture buffer (~90 s of 16-bit mono at <see cref="OpusCodec.SampleRate"/>).</summary>
    private static readonly int MaxRecordBytes = MaxRecordSeconds * OpusCodec.SampleRate * 2;

    public const int SampleRate = OpusCodec.SampleRate; // 48000
    public const int Bits = 16;
    public const int Channels = OpusCodec.Channels;     // mono
    public const int MaxRecordSeconds = 90;             // caller should stop at this point

    private readonly OpusCodec _codec = new();
    private readonly AudioDucker _ducker = new();

    private readonly object _sync = new();
    private readonly List<WaveOutEvent> _activePlaybacks = new();

    private WaveInEvent? _waveIn;
    private MemoryStream? _captureBuffer;
    private bool _capturing;
    private bool _capTruncated;   // set once the MaxRecordBytes cap is hit (extra mic data is dropped)
    private string? _outputDevice; // null = OS default
    private volatile bool _disposed;

    public bool DuckOtherAudio { get; set; }

    public IReadOnlyList<string> OutputDevices
    {
        get
        {
            var names = new List<string>();
            for (int i = 0; i < WaveOut.DeviceCount; i++)
                names.Add(WaveOut.GetCapabilities(i).ProductName);
            return names;
        }
    }

    public string? OutputDevice { get => _outputDevice; set => _outputDevice = value; }

    // ------------------------------------------------------------------ capture

    public void StartCapture()
    {
        ThrowIfDisposed();
        lock (_sync)
        {
            // A second StartCapture while recording is ignored, so the current buffer is kept.
            if (_capturing) return;

            _captureBuffer = new MemoryStream();
            _capTruncated = false;
            _waveIn = new WaveInEvent
            {
                WaveFormat = Format,
                BufferMilliseconds = 50,
                DeviceNumber = 0,
            };
            _waveIn.DataAvailable += OnDataAvailable;
            _waveIn.StartRecording();
            _capturing = true;
        }
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_sync)
        {
            if (!_capturing || _captureBuffer is null) return;
            if (_capTruncated) return; // already at the cap

            // Truncation is byte-exact. With 100 bytes remaining and a 4800-byte chunk, only 100
            // are kept and later chunks are ignored.
            int remaining = MaxRecordBytes - (int)_captureBuffer.Length;
            if (remaining <= 0)
            {
                _capTruncated = true;
                return;
            }

            int toWrite = Math.Min(remaining, e.BytesRecorded);
            _captureBuffer.Write(e.Buffer, 0, toWrite);
            if (toWrite < e.BytesRecorded) _capTruncated = true; // this chunk crossed the cap
        }
    }

    public byte[] StopCaptureAndEncode()
    {
        ThrowIfDisposed();
        byte[] rawPcm;
        lock (_sync)
        {
            // The callback is unhooked under the lock, so no chunk can be added after the buffer
            // is copied.
            StopCaptureInternal();
            // Without a prior StartCapture this yields an empty array, which encodes to a clip
            // with no packets.
            rawPcm = _captureBuffer?.ToArray() ?? Array.Empty<byte>();
            _captureBuffer?.Dispose();
            _captureBuffer = null;
        }

        // Captured bytes are 16-bit PCM; encode them to Opus packets and wrap them in a voice clip.
        var pcm16 = BytesToShorts(rawPcm);
        return VoiceClip.Serialize(_codec.Encode(pcm16));
    }

    public void CancelCapture()
    {
        lock (_sync)
        {
            StopCaptureInternal();
            _captureBuffer?.Dispose();
            _captureBuffer = null;
        }
    }

    private void StopCaptureInternal()
    {
        if (_waveIn is not null)
        {
            _waveIn.DataAvailable -= OnDataAvailable;
            try { _waveIn.StopRecording(); } catch { /* already stopped */ }
            _waveIn.Dispose();
            _waveIn = null;
        }
        _capturing = false;
    }

    // ------------------------------------------------------------------ playback

    public void Play(byte[] clip)
    {
        ThrowIfDisposed();
        if (clip is null || clip.Length == 0) return;

        // The clip is decoded on the calling thread before any device is opened, so large clips
        // block the caller.
        if (!VoiceClip.TryDeserialize(clip, out var opusPackets, out _, out _))
            return; // non-voice payload or damaged header — drop it, same as an undecodable clip

        if (opusPackets.Count == 0) return;

        var pcm = _codec.Decode(opusPackets);
        if (pcm.Length == 0) return;

        Normalize(pcm);
        var sampleBytes = ShortsToBytes(pcm);

        // --- Build the output graph ---
        var provider = new RawSourceWaveStream(new MemoryStream(sampleBytes), Format);

        // WaveOutEvent owns the actual device handle and raises PlaybackStopped on its internal
        // playback thread. We track it so Dispose can release everything, and dispose it ourselves
        // once done (so the volume session is freed too).
        var output = new WaveOutEvent { DeviceNumber = ResolveDeviceNumber() };

        // DuckOtherAudio is sampled once here, so Duck and Unduck stay paired even if the flag
        // changes during playback.
        bool ducked = DuckOtherAudio;
        if (ducked)
        {
            // Duck BEFORE play so other apps drop out under us. Unduck happens on PlaybackStopped.
            _ducker.Duck();
        }

        output.PlaybackStopped += (_, _) =>
        {
            // Unduck first so other apps recover as soon as audio actually ends.
            lock (_sync) _activePlaybacks.Remove(output);
            if (ducked) _ducker.Unduck();
            try { provider.Dispose(); } catch { }
            try { output.Dispose(); } catch { }
        };

        // Unlike PlayCue, this does not recheck _disposed under the lock.
        lock (_sync) _activePlaybacks.Add(output);

        try
        {
            output.Init(provider);
            output.Play();
        }
        catch
        {
            // A device that fails to open or start never raises PlaybackStopped, so the same
            // cleanup runs here.
            lock (_sync) _activePlaybacks.Remove(output);
            if (ducked) _ducker.Unduck();
            try { provider.Dispose(); } catch { }
            try { output.Dispose(); } catch { }
            throw;
        }
    }

    public void PlayCue(CueType cue)
    {
        if (_disposed) return;

        // Earcons are played as raw PCM, never through the Opus codec, so the short synthesized
        // sweep comes out exactly as generated without frame padding around it.
        try
        {
            var raw = SoundCues.Pcm(cue);
            if (raw.Length == 0) return;
            var provider = new RawSourceWaveStream(new MemoryStream(raw, writable: false), Format);

            var output = new WaveOutEvent { DeviceNumber = ResolveDeviceNumber() };
            output.PlaybackStopped += (_, _) =>
            {
                lock (_sync) _activePlaybacks.Remove(output);
                try { provider.Dispose(); } catch { }
                try { output.Dispose(); } catch { }
            };
            lock (_sync)
            {
                // Disposal can run between the first check and this lock; rechecking here keeps an
                // output from being added after Dispose has cleared the list.
                if (_disposed) { try { output.Dispose(); } catch { } try { provider.Dispose(); } catch { } return; }
                _activePlaybacks.Add(output);
            }

            try
            {
                output.Init(provider);
                output.Play();
            }
            catch
            {
                // As in Play: a device that fails to open or start is released here.
                lock (_sync) _activePlaybacks.Remove(output);
                try { provider.Dispose(); } catch { }
                try { output.Dispose(); } catch { }
                throw;
            }
        }
        catch { /* earcons are cosmetic — never break a call over one */ }
    }

    /// <summary>Maps the configured output device name to a WaveOut device number; -1 = default.</summary>
    private int ResolveDeviceNumber()
    {
        string? want = _outputDevice;
        if (string.IsNullOrEmpty(want)) return -1;

        for (int i = 0; i < WaveOut.DeviceCount; i++)
        {
            if (string.Equals(WaveOut.GetCapabilities(i).ProductName, want,
                    StringComparison.OrdinalIgnoreCase))
                return i;
        }
        // A configured device that is no longer present falls back to the OS default instead of
        // failing.
        return -1;
    }

    // ------------------------------------------------------------------ normalize

    /// <summary>
    /// Voice-clip loudness normalisation at the PLAYBACK boundary (run before
    /// <see cref="ShortsToBytes"/>): measures the clip's peak and, when it sits anywhere below
    /// <see cref="NormalizeTargetPeak"/> (95% of full scale), scales the whole clip in place so
    /// its peak lands on that target — bounded only by <see cref="NormalizeMaxGain"/>
    /// (+18 dB) and the int16 ceiling, with intra-clip dynamics (attack/release shape)
    /// preserved exactly. Clips already at/above the target are untouched (the gain
    /// never dips below unity, so loud speakers stay verbatim).
    /// Pure waveform math, allocation-free, no I/O, no persisted-data change.
    /// </summary>
    private const float NormalizeTargetPeak = 31128.65f;       // 95% of full scale (~-0.45 dBFS)
    private const float NormalizeMaxGain = 8f;                 // +18.06 dB hard cap

    private static void Normalize(short[] pcm)
    {
        if (pcm.Length == 0) return;

        int peak = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            // The peak is taken in int, so -32768 becomes 32768 without the overflow that negating
            // a short would cause.
            int a = pcm[i] < 0 ? -pcm[i] : pcm[i];
            if (a > peak) peak = a;
        }
        if (peak <= 0) return; // digital silence: nothing to scale (and no /0)

        // Example: a peak of 8000 gives a gain of about 3.89, so the peak becomes about 31129. A
        // peak of 1000 would need 31.1 but is capped at 8, so it lands at 8000.
        float gain = NormalizeTargetPeak / peak;
        if (gain <= 1f) return; // already at/above target: never attenuate

        if (gain > NormalizeMaxGain) gain = NormalizeMaxGain;
        for (int i = 0; i < pcm.Length; i++)
        {
            int v = (int)MathF.Round(pcm[i] * gain);
            // Clamping matters only for rounding near full scale, because gain × peak never
            // exceeds the target.
            pcm[i] = v > short.MaxValue ? short.MaxValue : v < short.MinValue ? short.MinValue : (short)v;
        }
    }

    // ------------------------------------------------------------------ conversions

    private static short[] BytesToShorts(byte[] bytes)
    {
        // A trailing odd byte is dropped.
        int shortCount = bytes.Length / 2;
        var shorts = new short[shortCount];
        Buffer.BlockCopy(bytes, 0, shorts, 0, shortCount * 2);
        return shorts;
    }

    private static byte[] ShortsToBytes(short[] shorts)
    {
        var bytes = new byte[shorts.Length * 2];
        Buffer.BlockCopy(shorts, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    // ------------------------------------------------------------------ lifecycle

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(AudioEngine));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before the lock, so a racing check sees disposal early. Concurrent
        // Dispose calls are not fully guarded against.
        _disposed = true;

        lock (_sync)
        {
            StopCaptureInternal();
            _captureBuffer?.Dispose();
            _captureBuffer = null;

            // Iterates over a copy because Stop can raise PlaybackStopped, whose handler removes
            // entries from this list.
            foreach (var p in _activePlaybacks.ToArray())
            {
                try { p.Stop(); } catch { }
                try { p.Dispose(); } catch { }
            }
            _activePlaybacks.Clear();
        }

        _codec.Dispose();
    }
}
