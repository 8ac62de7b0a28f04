using OvrPager.Engine.Media;
using SkiaSharp;

namespace OvrPager.Tests;

public class ImageTests
{
    /// <summary>A PNG of the given size: left half red, right half blue.</summary>
    public static byte[] Png(int width, int height)
    {
        using var bmp = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(SKColors.Red);
            using var blue = new SKPaint { Color = SKColors.Blue };
            canvas.DrawRect(width / 2f, 0, width / 2f, height, blue);
        }
        return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    [Fact]
    public void AvatarNormalize_CropsToSquareJpeg_AndRefusesBadInput()
    {
        var jpeg = AvatarImage.Normalize(Png(400, 200), AvatarImage.MaxPickBytes);
        Assert.NotNull(jpeg);
        using var bmp = SKBitmap.Decode(jpeg);
        Assert.Equal((AvatarImage.Size, AvatarImage.Size), (bmp.Width, bmp.Height));
        // The centre crop keeps both halves: red on the left, blue on the right.
        Assert.True(bmp.GetPixel(10, 64).Red > 200 && bmp.GetPixel(118, 64).Blue > 200);

        Assert.Null(AvatarImage.Normalize([1, 2, 3, 4], AvatarImage.MaxPickBytes));
        Assert.Null(AvatarImage.Normalize(Png(40, 40), 10));
        Assert.Null(AvatarImage.Normalize(null, AvatarImage.MaxPickBytes));
    }
}
