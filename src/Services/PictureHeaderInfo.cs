/*
 * Carries basic header facts about a picture: its format, pixel width and height, animation flag
 * and byte length.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Services;

public class PictureHeaderInfo
{
    public ImageFormat Format { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public bool IsAnimated { get; set; }

    public long Length { get; set; }
}
