namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

/// <summary>
/// The service used for improving the pictures.
/// </summary>
public enum EnhanceProvider
{
    Cloudflare = 10,
    Claid = 20,
    Topaz = 30
}
