/*
 * Holds the plugin's stored configuration, loaded and saved as a whole through the settings
 * service. It covers the provider choice, output quality, concurrency and timeout limits,
 * credentials and options for each provider, and the release version used by the update check.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

public class AIPictureEnhancerSettings : ISettings
{
    /// <summary>
    /// Whether the enhancer is switched on.
    /// </summary>
    public bool Enabled { get; set; }
    public EnhanceProvider Provider { get; set; }
    public int JpegQuality { get; set; }
    public int WebpQuality { get; set; }
    public int ParallelPictures { get; set; }
    public int TimeoutSeconds { get; set; }
    public int MaxMegapixels { get; set; }
    /// <summary>
    /// Fields for every provider are stored no matter which Provider is selected, and the install
    /// defaults leave each credential empty.
    /// </summary>
    public string CloudflareAccountId { get; set; }
    public string CloudflareApiTokenEncrypted { get; set; }
    public bool CloudflareEnhanceDetails { get; set; }
    public string ClaidApiKeyEncrypted { get; set; }
    public string ClaidDecompress { get; set; }
    public bool ClaidPolish { get; set; }
    public int ClaidHdr { get; set; }
    public int ClaidSharpness { get; set; }
    public string TopazApiKeyEncrypted { get; set; }
    public TopazMethod TopazMethod { get; set; }
    public string TopazModel { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }

    /// <summary>
    /// The plugin version the settings were last updated to.
    /// </summary>
    public int Version { get; set; }
}
