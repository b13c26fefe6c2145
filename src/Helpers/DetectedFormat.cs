/*
 * Holds what was read about an image: its format, width and height, bit depth, and whether it has
 * alpha, is animated or is CMYK.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;

public sealed class DetectedFormat
{
    public ImageFormat Format { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public int BitDepth { get; set; }

    public bool HasAlphaChannel { get; set; }

    public bool IsAnimated { get; set; }

    public bool IsCmyk { get; set; }
}
