namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

/// <summary>
/// Constants
/// </summary>
public static class AIPictureEnhancerDefaults
{
    public const string BackupFolder = "AIPictureEnhancer_Old";
    public const string PreviewFolder = "AIPictureEnhancer_Preview";
    public const string ProductPageUrl = "https://www.melvevo.example/aipictureenhancer";
    public const string LicenseServerUrl = "https://www.melvevo.example/api/licence";
    public const string DocumentationUrl = "https://www.melvevo.example/documentation-aipictureenhancer";

    /// <summary>
    /// Token creation page in the Cloudflare dashboard.
    /// </summary>
    public const string CloudflareTokenPageUrl = "https://dash.cloudflare.com/profile/api-tokens";

    /// <summary>
    /// API key page of Claid.ai.
    /// </summary>
    public const string ClaidKeyPageUrl = "https://claid.ai/";

    public const string TopazKeyPageUrl = "https://developer.topazlabs.com/getting-started/api-key";

    public const string ApiHttpClientName = "MelveVo.AIPictureEnhancer.Api";
    public const string DownloadHttpClientName = "MelveVo.AIPictureEnhancer.Download";

    /// <summary>
    /// The provider services send this in every request.
    /// </summary>
    public const string UserAgent = "MelveVo-nopCommerce-AIPictureEnhancer/1.00";

    /// <summary>
    /// The maximum size of downloading the enhanced image.
    /// </summary>
    public const long MaxDownloadBytes = 150 * 1024 * 1024;

    /// <summary>
    /// The maximum size of the API response. The response is read into memory as a whole.
    /// </summary>
    public const int MaxApiResponseBytes = 200 * 1024 * 1024;

    public const int MaxDownloadRedirects = 3;

    public const string HideProductCardAttribute = "FNSAIPictureEnhancerPage.HideProductCard";
    public const string HideSearchBlockAttribute = "FNSAIPictureEnhancerPage.HideSearchBlock";

    /// <summary>
    /// The acceptable difference of the aspect ratios of two pictures.
    /// </summary>
    public const double MaxAspectDifferencePercent = 2.0;

    #region Limits

    /// <summary>
    /// The maximum number of pictures a single run covers.
    /// </summary>
    public const int MaxPicturesPerRun = 10000;

    /// <summary>
    /// The maximum number of IDs among the parameters of the database query (stays below the SQL Server parameter limit of 2100).
    /// </summary>
    public const int MaxIdsInQuery = 2000;

    /// <summary>
    /// The maximum size of the file list page.
    /// </summary>
    public const int MaxGridPageSize = 500;

    /// <summary>
    /// The size limit of the result image, in megapixels.
    /// </summary>
    public const int MaxUpscaleTargetMegapixels = 64;

    /// <summary>
    /// This much difference is allowed between the result and the upscaling target.
    /// </summary>
    public const int ResultMegapixelsTolerance = 6;

    /// <summary>
    /// How much of the start of the file of the original picture is read for measuring.
    /// </summary>
    public const int HeaderReadBytes = 512 * 1024;

    /// <summary>
    /// How long the picture measuring data is cached in the application memory.
    /// </summary>
    public const int HeaderCacheMinutes = 10;

    #endregion
}
