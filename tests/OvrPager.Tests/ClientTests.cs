/*
 * Unit tests for the VR client's poke input, hit regions, pose math, easing curves and Skia
 * drawing helpers, each building small inputs by hand and asserting on the returned frames,
 * numbers or pixels. The PokeDetector tests feed one detector a series of Evaluate calls with
 * rising timestamps, so their results depend on call order and on the state the detector keeps
 * between calls.
 */
using System.Numerics;
using OvrPager.Client.Ui;
using OvrPager.Client.Vr;
using OvrPager.Core;
using SkiaSharp;
using Valve.VR;

namespace OvrPager.Tests;

public class ClientTests
{
    /// <summary>
    /// Each tile wraps a fresh Contact, so the poke tests can check with Assert.Same which exact
    /// tile a frame refers to.
    /// </summary>
    private static ContactView View(string name) => new() { Contact = new Contact { Name = name } };

    [Fact]
    public void Poke_RecordsAfterDwellAndEndsWhenWellClear()
    {
        var sam = View("Sam");
        var lee = View("Lee");
        HitRegion[] regions = [new(HitRegion.Kind.Contact, sam, 0.1f, 0.1f, 0.2f, 0.2f), new(HitRegion.Kind.Contact, lee, 0.6f, 0.1f, 0.2f, 0.2f)];
        var poke = new PokeDetector();
        // The timing shows the dwell: a touch starting at 1.00 has not begun recording at 1.10 but
        // has at 1.16, so the required dwell lies between 0.10 and 0.16 seconds.
        Assert.Null(poke.Evaluate(regions, true, 0.2f, 0.2f, 0.01f, 1.00).BeginRecord);     // arms
        Assert.Null(poke.Evaluate(regions, true, 0.2f, 0.2f, 0.01f, 1.10).BeginRecord);     // dwelling
        Assert.Same(sam, poke.Evaluate(regions, true, 0.2f, 0.2f, 0.01f, 1.16).BeginRecord);
        // Lifting a little (between touch and release depth) keeps recording.
        var wobble = poke.Evaluate(regions, true, 0.2f, 0.2f, 0.07f, 1.20);
        Assert.Null(wobble.EndRecord);
        Assert.Same(sam, wobble.HoveredContact);
        // Depth 0.07 kept the recording open, but 0.2 is past the release depth, so this frame
        // ends it.
        Assert.Same(sam, poke.Evaluate(regions, true, 0.2f, 0.2f, 0.2f, 1.30).EndRecord);
        Assert.False(poke.IsRecording);

        // Sliding onto another contact ends the first recording and arms the next one.
        poke.Evaluate(regions, true, 0.2f, 0.2f, 0f, 2.0);
        // Sam's recording begins somewhere in these touches. Then u moves to 0.7, inside Lee's box
        // (0.6 to 0.8), which ends Sam's recording at 2.3; Lee's begins at 2.5, after its own
        // dwell.
        poke.Evaluate(regions, true, 0.2f, 0.2f, 0f, 2.2);
        var slide = poke.Evaluate(regions, true, 0.7f, 0.2f, 0f, 2.3);
        Assert.Same(sam, slide.EndRecord);
        Assert.Same(lee, poke.Evaluate(regions, true, 0.7f, 0.2f, 0f, 2.5).BeginRecord);
        // Reset hands back the contact whose recording was still open, here Lee.
        Assert.Same(lee, poke.Reset());
        // An untracked tip presses nothing.
        Assert.Null(poke.Evaluate(regions, false, 0.2f, 0.2f, 0f, 3.0).HoveredContact);
    }

    [Fact]
    public void Poke_ChannelTalkAndButtonLatch()
    {
        HitRegion[] regions = [new(HitRegion.Kind.ChannelTalk, null, 0f, 0f, 0.5f, 0.5f), new(HitRegion.Kind.More, null, 0.6f, 0f, 0.2f, 0.2f)];
        var poke = new PokeDetector();
        // Channel talk also waits for the dwell: a touch at 0.0 gives nothing yet, and the same
        // touch at 0.2 begins it. Depth 0.5 then ends it.
        Assert.False(poke.Evaluate(regions, true, 0.2f, 0.2f, 0f, 0.0).BeginChannelTalk);
        Assert.True(poke.Evaluate(regions, true, 0.2f, 0.2f, 0f, 0.2).BeginChannelTalk);
        Assert.True(poke.Evaluate(regions, true, 0.2f, 0.2f, 0.5f, 0.3).EndChannelTalk);

        // A button fires on the first touching frame, with no dwell, unlike contacts and channel
        // talk.
        Assert.Equal(HitRegion.Kind.More, poke.Evaluate(regions, true, 0.7f, 0.1f, 0f, 1.0).ButtonActivated?.Type);
        Assert.Null(poke.Evaluate(regions, true, 0.7f, 0.1f, 0f, 1.1).ButtonActivated);      // latched
        poke.Evaluate(regions, true, 0.9f, 0.9f, 0f, 1.2);                                     // off every button
        Assert.NotNull(poke.Evaluate(regions, true, 0.7f, 0.1f, 0f, 1.3).ButtonActivated);
    }

