namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Constants;

/// <summary>
/// System names of the plugin's admin menu nodes.
/// </summary>
public static class AIPictureEnhancer
{
    public const string CompanyNodeSystemName = "MelveVo";
    public const string PluginNodeSystemName = "MelveVo.AIPictureEnhancer";
}

public static class Http
{
    /// <summary>
    /// A provider API address; the system proxy is asked whether it covers it.
    /// </summary>
    public const string ActiveProbeUrl = "https://api.cloudflare.com/client/v4";
}

/// <summary>
/// Resource prefixes.
/// </summary>
public static class R
{
    public const string Main = "MelveVo.Plugin.Misc.AIPictureEnhancer.";
}

/// <summary>
/// Resource key suffixes of the model factory (after <see cref="R.Main"/>).
/// </summary>
public static class PictureLocaleKeys
{
    public const string PluginDisabled = "Pictures.PluginDisabled";
    public const string Other = "Pictures.Other";
    public const string LastTimeDate = "Pictures.LastTimeDate";
    public const string MoreProducts = "Pictures.MoreProducts";
    public const string BackupStatistics = "Configuration.BackupStatistics";
    public const string DecompressPrefix = "Configuration.ClaidDecompress.";

    /// <summary>
    /// The page sizes offered in the grid on the product page.
    /// </summary>
    public const string ProductPageSize = "10, 20, 50, 100";

    /// <summary>
    /// Shown as it is when the size of a picture cannot be read.
    /// </summary>
    public const string Unknown = "?";
}
