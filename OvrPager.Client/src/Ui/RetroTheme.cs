using SkiaSharp;

namespace OvrPager.Client.Ui;

/// Shared retro palette + pixel-art drawing helpers for the arcade redesign.
/// Every surface is dark indigo; readable text is cream (never stark white); status reads
/// via lamp COLOR; bevels and rivets give the "cabinet" parts a tactile depth.
internal static class RetroTheme {
    // ---- Panels (indigo) ----
    public static readonly SKColor Void = new(11, 9, 23);            // panel backing
    public static readonly SKColor Panel = new(30, 27, 54);          // cabinet face
    public static readonly SKColor PanelHi = new(44, 40, 80);        // raised/hover face
    public static readonly SKColor PanelInk = new(22, 19, 41);       // sunken well face
    public static readonly SKColor BevelHi = new(110, 106, 176);
    public static readonly SKColor BevelLo = new(12, 10, 28);
    public static readonly SKColor Outline = new(5, 4, 14);

    // ---- Readable text (warm, never white) ----
    public static readonly SKColor Cream = new(246, 240, 226);        // primary
    public static readonly SKColor CreamDim = new(174, 167, 206);     // secondary / order
    public static readonly SKColor CreamFaint = new(112, 106, 144);   // meta / "now"
    public static readonly SKColor InkShadow = new(7, 5, 18);         // text drop shadow

    // ---- Status palette ----
    public static readonly SKColor Green = new(77, 224, 108);
    public static readonly SKColor GreenDk = new(24, 122, 51);
    public static readonly SKColor Red = new(255, 69, 94);           // record lamp
    public static readonly SKColor RedDk = new(126, 18, 40);
    public static readonly SKColor RedTrack = new(59, 24, 40);       // countdown track well
    public static readonly SKColor Cyan = new(92, 200, 255);          // talking
    public static readonly SKColor CyanDk = new(28, 102, 158);
    public static readonly SKColor Yellow = new(255, 203, 61);        // talking-back
    public static readonly SKColor Pink = new(255, 111, 181);         // isolated
    public static readonly SKColor Offline = new(86, 82, 116);
    public static readonly SKColor Warn = new(255, 178, 61);
    public static readonly SKColor WarnDk = new(122, 78, 14);
    public static readonly SKColor Dnd = new(176, 122, 200);          // do not disturb (purple)
    public static readonly SKColor DndDk = new(77, 50, 92);

    private static readonly string AssetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");

    private static SKTypeface? _pixel, _body;

    /// <summary>
    /// Tried in order: the bundled font file, then Consolas Bold, then the default typeface. The
    /// result is cached after the first access.
    /// </summary>
    public static SKTypeface Pixel => _pixel ??= (File.Exists(Path.Combine(AssetsDir, "fonts", "PressStart2P-Regular.ttf"))
        ? SKTypeface.FromFile(Path.Combine(AssetsDir, "fonts", "PressStart2P-Regular.ttf"))
        : null)
        ?? SKTypeface.FromFamilyName("Consolas", SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
        ?? SKTypeface.Default;

    public static SKTypeface Body => _body ??= SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.SemiBold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)
        ?? SKTypeface.Default;

    public static string IconsDir => Path.Combine(AssetsDir, "icons");

    /// Pixel-art text with a hard dark drop shadow (one-bit, crisp). Returns the advance width.
    public static float PixelText(SKCanvas canvas, string text, float x, float y, float size,
                                  SKColor color, SKTextAlign align = SKTextAlign.Left,
                                  bool shadow = true, float shadowDy = 4f) {
        // Aliased edging with no subpixel placement keeps glyph edges hard at any size.
        using var font = new SKFont(Pixel, size, 1f, 0f) { Edging = SKFontEdging.Alias, Subpixel = false };
        if (shadow) {
            using var ink = new SKPaint { Color = InkShadow, IsAntialias = false };
            // The shadow goes down first and is offset by a whole number of pixels, so the text
            // covers it with crisp edges.
            canvas.DrawText(text, x + Snap(shadowDy), y + Snap(shadowDy), align, font, ink);
        }
        using var paint = new SKPaint { Color = color, IsAntialias = false };
        canvas.DrawText(text, x, y, align, font, paint);
        // The advance covers the text only, not the shadow offset.
        return font.MeasureText(text);
    }

    public static float PixelMeasure(string text, float size) {
        using var font = new SKFont(Pixel, size, 1f, 0f);
        return font.MeasureText(text);
    }