    [Fact]
    public void HitRegion_ContactIsASlackCircle_ButtonsAreInclusiveBoxes()
    {
        // The disk is centred at (50,50) with radius 50. (107,50) lies 57 from the centre and
        // still counts, so there is slack of at least 7. (2,2) is inside the box but about 67.9
        // from the centre, so it misses.
        var disk = new HitRegion(HitRegion.Kind.Contact, null, 0, 0, 100, 100);
        Assert.True(disk.Contains(107, 50));
        Assert.False(disk.Contains(2, 2));
        var button = new HitRegion(HitRegion.Kind.Back, null, 0, 0, 10, 10);
        // The right and bottom edges at 10 belong to the button, and 10.1 is just outside.
        Assert.True(button.Contains(10, 10));
        Assert.False(button.Contains(10.1f, 5));
    }

    [Fact]
    public void VrMath_ConvertsOpenVrPosesAndProjectsOntoThePanel()
    {
        // Identity rotation with translation in m3, m7 and m11, which is the last column of the
        // 3x4 OpenVR pose.
        var pose = new HmdMatrix34_t { m0 = 1, m5 = 1, m10 = 1, m3 = 1, m7 = 2, m11 = 3 };
        var m = VrMath.ToMatrix(pose);
        Assert.Equal(new Vector3(1, 2, 3), VrMath.Origin(m));
        var back = VrMath.ToHmd(VrMath.OffsetTransform(new Vector3(1, 2, 3), 0, 90, 0));
        Assert.Equal((1f, 2f, 3f), (back.m3, back.m7, back.m11));
        Assert.Equal(1f, back.m2, 5);                           // yaw 90: local +Z points to world +X

        var panel = VrMath.OffsetTransform(new Vector3(0, 1, -1), 0, 0, 0);
        // Panel at (0,1,-1), 0.4 wide and 0.3 tall. The point is offset (0.1, 0.075, 0.02) from
        // the panel. So u = 0.5 + 0.1/0.4 = 0.75, v = 0.5 - 0.075/0.3 = 0.25 (v grows downward),
        // and depth is the 0.02 in front of the panel.
        var (u, v, depth) = VrMath.ProjectToPanel(new Vector3(0.1f, 1.075f, -0.98f), panel, 0.4f, 0.3f);
        Assert.Equal(0.75f, u, 4);
        Assert.Equal(0.25f, v, 4);
        Assert.Equal(0.02f, depth, 4);
        // A degenerate all-zero panel transform yields NaN coordinates rather than an exception.
        Assert.True(float.IsNaN(VrMath.ProjectToPanel(Vector3.Zero, new Matrix4x4(), 1, 1).u));
    }

    [Fact]
    public void Easing_CurvesMeetTheirEndPoints()
    {
        Func<float, float>[] curves = [Easing.Smooth, Easing.OutCubic, Easing.InCubic, Easing.OutQuart, t => Easing.OutBack(t), t => Easing.OutElastic(t)];
        foreach (var f in curves)
        {
            Assert.Equal(0f, f(0f), 5);
            Assert.Equal(1f, f(1f), 5);
            // Inputs past 1 give 1, so callers may pass overshooting progress.
            Assert.Equal(1f, f(7f), 5);
        }
        Assert.Equal(1f, Easing.Bell(0.5f), 5);
        Assert.Equal(0f, Easing.Bell(1f), 5);
        Assert.Equal(0f, Easing.Phase(5, 0, 1));
        Assert.Equal(0.5f, Easing.Phase(5, 4, 2));
    }

    [Fact]
    public void RetroThemeAndIconAtlas_DrawIntoABitmap()
    {
        string icons = TestKit.TempDir();
        // The icon is a black 16-pixel square. The atlas exposes it by its file name without the
        // extension, as Has("dot") shows.
        File.WriteAllText(Path.Combine(icons, "dot.svg"),
            "<svg xmlns='http://www.w3.org/2000/svg' width='24' height='24'><rect x='4' y='4' width='16' height='16' fill='black'/></svg>");
        var atlas = new IconAtlas(icons);
        using var bmp = new SKBitmap(100, 100);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);

        RetroTheme.BevelRect(canvas, new SKRect(10, 10, 50, 50), RetroTheme.Panel, raised: true);
        // Top-left edges take the light bevel colour, right edges the dark one, and the middle is
        // filled with the given panel colour.
        Assert.Equal(RetroTheme.BevelHi, bmp.GetPixel(12, 30));                // light top-left bevel
        Assert.Equal(RetroTheme.BevelLo, bmp.GetPixel(48, 30));
        Assert.Equal(RetroTheme.Panel, bmp.GetPixel(30, 30));
        Assert.True(RetroTheme.PixelText(canvas, "HI", 10, 90, 12, RetroTheme.Cream) > 0);

        Assert.True(atlas.Has("dot"));
        Assert.False(atlas.Has("missing"));
        atlas.Draw(canvas, "dot", 75, 25, 24, RetroTheme.Green);
        atlas.Draw(canvas, "missing", 75, 75, 24, RetroTheme.Green);
        // The black source square comes out in the requested green, so Draw recolours the icon.
        // The unknown name draws nothing, which leaves (75,75) transparent.
        Assert.Equal(RetroTheme.Green, bmp.GetPixel(75, 25));
        Assert.Equal(0, bmp.GetPixel(75, 75).Alpha);
    }
}
