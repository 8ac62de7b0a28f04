/*
 * Builds four short notification tones once, when the class is first used, and hands them out as
 * cached 16-bit mono PCM. Render lays each cue's notes end to end, RenderNote fills each slot with
 * an enveloped sine plus octave, and ToPcm16 scales the whole cue to one peak and packs it.
 */
using System;

namespace OvrPager.Engine.Audio;

/// <summary>Which cue to play.</summary>
internal enum CueType
{
    /// <summary>Rising "channel open" chirp — you started a recording.</summary>
    RecordStart,
    /// <summary>High multi-note "sent" chime — the recording went out.</summary>
    Sent,
    /// <summary>Descending "cancelled" blip — the recording was dropped / rejected.</summary>
    Cancelled,
    /// <summary>Falling "incoming" note — a peer started talking.</summary>
    Incoming,
}

/// <summary>
/// Tiny audio cues for a walkie-talkie press: a rising "channel open" when you start a
/// recording, a "sent" chime when it goes out, a "cancelled" blip and an "incoming" note.
/// The tones are synthesised at runtime (soft sine + an octave harmonic, short enveloped notes)
/// rather than shipped as assets.
/// </summary>
internal static class SoundCues
{
    private const int SampleRate = 48000;
    private const double PeakAmplitude = 0.5; // of full scale — a cue, not a blast

    private const double A5 = 880.00, Cs6 = 1108.73, E6 = 1318.51, Gs5 = 830.61;

    /// <summary>
    /// These run at type initialization. A note's Gain only sets its level relative to the cue's
    /// other notes, because ToPcm16 rescales the whole cue afterwards.
    /// </summary>
    private static readonly byte[] _recordStart = Render(new Note(A5, 0.07, 0.95), new Note(E6, 0.075, 1.0));
    private static readonly byte[] _sent        = Render(new Note(A5, 0.09, 0.85), new Note(Cs6, 0.09, 0.92), new Note(E6, 0.20, 1.0));
    private static readonly byte[] _cancelled   = Render(new Note(E6, 0.07, 0.60), new Note(A5, 0.09, 0.55));
    private static readonly byte[] _incoming    = Render(new Note(E6, 0.11, 0.70), new Note(Gs5, 0.22, 0.65));

    /// <summary>PCM 16-bit, mono, 48 kHz bytes for a cue.</summary>
    public static byte[] Pcm(CueType cue) => cue switch
    {
        CueType.RecordStart => _recordStart,
        CueType.Sent => _sent,
        CueType.Cancelled => _cancelled,
        CueType.Incoming => _incoming,
        _ => Array.Empty<byte>(),
    };

    /// <summary>Exact length of a cue in milliseconds.</summary>
    public static int DurationMs(CueType cue)
    {
        // Pcm returns the cached array itself, so writing into it would change the cue for every
        // later call. An unknown cue yields an empty array and so 0 ms.
        int samples = Pcm(cue).Length / 2;
        // There are two bytes per sample, and the division truncates. For example, RecordStart's
        // 3360 + 3600 = 6960 samples give 145 ms.
        return (int)(samples * 1000L / SampleRate);
    }

    private readonly record struct Note(double Freq, double Seconds, double Gain);

    /// <summary>
    /// Sizes each note first by truncating seconds times rate, so 0.07 s becomes 3360 samples. Then
    /// it renders the notes back to back with no gap or overlap.
    /// </summary>
    private static byte[] Render(params Note[] notes)
    {
        int total = 0;
        var lengths = new int[notes.Length];
        for (int i = 0; i < notes.Length; i++)
        {
            int n = (int)(notes[i].Seconds * SampleRate);
            lengths[i] = n;
            total += n;
        }

        var samples = new float[total];
        int offset = 0;
        for (int i = 0; i < notes.Length; i++)
        {
            RenderNote(samples, offset, lengths[i], notes[i]);
            offset += lengths[i];
        }

        return ToPcm16(samples);
    }

    private static void RenderNote(float[] buf, int start, int length, Note note)
    {
        if (length <= 0) return;
        const int Attack = 240;          // ~5 ms linear fade-in (kills the click at the start)
        double w = 2.0 * Math.PI * note.Freq / SampleRate;
        double w2 = w * 2.0;             // soft 2nd harmonic — adds body, no real dissonance
        // The ramp is never longer than the note, and it is at least one sample so the division
        // below never divides by zero.
        int attack = Math.Min(length, Attack);
        if (attack < 1) attack = 1;
        // The decay starts only after the ramp, so by the note's end the envelope is just above
        // e^-3.5, about 3%.
        double tau = length / 3.5;       // exponential decay across the note
        for (int i = 0; i < length; i++)
        {
            double env = i < attack ? (double)i / attack : Math.Exp(-(i - attack) / tau);
            double s = Math.Sin(w * i) + 0.18 * Math.Sin(w2 * i);
            // The fundamental plus the 0.18 harmonic reaches at most 1.18, so this keeps the raw
            // wave within ±1 before gain.
            s /= 1.18;
            buf[start + i] = (float)(s * env * note.Gain);
        }
    }

    /// <summary>
    /// The cue's own peak maps to PeakAmplitude, so the top sample is near 16383. Each sample is
    /// written as a signed short, low byte first.
    /// </summary>
    private static byte[] ToPcm16(float[] samples)
    {
        float peak = 0f;
        foreach (var s in samples) { var a = Math.Abs(s); if (a > peak) peak = a; }
        double scale = peak > 1e-6 ? PeakAmplitude / peak : 0; // silence stays silence

        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            double v = samples[i] * scale * 32767.0;
            if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
            var s16 = (short)v;
            pcm[i * 2] = (byte)(s16 & 0xFF);
            pcm[i * 2 + 1] = (byte)((s16 >> 8) & 0xFF);
        }

        return pcm;
    }
}