    /// A beveled rounded panel filled with `face`. `raised` panels read as cabinet parts that
    /// stand proud of the dark ground; `pressed` (used for wells/keycaps) bevels inward.
    public static void BevelRect(SKCanvas canvas, SKRect r, SKColor face, bool raised, float bevel = 6f, float radius = 8f) {
        // Edges are snapped to whole pixels so the unantialiased bevel bands line up with the
        // pixel grid.
        r = new SKRect(Snap(r.Left), Snap(r.Top), Snap(r.Right), Snap(r.Bottom));
        var rrect = new SKRoundRect(r, radius);

        // outer outline
        using (var o = new SKPaint { Color = Outline, IsAntialias = true })
            canvas.DrawRoundRect(new SKRoundRect(Inflate(r, 2f), radius + 2f), o);

        // face fill
        using (var fill = new SKPaint { Color = face, IsAntialias = true })
            canvas.DrawRoundRect(rrect, fill);

        // inner bevel: light on top-left, dark on bottom-right (reversed when "pressed")
        var hi = raised ? BevelHi : BevelLo;
        var lo = raised ? BevelLo : BevelHi;
        // Save and Restore keep the rounded clip from leaking into the caller's later drawing.
        canvas.Save();
        canvas.ClipRoundRect(rrect, SKClipOperation.Intersect, antialias: true);
        using (var top = new SKPaint { Color = hi, IsAntialias = false, Style = SKPaintStyle.Fill })
        using (var bot = new SKPaint { Color = lo, IsAntialias = false, Style = SKPaintStyle.Fill }) {
            canvas.DrawRect(new SKRect(r.Left, r.Top, r.Right, r.Top + bevel), top);
            canvas.DrawRect(new SKRect(r.Left, r.Top, r.Left + bevel, r.Bottom), top);
            // The dark bands are drawn after the light ones, so they win at the top-right and
            // bottom-left corners where the bands overlap.
            canvas.DrawRect(new SKRect(r.Left, r.Bottom - bevel, r.Right, r.Bottom), bot);
            canvas.DrawRect(new SKRect(r.Right - bevel, r.Top, r.Right, r.Bottom), bot);
        }
        canvas.Restore();
    }

    /// A chunky pixel rivet/bolt with a highlight pixel, for cabinet corners.
    public static void Rivet(SKCanvas canvas, float cx, float cy, float r) {
        using (var o = new SKPaint { Color = Outline, IsAntialias = true })
            canvas.DrawCircle(cx, cy, r + 1.5f, o);
        using (var fill = new SKPaint { Color = PanelHi, IsAntialias = true })
            canvas.DrawCircle(cx, cy, r, fill);
        using (var hi = new SKPaint { Color = BevelHi, IsAntialias = true })
            canvas.DrawCircle(cx - r * 0.28f, cy - r * 0.28f, r * 0.42f, hi);
        // The stroke never drops below 2 px, so the slot stays visible on small rivets.
        using (var lo = new SKPaint { Color = BevelLo, IsAntialias = false, StrokeWidth = Math.Max(2f, r * 0.28f), StrokeCap = SKStrokeCap.Butt })
            canvas.DrawLine(cx - r * 0.55f, cy + r * 0.18f, cx + r * 0.55f, cy + r * 0.18f, lo);
    }

    /// <summary>
    /// Alpha is kept. Dim(Green, 0.5) gives (38, 112, 54), because each channel is truncated by the
    /// byte cast.
    /// </summary>
    public static SKColor Dim(SKColor c, float f) => new((byte)(c.Red * f), (byte)(c.Green * f), (byte)(c.Blue * f), c.Alpha);
    /// <summary>
    /// Moves each channel toward 255 by fraction a, keeping alpha: 0 leaves the colour as is and 1
    /// gives white. Panel at 0.5 gives (142, 141, 154).
    /// </summary>
    public static SKColor Lighten(SKColor c, float a) => new(
        (byte)(c.Red + (255 - c.Red) * a), (byte)(c.Green + (255 - c.Green) * a), (byte)(c.Blue + (255 - c.Blue) * a), c.Alpha);

    /// <summary>
    /// MathF.Round rounds halves to even, so 2.5 snaps to 2 and 3.5 snaps to 4.
    /// </summary>
    public static float Snap(float v) => MathF.Round(v);
    private static SKRect Inflate(SKRect r, float d) => new(r.Left - d, r.Top - d, r.Right + d, r.Bottom + d);
}
