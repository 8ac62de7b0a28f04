using Concentus;
using Concentus.Enums;

namespace OvrPager.Engine.Audio;

/// <summary>
/// Opus codec driven by the managed Concentus implementation (pure C#, no native binary).
/// 48kHz mono, 20ms frames.
/// </summary>
public sealed class OpusCodec : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 1;                 // mono
    public const int FrameSize = 960;              // raw samples per frame (20 ms @ 48kHz mono)
    public const int BitrateBps = 32000;           // voice-optimized, high intelligibility

    /// <summary>
    /// Scratch output size per packet. Each packet is copied out at its exact encoded length.
    /// </summary>
    private const int MaxPacketBytes = 4000;
    private readonly IOpusEncoder _encoder;
    private readonly IOpusDecoder _decoder;
    private readonly object _encLock = new();
    private readonly object _decLock = new();

    public OpusCodec()
    {
        _encoder = OpusCodecFactory.CreateEncoder(
            SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = BitrateBps;
        _decoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels);
    }

    /// <summary>
    /// Encodes a mono 48 kHz PCM16 buffer into 20 ms Opus packets, one per frame. The last
    /// frame is zero-padded to a full frame.
    /// </summary>
    public byte[][] Encode(short[] pcm48kMono)
    {
        ArgumentNullException.ThrowIfNull(pcm48kMono);
        if (pcm48kMono.Length == 0) return Array.Empty<byte[]>();

        // Rounds up. For example, 1000 samples make 2 frames, and the second holds 40 samples
        // followed by 920 zeros.
        int frameCount = (pcm48kMono.Length + FrameSize - 1) / FrameSize;
        var packets = new byte[frameCount][];
        var frame = new short[FrameSize];
        var dst = new byte[MaxPacketBytes];
        // Encoder state carries across frames, so frames must be encoded in order by one caller at
        // a time.
        lock (_encLock)
        {
            for (int f = 0; f < frameCount; f++)
            {
                int start = f * FrameSize;
                int n = Math.Min(FrameSize, pcm48kMono.Length - start);
                Array.Copy(pcm48kMono, start, frame, 0, n);
                // Without this clear, the last frame would carry samples left over from the
                // previous frame.
                if (n < FrameSize) Array.Clear(frame, n, FrameSize - n);
                int len = _encoder.Encode(frame, FrameSize, dst, MaxPacketBytes);
                var packet = new byte[len];
                Array.Copy(dst, packet, len);
                packets[f] = packet;
            }
        }
        return packets;
    }

    /// <summary>
    /// Decodes every Opus packet of a clip back to 48 kHz mono PCM16, one 20 ms frame per
    /// packet. Null or empty packets are skipped.
    /// </summary>
    public short[] Decode(IEnumerable<byte[]> packets)
    {
        ArgumentNullException.ThrowIfNull(packets);
        var output = new List<short>();
        var window = new short[FrameSize];
        lock (_decLock)
        {
            foreach (var packet in packets)
            {
                if (packet is null || packet.Length == 0) continue;
                // FEC is off, and skipped null or empty packets leave no gap, so decoded audio is
                // shorter than the original instead of being concealed.
                int decoded = _decoder.Decode(packet, window, FrameSize, false);
                for (int i = 0; i < decoded; i++) output.Add(window[i]);
            }
        }
        return output.ToArray();
    }

    public void Dispose()
    {
        (_encoder as IDisposable)?.Dispose();
        (_decoder as IDisposable)?.Dispose();
    }
}
