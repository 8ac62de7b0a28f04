namespace OvrPager.Core
{
/// <summary>
/// Capture starts with StartCapture and ends with either StopCaptureAndEncode or CancelCapture.
/// </summary>
public interface IAudioEngine : IDisposable
{
    void StartCapture();
    byte[] StopCaptureAndEncode();
    void CancelCapture();
    void Play(byte[] clip);
    /// <summary>Available playback devices; empty = system default.</summary>
    IReadOnlyList<string> OutputDevices { get; }
    /// <summary>Selected playback device; empty = default.</summary>
    string OutputDevice { get; set; }
    bool DuckOtherAudio { get; set; }
}
}
