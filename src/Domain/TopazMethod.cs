namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

/// <summary>
/// The endpoint of the Topaz API.
/// </summary>
public enum TopazMethod
{
    Sharpen = 10,
    Denoise = 20
}
