using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

/// <summary>
/// The SkiaSharp based picture processing and measurement.
/// </summary>
public interface ISkiaImageService
{
    /// <summary>
    /// Measuring. Throws because of a corrupt file and because of too large (ImageLimitException).
    /// </summary>
    ImageInspection Inspect(byte[] data, int maxMegapixels);

    /// <summary>
    /// The picture is drawn upright and converted to JPEG. The settings allow transparency,
    /// images with transparency are saved in PNG format.
    /// </summary>
    byte[] EncodeUpright(byte[] data, int maxMegapixels, out string mimeType);

    /// <summary>
    /// Everything that happens to the result of the enhancement image after the API call, until
    /// the database record. error is not null if the result should not be used.
    /// </summary>
    byte[] FinishResult(byte[] result, byte[] original, ImageInspection originalInspection,
        int quality, int maxMegapixels, out string? error);

    byte[] CreateTestPicture();
}
