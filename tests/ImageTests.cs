using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using SkiaSharp;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Tests;

/// <summary>
/// The format, size and pixel rules that enhancing a picture rests on.
/// </summary>
public class ImageTests
{
    private readonly SkiaImageService _skia = new();

    /// <summary>Encodes a white picture, opaque, or painted pixel by pixel (then with an alpha channel).</summary>
    internal static byte[] Picture(int width, int height, SKEncodedImageFormat format, Func<int, int, SKColor> paint = null, int quality = 90)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, paint is null ? SKAlphaType.Opaque : SKAlphaType.Unpremul));
        bitmap.Erase(SKColors.White);
        if (paint is not null)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    bitmap.SetPixel(x, y, paint(x, y));
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(format, quality).ToArray();
    }

    private static byte[] Insert(byte[] data, int offset, params byte[] bytes) => [.. data[..offset], .. bytes, .. data[offset..]];

    /// <summary>A PNG chunk (the detector does not check the CRC, nor does it need a real one).</summary>
    private static byte[] Chunk(string type, params byte[] payload) =>
        [0, 0, 0, (byte)payload.Length, .. System.Text.Encoding.ASCII.GetBytes(type), .. payload, 0, 0, 0, 0];

    [Fact]
    public void Detect_ReadsFormatSizeAlphaAnimationAndCmykFromTheHeader()
    {
        static void Check(byte[] data, ImageFormat format, int width = 0, int height = 0, bool alpha = false, bool animated = false, bool cmyk = false)
        {
            var result = ImageFormatDetector.Detect(data);
            Assert.Equal((format, width, height, alpha, animated, cmyk),
                (result.Format, result.Width, result.Height, result.HasAlphaChannel, result.IsAnimated, result.IsCmyk));
        }

        var clear = new SKColor(0, 0, 255, 100);
        var png = Picture(40, 30, SKEncodedImageFormat.Png);
        var webpAlpha = Picture(40, 30, SKEncodedImageFormat.Webp, (_, _) => clear, 80);

        Check(Picture(40, 30, SKEncodedImageFormat.Jpeg), ImageFormat.Jpeg, 40, 30);
        Check(png, ImageFormat.Png, 40, 30);
        Check(Picture(40, 30, SKEncodedImageFormat.Png, (_, _) => clear), ImageFormat.Png, 40, 30, alpha: true);
        // tRNS gives an RGB picture alpha; acTL makes it an animated PNG. Both come before IDAT, after IHDR.
        Check(Insert(png, 33, [.. Chunk("acTL", 0, 0, 0, 2, 0, 0, 0, 0), .. Chunk("tRNS", 0, 0, 0, 0, 0, 0)]),
            ImageFormat.Png, 40, 30, alpha: true, animated: true);
        Check(Picture(40, 30, SKEncodedImageFormat.Webp), ImageFormat.Webp, 40, 30);                      // VP8, lossy
        Check(Picture(40, 30, SKEncodedImageFormat.Webp, (_, _) => clear, 100), ImageFormat.Webp, 40, 30, alpha: true); // VP8L
        Check(webpAlpha, ImageFormat.Webp, 40, 30, alpha: true);                                          // VP8X
        webpAlpha[20] |= 0x02;
        Check(webpAlpha, ImageFormat.Webp, 40, 30, alpha: true, animated: true);
        // A CMYK JPEG: SOF0 with 4 components, height 30, width 40.
        Check([0xFF, 0xD8, 0xFF, 0xC0, 0, 17, 8, 0, 30, 0, 40, 4, 1, 0x11, 0, 2, 0x11, 0], ImageFormat.Jpeg, 40, 30, cmyk: true);
        Check([.. "GIF89a"u8, 40, 0, 30, 0, 0, 0, 0, 0], ImageFormat.Gif, 40, 30);
        Check([.. "BM"u8, .. new byte[12]], ImageFormat.Bmp);
        Check([0x49, 0x49, 0x2A, 0, .. new byte[12]], ImageFormat.Tiff);
        Check([0, 0, 1, 0, .. new byte[12]], ImageFormat.Ico);
        Check("<?xml version=\"1.0\"?><svg xmlns=\"http://www.w3.org/2000/svg\"/>"u8.ToArray(), ImageFormat.Svg);
        // Truncated: the format is known but no size is made up; too short to tell is unknown.
        Check(png[..24], ImageFormat.Png);
        Check(Picture(40, 30, SKEncodedImageFormat.Jpeg)[..40], ImageFormat.Jpeg);
        Check(png[..8], ImageFormat.Unknown);
    }

    [Fact]
    public void Orientation_IsReadFromExifAndDrawnUpright()
    {
        // Stored 40x30 with a red corner top left; EXIF orientation 6 shows it turned a quarter clockwise.
        var stored = Picture(40, 30, SKEncodedImageFormat.Jpeg, (x, y) => x < 10 && y < 10 ? SKColors.Red : SKColors.White, 95);
        byte[] exif = [0xFF, 0xE1, 0, 34, .. "Exif\0\0MM\0*"u8, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0];
        var data = Insert(stored, 2, exif);

        var inspection = _skia.Inspect(data, 25);
        Assert.Equal((6, 30, 40, true), (inspection.Orientation, inspection.Width, inspection.Height, inspection.CanRead));

        var upright = _skia.EncodeUpright(data, 25, out var mimeType);
        Assert.Equal("image/jpeg", mimeType);
        using var bitmap = SKBitmap.Decode(upright);
        Assert.Equal((30, 40), (bitmap.Width, bitmap.Height));
        Assert.True(bitmap.GetPixel(25, 4).Red > 200 && bitmap.GetPixel(25, 4).Green < 80, "the red corner belongs top right");
        Assert.True(bitmap.GetPixel(4, 4).Green > 200, "top left is white");
    }

    [Fact]
    public void FinishResult_KeepsTheSizeAndFormatAndRefusesAnotherAspectRatio()
    {
        var original = Picture(40, 30, SKEncodedImageFormat.Jpeg);
        var inspection = _skia.Inspect(original, 25);

        // 80x61 is 1.6% off 4:3 and is scaled back to the original's size and format.
        var finished = _skia.FinishResult(Picture(80, 61, SKEncodedImageFormat.Png), original, inspection, 90, 25, out var error);
        Assert.Null(error);
        var detected = ImageFormatDetector.Detect(finished);
        Assert.Equal((ImageFormat.Jpeg, 40, 30), (detected.Format, detected.Width, detected.Height));

        // 80x62 is 3.2% off: refused rather than stretched.
        Assert.Null(_skia.FinishResult(Picture(80, 62, SKEncodedImageFormat.Png), original, inspection, 90, 25, out error));
        Assert.Contains("aspect ratio", error);
    }

    [Fact]
    public void Transparency_IsFoundAndTheOriginalAlphaMaskPutBackOnTheResult()
    {
        // Columns: transparent, half transparent, opaque blue.
        var original = Picture(40, 30, SKEncodedImageFormat.Png, (x, _) => x < 10 ? SKColors.Transparent : x < 20 ? new SKColor(0, 0, 255, 128) : SKColors.Blue);
        var inspection = _skia.Inspect(original, 25);
        Assert.True(inspection.HasAlphaChannel && inspection.HasTransparency);

        _skia.EncodeUpright(original, 25, out var mimeType);
        Assert.Equal("image/png", mimeType);

        // The service hands back a green picture at double size, with an alpha of its own that must not survive.
        var result = Picture(80, 60, SKEncodedImageFormat.Png, (_, _) => new SKColor(0, 200, 0, 64));
        var finished = _skia.FinishResult(result, original, inspection, 90, 25, out var error);
        Assert.Null(error);
        Assert.Equal(ImageFormat.Png, ImageFormatDetector.Detect(finished).Format);

        using var bitmap = SKBitmap.Decode(finished);
        Assert.Equal((40, 30), (bitmap.Width, bitmap.Height));
        Assert.Equal(0, bitmap.GetPixel(5, 15).Alpha);
        var half = bitmap.GetPixel(15, 15);
        Assert.Equal(128, half.Alpha);
        Assert.InRange(half.Green, 185, 215);
        var opaque = bitmap.GetPixel(35, 15);
        Assert.Equal(255, opaque.Alpha);
        Assert.InRange(opaque.Green, 185, 215);
    }

    [Fact]
    public void EncodeUpright_RefusesAPictureOverTheMegapixelLimit()
    {
        var data = Picture(1001, 1000, SKEncodedImageFormat.Png);

        var error = Assert.Throws<InvalidOperationException>(() => _skia.EncodeUpright(data, 1, out _));
        Assert.Contains("1 MP", error.Message);
        Assert.NotEmpty(_skia.EncodeUpright(data, 2, out _));
    }
}
