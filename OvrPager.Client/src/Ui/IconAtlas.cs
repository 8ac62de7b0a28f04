using SkiaSharp;
using Svg.Skia;

namespace OvrPager.Client.Ui;

/// Renders the pack's SVG icons, tinted to the theme, and caches the resulting bitmaps so
/// the scene can reference them cheaply each frame. A missing SVG yields a blank icon rather
/// than throwing — the atlas degrades gracefully.
internal sealed class IconAtlas {
    private readonly string _dir;
    /// <summary>
    /// Failed loads are cached as null, so a missing or unparsable SVG is probed only once per
    /// name.
    /// </summary>
    private readonly Dictionary<string, SKPicture?> _pictures = new();
    private readonly Dictionary<string, SKBitmap?> _rasters = new();

    public IconAtlas(string iconsDir) { _dir = iconsDir; }

    private SKPicture? Picture(string name) {
        if (_pictures.TryGetValue(name, out var p)) return p;
        SKPicture? pic = null;
        try {
            var file = Path.Combine(_dir, name + ".svg");
            if (File.Exists(file)) pic = new SKSvg().Load(file);
        } catch { pic = null; }
        _pictures[name] = pic;
        return pic;
    }

    /// <summary>
    /// One bitmap per name and whole-pixel size; sizes below 1 are clamped to 1.
    /// </summary>
    private SKBitmap? Raster(string name, int size) {
        if (size < 1) size = 1;
        var key = name + "@" + size;
        if (_rasters.TryGetValue(key, out var cached)) return cached;
        var pic = Picture(name);
        if (pic is null) return null;

        var bmp = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var c = new SKCanvas(bmp)) {
            c.Clear(SKColors.Transparent);
            var cull = pic.CullRect;
            // Scales by the longer side, which keeps the aspect ratio. For example, a 24x12 cull
            // at size 48 gives scale 2, a 48x24 glyph and a 12 px vertical offset.
            var extent = Math.Max(cull.Width, cull.Height);
            if (extent <= 0) extent = size;
            var scale = size / extent;                      // fit the glyph inside, centred
            c.Translate((size - cull.Width * scale) / 2f, (size - cull.Height * scale) / 2f);
            c.Scale(scale);
            c.Translate(-cull.Left, -cull.Top);
            c.DrawPicture(pic);
        }
        _rasters[key] = bmp;
        return bmp;
    }

    /// Draw the icon centred at (cx,cy), `size` px square, all opaque pixels recolored to
    /// `tint`.
    public void Draw(SKCanvas canvas, string name, float cx, float cy, float size, SKColor tint) {
        // Rounding lets nearby sizes such as 31.6 and 32.4 share the cached 32 px raster.
        var px = (int)MathF.Round(size);
        var bmp = Raster(name, px);
        if (bmp is null) return;
        using var paint = new SKPaint();
        // SrcIn keeps the icon's alpha and replaces its colour with the tint.
        paint.ColorFilter = SKColorFilter.CreateBlendMode(tint, SKBlendMode.SrcIn);
        paint.IsAntialias = false;                          // chunky, screen-filling pixels
        canvas.DrawBitmap(bmp, cx - px / 2f, cy - px / 2f, paint);
    }

    public bool Has(string name) => Picture(name) is not null;
}
