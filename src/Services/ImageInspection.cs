/*
 * Holds what was found when an image was inspected: its format, size, alpha and transparency
 * flags, animation, CMYK use and orientation, plus whether it could be read and any error text.
 */
using SkiaSharp;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class ImageInspection
{
    public ImageFormat Format { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool HasAlphaChannel { get; set; }

    public bool HasTransparency { get; set; }

    public bool IsAnimated { get; set; }

    public bool IsCmyk { get; set; }

    public int Orientation { get; set; } = 1;

    public bool CanRead { get; set; }

    public string Error { get; set; }
}
