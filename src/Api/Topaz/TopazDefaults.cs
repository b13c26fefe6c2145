/*
 * Holds the constants the Topaz provider relies on: endpoint addresses, the API key header name,
 * the seconds between status polls, the job statuses treated as final, and model name lists for
 * the sharpen and denoise methods.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;

public static class TopazDefaults
{
    public const string ImageApiBaseUrl = "https://api.topazlabs.com/image/v1";
    public const string CreditBalanceUrl = "https://api.topazlabs.com/account/v1/credits/balance";
    public const string ApiKeyHeader = "X-API-Key";
    public const int PollSeconds = 3;
    public const string StatusCompleted = "Completed";
    public const string StatusFailed = "Failed";
    public const string StatusCancelled = "Cancelled";
    /// <summary>
    /// Includes standard-v2, the model the provider sends to sharpen when none is configured.
    /// </summary>
    public static readonly IReadOnlyList<string> SharpenModels = new[]
    {
        "standard", "standard-v2", "low-res-v2", "cgi", "high-fidelity-v2", "text-refine", "super-focus-v2", "graphics-v2", "motion-deblur"
    };

    /// <summary>
    /// Includes normal-v2, the denoise default used when no model is set.
    /// </summary>
    public static readonly IReadOnlyList<string> DenoiseModels = new[]
    {
        "normal", "normal-v2", "strong-v2"
    };
}
