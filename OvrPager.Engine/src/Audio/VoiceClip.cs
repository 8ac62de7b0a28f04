/*
 * Packs a list of compressed voice packets into one byte blob and reads them back, copying each
 * packet's bytes unchanged. Serialize sizes the blob in one pass, rejecting any packet too long
 * for a two-byte length, then writes the header and length-prefixed packets in a second pass.
 * TryDeserialize walks the same layout with bounds checks and reports any mismatch as false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Buffers.Binary;

namespace OvrPager.Engine.Audio;

/// <summary>
/// A voice recording at rest: its raw Opus packets wrapped in a tiny versioned container so a
/// recording can be listened back and re-sent without ever being decoded — the Opus bytes are
/// stored and replayed verbatim, which keeps a round-trip bit-identical.
/// Layout (little-endian): "FTV1" (4), sample rate Int32, channel count byte, packet count Int32,
/// then per packet a UInt16 length followed by that many bytes.
/// </summary>
public static class VoiceClip
{
    private const int MaxPackets = 4600;

    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("FTV1");

    /// <summary>Serialize packets into a voice-clip byte blob.</summary>
    public static byte[] Serialize(IReadOnlyList<byte[]> packets)
    {
        ArgumentNullException.ThrowIfNull(packets);

        // The header is 4 + 4 + 1 + 4 = 13 bytes. Two packets of 3 and 5 bytes make 13 + 5 + 7 =
        // 25.
        int size = Magic.Length + 4 + 1 + 4;
        foreach (var p in packets)
        {
            if (p.Length > ushort.MaxValue) throw new ArgumentException($"Opus packet too large to serialize: {p.Length} bytes.");
            size += 2 + p.Length;
        }

        var buf = new byte[size];
        var span = buf.AsSpan();
        var offset = 0;
        Magic.CopyTo(span);
        offset += Magic.Length;
        // The rate and channel count are always written as 48000 and 1, whatever the packets hold.
        // The reader returns whatever was stored.
        BinaryPrimitives.WriteInt32LittleEndian(span[offset..], OpusCodec.SampleRate);
        offset += 4;
        span[offset++] = OpusCodec.Channels;
        BinaryPrimitives.WriteInt32LittleEndian(span[offset..], packets.Count);
        offset += 4;
        foreach (var p in packets)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)p.Length);
            offset += 2;
            p.CopyTo(span[offset..]);
            offset += p.Length;
        }
        return buf;
    }

    /// <summary>Parse a voice clip; <c>false</c> means the blob isn't a clip (or is truncated/corrupt).</summary>
    public static bool TryDeserialize(byte[]? data, out List<byte[]> packets, out int sampleRate, out byte channels)
    {
        packets = [];
        sampleRate = 0;
        channels = 0;
        if (data is null) return false;

        var span = data.AsSpan();
        var offset = 0;
        if (span.Length < Magic.Length + 4 + 1 + 4) return false;
        if (!span[..Magic.Length].SequenceEqual(Magic)) return false;
        offset += Magic.Length;

        // On a later false return, these out values and the packet list may already be partly
        // filled.
        sampleRate = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
        offset += 4;
        channels = span[offset]; offset += 1;
        var count = BinaryPrimitives.ReadInt32LittleEndian(span[offset..]);
        offset += 4;
        // The count is bounded before any packet is read, so a corrupt header cannot drive a huge
        // loop. Zero packets is valid.
        if (count < 0 || count > MaxPackets) return false;

        for (var i = 0; i < count; i++)
        {
            // Each length and its payload is checked against the end of the data. Bytes after the
            // last packet are ignored.
            if (offset + 2 > span.Length) return false;
            var len = BinaryPrimitives.ReadUInt16LittleEndian(span[offset..]);
            offset += 2;
            if (offset + len > span.Length) return false;
            packets.Add(span.Slice(offset, len).ToArray());
            offset += len;
        }
        return true;
    }
}
