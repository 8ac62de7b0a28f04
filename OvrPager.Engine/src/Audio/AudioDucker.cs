using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace OvrPager.Engine.Audio;

/// <summary>
/// Windows per-app volume ducking: while ducked, every OTHER process's audio session is turned down
/// (not muted) and the levels are restored on unduck. This walks the default render endpoint's
/// WASAPI audio sessions via NAudio.CoreAudioApi.
///
/// Failures are swallowed — ducking is a convenience and must never break recording/playback. Sessions
/// that belong to this process (or that are expired, already quiet, or can't be opened) are skipped.
/// Reference-counted: nested ducks/unducks (e.g. rapid PTT presses) keep the ducked state until the
/// last caller unducks, and a pending count for unduck-before-duck is silently ignored.
/// </summary>
internal sealed class AudioDucker
{
    /// <summary>
    /// Sessions at or below 0.2 are left alone. For example, an app at 0.15 stays at 0.15 and is
    /// not restored later.
    /// </summary>
    private const float DuckLevel = 0.2f; // other app audio to 20% while ducked

    private readonly object _sync = new();
    private readonly int _ownPid;

    // Guarded by _sync:
    private int _depth;                 // duck calls minus restores actually applied (>= 0)
    /// <summary>
    /// Only the first nested Duck sets this, and only the final Unduck releases it.
    /// </summary>
    private MMDevice? _device;          // held open while ducked so sessions stay enumerable
    private readonly List<(SimpleAudioVolume Session, float Original)> _ducked = new();

    public AudioDucker()
    {
        try { _ownPid = Process.GetCurrentProcess().Id; }
        catch { _ownPid = -1; }
    }

    public void Duck()
    {
        lock (_sync)
        {
            // The increment happens even when the device lookup below fails, so every Duck still
            // needs a matching Unduck to bring the count back to zero.
            if (_depth++ > 0) return; // already ducked

            try
            {
                using var enumerator = new MMDeviceEnumerator();
                _device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var sessions = _device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    try
                    {
                        var session = sessions[i];
                        // If the process ID could not be read, _ownPid is -1, no session matches
                        // it, and this process gets ducked too.
                        if ((int)session.GetProcessID == _ownPid) continue;          // our own process
                        if (session.State == AudioSessionState.AudioSessionStateExpired) continue;

                        var volume = session.SimpleAudioVolume;
                        float original = volume.Volume;
                        if (original <= DuckLevel) continue;                          // already quieter

                        _ducked.Add((volume, original));
                        volume.Volume = DuckLevel;
                    }
                    catch
                    {
                        // One bad session (access denied, torn down mid-enumeration) is skipped.
                    }
                }
            }
            catch
            {
                // No default render device / COM failure: ducking silently does nothing.
            }
        }
    }

    public void Unduck()
    {
        lock (_sync)
        {
            if (_depth <= 0) return; // nothing applied (e.g. Unduck without matching Duck)
            if (--_depth > 0) return; // still ducked by an outer caller

            // Each saved volume is restored, overwriting any change the user made during the duck.
            foreach (var (session, original) in _ducked)
            {
                try { session.Volume = original; }
                catch { /* session may have gone away while ducked */ }
            }
            _ducked.Clear();

            try { _device?.Dispose(); }
            catch { /* already gone */ }
            _device = null;
        }
    }
}
