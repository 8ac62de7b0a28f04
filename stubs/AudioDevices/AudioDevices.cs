// Stand-in for NAudio.WinMM's sound devices (winmm.dll exists only on Windows), with just the
// members AudioEngine calls. The "microphone" reads 16-bit PCM from the WAV file named by
// OVRPAGER_MIC_WAV (silence when unset); the "speaker" writes each played stream to a new WAV file
// in the folder named by OVRPAGER_SPEAKER_DIR (discarded when unset).
namespace NAudio.Wave;

public sealed class WaveInEvent : IDisposable
{
    private CancellationTokenSource? _cts;

    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public int DeviceNumber { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var pcm = ReadMicrophone(WaveFormat);
        int chunk = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000;
        chunk -= chunk % WaveFormat.BlockAlign;
        _ = Task.Run(async () =>
        {
            // Real-time pace: one chunk per BufferMilliseconds; silence after the file ends.
            for (int offset = 0; !ct.IsCancellationRequested; offset += chunk)
            {
                try { await Task.Delay(BufferMilliseconds, ct); } catch (OperationCanceledException) { return; }
                var buffer = new byte[chunk];
                if (offset < pcm.Length) Array.Copy(pcm, offset, buffer, 0, Math.Min(chunk, pcm.Length - offset));
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, chunk));
            }
        });
    }

    public void StopRecording() => _cts?.Cancel();

    public void Dispose() => _cts?.Cancel();

    private static byte[] ReadMicrophone(WaveFormat format)
    {
        string? path = Environment.GetEnvironmentVariable("OVRPAGER_MIC_WAV");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Array.Empty<byte>();
        using var reader = new WaveFileReader(path);
        if (reader.WaveFormat.BitsPerSample != 16 || reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
            throw new InvalidDataException("The microphone file must be 16-bit PCM.");
        using var ms = new MemoryStream();
        reader.CopyTo(ms);
        return ms.ToArray();
    }
}

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _source;

    public int DeviceNumber { get; set; } = -1;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider source) => _source = source;

    public void Play()
    {
        var source = _source ?? throw new InvalidOperationException("Init must come first.");
        _ = Task.Run(() =>
        {
            Exception? error = null;
            try
            {
                string? dir = Environment.GetEnvironmentVariable("OVRPAGER_SPEAKER_DIR");
                Stream sink = Stream.Null;
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                    sink = File.Create(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.wav"));
                }
                using (sink) WaveFileWriter.WriteWavFileToStream(sink, source);
            }
            catch (Exception ex) { error = ex; }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        });
    }

    /// <summary>
    /// Stop does nothing in this stub, whereas NAudio's WaveOutEvent halts playback; here the whole
    /// stream is written out regardless.
    /// </summary>
    public void Stop() { }

    public void Dispose() { }
}

public readonly record struct WaveOutCapabilities(string ProductName);

public static class WaveOut
{
    /// <summary>
    /// This stub always reports one device and GetCapabilities ignores its device number, unlike
    /// NAudio, which reports the machine's real output devices.
    /// </summary>
    public static int DeviceCount => 1;

    public static WaveOutCapabilities GetCapabilities(int device) => new("Stand-in speaker (WAV files)");
}
