using SkiaSharp;

namespace OvrPager.Engine.Media;

/// <summary>
/// Center-square-crop + fixed-size decode-and-reencode pipeline so any
/// avatar bytes we send or store fit the wire cap regardless of the camera's
/// native resolution. Failures (corrupt image, Skia decode error, oversize
/// output) return null and the caller silently omits the avatar (non-fatal).
/// </summary>
public static class AvatarImage
{
    /// <summary>Output square dimension — matches what the renderer expects.</summary>
    public const int Size = 128;

    /// <summary>Max bytes an inbound (peer) avatar may carry.</summary>
    public const int MaxInboundBytes = 96 * 1024;

    /// <summary>Max bytes accepted from the local photo picker.</summary>
    public const int MaxPickBytes = 16 * 1024 * 1024;

    /// <summary>Decode-bomb ceiling on the source image (megapixels → pixels).</summary>
    private const long MaxSourcePixels = 64L * 1024 * 1024;

    /// <summary>Output JPEG cap.</summary>
    private const int MaxOutputBytes = 48 * 1024;

    /// <summary>
    /// JPEG quality for the 128 px output; the result must still fit within MaxOutputBytes.
    /// </summary>
    private const int Quality = 82;

    /// <summary>
    /// Decode <paramref name="raw"/> (bounded by <paramref name="maxInputBytes"/>),
    /// center-crop to a square, scale to <see cref="Size"/>×<see cref="Size"/>,
    /// and re-encode as JPEG. Returns null on any failure.
    /// </summary>
    public static byte[]? Normalize(byte[]? raw, int maxInputBytes)
    {
        // Input size is checked before any decode, so oversize input never reaches Skia.
        if (raw is null || raw.Length == 0 || raw.Length > maxInputBytes) return null;

        try
        {
            using var ms = new MemoryStream(raw, writable: false);
            using var codec = SKCodec.Create(ms);
            if (codec is null) return null;

            var info = codec.Info;
            if (info.Width <= 0 || info.Height <= 0) return null;
            // Pixels-based decode-bomb ceiling: a 4 MB PNG can declare
            // 30000×30000 and blow up to ~3.6 GB when decoded.
            if ((long)info.Width * info.Height > MaxSourcePixels) return null;

            using var source = SKBitmap.Decode(codec);
            if (source is null || source.Width <= 0 || source.Height <= 0) return null;

            // Center square crop: 1920×1080 gives side 1080 and srcX 420, srcY 0.
            var side = Math.Min(source.Width, source.Height);
            var srcX = (source.Width - side) / 2f;
            var srcY = (source.Height - side) / 2f;

            using var surface = SKSurface.Create(new SKImageInfo(Size, Size, SKColorType.Rgba8888, SKAlphaType.Opaque));
            if (surface is null) return null;

            var canvas = surface.Canvas;
            // The surface is opaque, so any transparency in the source is drawn over black.
            canvas.Clear(SKColors.Black);
            using (var image = SKImage.FromBitmap(source))
            using (var paint = new SKPaint { IsAntialias = true })
            {
                var src = new SKRect(srcX, srcY, srcX + side, srcY + side);
                var dst = new SKRect(0, 0, Size, Size);
                canvas.DrawImage(image, src, dst, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
            }
            canvas.Flush();

            using var snapshot = surface.Snapshot();
            using var data = snapshot.Encode(SKEncodedImageFormat.Jpeg, Quality);
            if (data is null) return null;
            var bytes = data.ToArray();
            // Output over the cap is dropped rather than re-encoded at a lower quality.
            return bytes.Length <= MaxOutputBytes ? bytes : null;
        }
        catch
        {
            return null;
        }
    }
}
