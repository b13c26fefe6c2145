/*
 * Decodes, inspects, re-orients, resizes and re-encodes images with SkiaSharp around an external
 * enhancement step. Inspect reads the format, upright size, orientation and alpha details of an
 * original image. EncodeUpright bakes the stored orientation into the pixels, producing PNG when
 * any pixel is not fully opaque and JPEG otherwise. FinishResult decodes an enhanced result,
 * rejects it when its aspect ratio drifts, scales it to the original's upright size, restores the
 * original's alpha and encodes it in the original's format, so it needs the ImageInspection that
 * Inspect produced for that original. The pixel helpers assume RGBA8888 bitmaps, 4 bytes per pixel
 * with alpha at byte offset 3, which every decode and resize here requests.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using SkiaSharp;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class SkiaImageService : ISkiaImageService
{
    /// <summary>
    /// Bilinear filtering for the repeated halving steps in ResizeTo; each step only halves, so
    /// mipmaps are not used.
    /// </summary>
    private static readonly SKSamplingOptions HalvingSampling = new(SKFilterMode.Linear, SKMipmapMode.None);

    /// <summary>
    /// Catmull-Rom cubic resampling, used only for the last resize to the exact target size.
    /// </summary>
    private static readonly SKSamplingOptions FinalSampling = new(SKCubicResampler.CatmullRom);

    /// <summary>
    /// Non-positive dimensions always fail, and a limit of zero or less turns the check off. The
    /// product is computed as a long so large sizes cannot overflow int; for example, 8000x6000 is
    /// 48,000,000 pixels, which passes a 50 MP limit of 50,000,000.
    /// </summary>
    private static bool IsWithinMegapixelLimit(int width, int height, int maxMegapixels)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        return maxMegapixels <= 0 || (long)width * height <= maxMegapixels * 1000000L;
    }

    /// <summary>
    /// These four origins involve a 90 or 270 degree turn, so the upright width equals the stored
    /// height and the upright height equals the stored width.
    /// </summary>
    private static bool SwapsDimensions(SKEncodedOrigin origin)
    {
        return origin == SKEncodedOrigin.RightTop || origin == SKEncodedOrigin.RightBottom || origin == SKEncodedOrigin.LeftBottom || origin == SKEncodedOrigin.LeftTop;
    }

    private static SKEncodedImageFormat ToSkiaFormat(ImageFormat imageFormat)
    {
        switch (imageFormat)
        {
            case ImageFormat.Jpeg:
                {
                    return SKEncodedImageFormat.Jpeg;
                }
            case ImageFormat.Png:
                {
                    return SKEncodedImageFormat.Png;
                }
            case ImageFormat.Webp:
                {
                    return SKEncodedImageFormat.Webp;
                }
            default:
                {
                    throw new NotSupportedException($"Output format {imageFormat} is not supported. To be able to use an AI generated alpha mask, the processed image has to be decoded after its source format. JPEG is the only format processed by the AI upscaler that doesn't support an alpha mask and therefore can't be decoded as such and must be encoded to a format that supports it.");
                }
        }
    }

    /// <summary>
    /// Returns null for the identity origins so the caller can keep the decoded bitmap without a
    /// copy. Otherwise it returns a new bitmap that the caller owns, with the width and height
    /// swapped for the quarter-turn cases. The canvas transform maps source coordinates into the
    /// upright frame, and then the source is drawn at 0,0.
    /// </summary>
    private static SKBitmap ApplyOrientation(SKBitmap source, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft || origin == SKEncodedOrigin.Default)
        {
            return null;
        }
        int width = source.Width;
        int height = source.Height;
        bool swap = SwapsDimensions(origin);
        SKBitmap oriented = new(new SKImageInfo((swap ? height : width), (swap ? width : height), source.ColorType, source.AlphaType, source.ColorSpace));
        using SKCanvas canvas = new(oriented);
        // Gives the new bitmap defined pixels before drawing, so any area the transformed source
        // does not cover stays transparent.
        canvas.Clear(SKColors.Transparent);
        switch (origin)
        {
            case SKEncodedOrigin.TopRight:
                {
                    canvas.Translate(width, 0f);
                    canvas.Scale(-1f, 1f);
                    break;
                }
            case SKEncodedOrigin.BottomRight:
                {
                    canvas.Translate(width, height);
                    canvas.RotateDegrees(180f);
                    break;
                }
            case SKEncodedOrigin.BottomLeft:
                {
                    canvas.Translate(0f, height);
                    canvas.Scale(1f, -1f);
                    break;
                }
            case SKEncodedOrigin.LeftTop:
                {
                    canvas.RotateDegrees(90f);
                    canvas.Scale(1f, -1f);
                    break;
                }
            case SKEncodedOrigin.RightTop:
                {
                    // Maps source point (x, y) to (height - y, x). The source's top-left corner
                    // lands at the top-right of the height-by-width target, which is a 90 degree
                    // clockwise turn.
                    canvas.Translate(height, 0f);
                    canvas.RotateDegrees(90f);
                    break;
                }
            case SKEncodedOrigin.RightBottom:
                {
                    canvas.Translate(height, width);
                    canvas.RotateDegrees(270f);
                    canvas.Scale(1f, -1f);
                    break;
                }
            case SKEncodedOrigin.LeftBottom:
                {
                    canvas.Translate(0f, width);
                    canvas.RotateDegrees(270f);
                    break;
                }
        }
        // Only flips, right-angle rotations and integer translations are applied, so each source
        // pixel maps onto one target pixel and default sampling is enough.
        canvas.DrawBitmap(source, 0f, 0f, SKSamplingOptions.Default, null);
        canvas.Flush();
        return oriented;
    }

    /// <summary>
    /// The megapixel check uses the stored dimensions, and their product is the same after any
    /// swap. Decoding forces RGBA8888 premultiplied sRGB so the byte-offset helpers read the layout
    /// they expect. The method throws InvalidOperationException for unrecognized, oversized or
    /// undecodable data, and the caller owns the returned bitmap.
    /// </summary>
    private static SKBitmap DecodeUpright(byte[] data, int maxMegapixels)
    {
        using SKData skData = SKData.CreateCopy(data);
        using SKCodec codec = SKCodec.Create(skData) ?? throw new InvalidOperationException("The image format could not be recognized.");
        SKImageInfo info = codec.Info;
        if (!IsWithinMegapixelLimit(info.Width, info.Height, maxMegapixels))
        {
            throw new InvalidOperationException($"The image is larger than the {maxMegapixels} MP restriction of the webservice.");
        }
        SKImageInfo decodeInfo = new(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        SKBitmap decoded = SKBitmap.Decode(codec, decodeInfo) ?? throw new InvalidOperationException("The image could not be decoded.");
        SKBitmap oriented = ApplyOrientation(decoded, codec.EncodedOrigin);
        if (oriented == null)
        {
            return decoded;
        }
        // ApplyOrientation made a new copy, so the unrotated decode is no longer needed.
        decoded.Dispose();
        return oriented;
    }

    /// <summary>
    /// Walks the rows using the RowBytes stride, because rows may be longer than width times 4. It
    /// returns true at the first alpha byte below 255, and a bitmap with no pixels returns false.
    /// </summary>
    private static bool HasTransparentPixels(SKBitmap bitmap)
    {
        Span<byte> pixelSpan = bitmap.GetPixelSpan();
        int rowBytes = bitmap.RowBytes;
        for (int i = 0; i < bitmap.Height; i++)
        {
            int rowOffset = i * rowBytes;
            for (int j = 0; j < bitmap.Width; j++)
            {
                if (pixelSpan[rowOffset + j * 4 + 3] != 255)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The caller must pass a mask at least as large as the target, because both are indexed with
    /// the target's width and height. Only pixels whose alpha differs are rewritten.
    /// </summary>
    private static void ApplyAlphaMask(SKBitmap target, SKBitmap mask)
    {
        Span<byte> pixelSpan = target.GetPixelSpan();
        Span<byte> maskSpan = mask.GetPixelSpan();
        int rowBytes = target.RowBytes;
        int maskRowBytes = mask.RowBytes;
        for (int i = 0; i < target.Height; i++)
        {
            int targetRowOffset = i * rowBytes;
            int maskRowOffset = i * maskRowBytes;
            for (int j = 0; j < target.Width; j++)
            {
                int pixelOffset = targetRowOffset + j * 4;
                byte currentAlpha = pixelSpan[pixelOffset + 3];
                byte maskAlpha = maskSpan[maskRowOffset + j * 4 + 3];
                if (currentAlpha != maskAlpha)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        // Un-premultiplies with the current alpha, capped at 255, and then
                        // premultiplies with the mask alpha, using truncating integer division.
                        // For example, a channel of 200 at alpha 255 with a mask alpha of 128
                        // becomes 200*128/255 = 100. A pixel whose current alpha is 0 has lost its
                        // colour, so it becomes 0.
                        int value = ((currentAlpha == 0 ? 0 : Math.Min(255, pixelSpan[pixelOffset + k] * 255 / currentAlpha)) * maskAlpha / 255);
                        pixelSpan[pixelOffset + k] = (byte)value;
                    }
                    pixelSpan[pixelOffset + 3] = maskAlpha;
                }
            }
        }
        // The pixels were written straight through the span, so Skia has to be told that the
        // content changed.
        target.NotifyPixelsChanged();
    }

    /// <summary>
    /// Halves the image while both sides are at least twice the target, then does one cubic resize.
    /// For example, 4000x3000 to 900x675 goes to 2000x1500, then 1000x750, stops because 1000 &lt;
    /// 1800, and finishes at 900x675. The caller keeps ownership of source. The finally block
    /// disposes the last intermediate even on success, because the final Resize returns a separate
    /// bitmap.
    /// </summary>
    private static SKBitmap ResizeTo(SKBitmap source, int width, int height, SKAlphaType alphaType)
    {
        SKBitmap current = source;
        try
        {
            while (current.Width >= width * 2 && current.Height >= height * 2)
            {
                SKBitmap halved = current.Resize(new SKImageInfo(current.Width / 2, current.Height / 2, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb()), HalvingSampling) ?? throw new InvalidOperationException("The image could not be resized.");
                // Disposes the previous intermediate bitmap but never the caller's source.
                if (current != source)
                {
                    current.Dispose();
                }
                current = halved;
            }
            return current.Resize(new SKImageInfo(width, height, SKColorType.Rgba8888, alphaType, SKColorSpace.CreateSrgb()), FinalSampling) ?? throw new InvalidOperationException("The image could not be resized.");
        }
        finally
        {
            if (current != source)
            {
                current.Dispose();
            }
        }
    }

    /// <summary>
    /// Quality is clamped to the range 1 to 100 before encoding, and the encoded data is returned
    /// as a byte array.
    /// </summary>
    private static byte[] Encode(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using SKImage image = SKImage.FromBitmap(bitmap);
        using SKData encoded = image.Encode(format, Math.Clamp(quality, 1, 100)) ?? throw new InvalidOperationException("The image could not be encoded.");
        return encoded.ToArray();
    }

    /// <summary>
    /// Starts from the header-based detection, then refines it with the codec. Decoding problems do
    /// not throw: any failure sets Error, and exceptions also clear CanRead.
    /// </summary>
    public ImageInspection Inspect(byte[] data, int maxMegapixels)
    {
        DetectedFormat dataFormat = ImageFormatDetector.Detect(data);
        ImageInspection imageInspection = new()
        {
            Format = dataFormat.Format,
            Width = dataFormat.Width,
            Height = dataFormat.Height,
            HasAlphaChannel = dataFormat.HasAlphaChannel,
            IsAnimated = dataFormat.IsAnimated,
            IsCmyk = dataFormat.IsCmyk
        };
        if (data == null || data.Length == 0)
        {
            imageInspection.Error = "The image is empty.";
            return imageInspection;
        }
        if (!ImageFormatDetector.IsProcessable(dataFormat.Format))
        {
            imageInspection.Error = "The image format is not supported.";
            return imageInspection;
        }
        try
        {
            using (SKData skData = SKData.CreateCopy(data))
            {
                using SKCodec codec = SKCodec.Create(skData);
                if (codec == null)
                {
                    imageInspection.Error = "The image format could not be recognized.";
                }
                else
                {
                    SKImageInfo info = codec.Info;
                    SKEncodedOrigin encodedOrigin = codec.EncodedOrigin;
                    // Orientation is reported in the 1 to 8 range of the origin values, and any
                    // other value is reported as 1.
                    imageInspection.Orientation = (int)encodedOrigin >= 1 && (int)encodedOrigin <= 8 ? (int)encodedOrigin : 1;
                    // These are upright dimensions, which FinishResult later uses as the target
                    // size.
                    imageInspection.Width = SwapsDimensions(encodedOrigin) ? info.Height : info.Width;
                    imageInspection.Height = SwapsDimensions(encodedOrigin) ? info.Width : info.Height;
                    // The OR keeps a flag that header detection already set, so the codec can only
                    // add to it.
                    imageInspection.IsAnimated |= codec.FrameCount > 1;
                    // JPEG is never reported as having alpha, even if the codec reports a
                    // non-opaque alpha type.
                    imageInspection.HasAlphaChannel |= info.AlphaType != SKAlphaType.Opaque && imageInspection.Format != ImageFormat.Jpeg;
                    imageInspection.CanRead = true;
                    // Pixels are fully decoded only when transparency is possible, the image is a
                    // single frame and it fits the limit; otherwise HasTransparency keeps its
                    // initial value. Orientation is not applied here because only whether any
                    // pixel is transparent matters.
                    if (imageInspection.HasAlphaChannel && !imageInspection.IsAnimated && IsWithinMegapixelLimit(info.Width, info.Height, maxMegapixels))
                    {
                        SKImageInfo decodeInfo = new(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                        SKBitmap bitmap = SKBitmap.Decode(codec, decodeInfo);
                        if (bitmap != null)
                        {
                            try
                            {
                                imageInspection.HasTransparency = HasTransparentPixels(bitmap);
                            }
                            finally
                            {
                                bitmap.Dispose();
                            }
                        }
                        else
                        {
                            imageInspection.CanRead = false;
                            imageInspection.Error = "The image could not be decoded.";
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            imageInspection.CanRead = false;
            imageInspection.Error = $"The image could not be read: {exception.Message}";
        }
        return imageInspection;
    }

    /// <summary>
    /// Exceptions from DecodeUpright are passed on to the caller. Fully opaque images go out as
    /// JPEG at quality 95, and images with any transparency go out as PNG so the alpha survives.
    /// </summary>
    public byte[] EncodeUpright(byte[] data, int maxMegapixels, out string mimeType)
    {
        using (SKBitmap bitmap = DecodeUpright(data, maxMegapixels))
        {
            bool hasTransparency = HasTransparentPixels(bitmap);
            // The returned MIME type always matches the format chosen on the next line.
            mimeType = (hasTransparency ? "image/png" : "image/jpeg");
            return Encode(bitmap, (hasTransparency ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg), 95);
        }
    }

    /// <summary>
    /// Returns null and sets error on any failure, catching every exception. Otherwise it returns
    /// the enhanced image at the original's upright size and in its format.
    /// </summary>
    public byte[] FinishResult(byte[] result, byte[] original, ImageInspection originalInspection, int quality, int maxMegapixels, out string error)
    {
        error = null;
        int width = originalInspection.Width;
        int height = originalInspection.Height;
        try
        {
            // The enhanced result is expected to be larger than the original, so its limit is the
            // larger of the two limits plus a tolerance.
            using (SKBitmap enhanced = DecodeUpright(result, Math.Max(maxMegapixels, AIPictureEnhancerDefaults.MaxUpscaleTargetMegapixels) + AIPictureEnhancerDefaults.ResultMegapixelsTolerance))
            {
                // Relative aspect difference in percent, |ew*h - eh*w| / (eh*w) * 100. For
                // example, an original of 1000x750 with a result of 4000x3200 gives 200,000 /
                // 3,200,000 = 6.25%.
                if (Math.Abs((double)enhanced.Width * height - (double)enhanced.Height * width) / ((double)enhanced.Height * width) * 100 > AIPictureEnhancerDefaults.MaxAspectDifferencePercent)
                {
                    error = $"The aspect ratio of the image was {enhanced.Width}:{enhanced.Height}. Please try again with other settings or disable cropping for this format in the plugin settings.";
                    return null;
                }
                bool hasTransparency = originalInspection.HasTransparency;
                // Without transparency, the resize targets an opaque alpha type.
                SKBitmap resized = ResizeTo(enhanced, width, height, (hasTransparency ? SKAlphaType.Premul : SKAlphaType.Opaque));
                try
                {
                    if (hasTransparency)
                    {
                        using SKBitmap originalBitmap = DecodeUpright(original, maxMegapixels);
                        // ApplyAlphaMask indexes the mask by the target's size, so the upright
                        // original must match the inspected dimensions exactly.
                        if (originalBitmap.Width != width || originalBitmap.Height != height)
                        {
                            error = "The downloaded alpha mask had a different resolution than the one of the original picture";
                            return null;
                        }
                        ApplyAlphaMask(resized, originalBitmap);
                    }
                    // PNG is always written at quality 100, and other formats use the caller's
                    // quality. ToSkiaFormat throws for unmapped formats, and the catch below turns
                    // that into the error text.
                    return Encode(resized, ToSkiaFormat(originalInspection.Format), (originalInspection.Format == ImageFormat.Png ? 100 : quality));
                }
                finally
                {
                    if (resized != null)
                    {
                        resized.Dispose();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            error = $"The enhanced image could not be processed: {exception.Message}";
            return null;
        }
    }

    /// <summary>
    /// Draws a fixed 64x64 opaque white image with an anti-aliased steel-blue circle of radius 20
    /// at its centre, encoded as PNG.
    /// </summary>
    public byte[] CreateTestPicture()
    {
        using (SKBitmap bitmap = new(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Opaque)))
        {
            using (SKCanvas canvas = new(bitmap))
            {
                canvas.Clear(SKColors.White);
                using SKPaint paint = new()
                {
                    Color = SKColors.SteelBlue,
                    IsAntialias = true
                };
                canvas.DrawCircle(32f, 32f, 20f, paint);
            }
            return Encode(bitmap, SKEncodedImageFormat.Png, 100);
        }
    }
}
