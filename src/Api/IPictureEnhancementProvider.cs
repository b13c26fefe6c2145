using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api;

/// <summary>
/// Common properties and methods of the image processing service providers.
/// </summary>
public interface IPictureEnhancementProvider
{
    EnhanceProvider Provider { get; }

    /// <summary>
    /// Returns the first setting that the provider needs but does not have, none if it is ready for use.
    /// </summary>
    string? GetMissingSetting(AIPictureEnhancerSettings settings);

    Task<ProviderResult> EnhanceAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken);

    Task<ProviderResult> TestConnectionAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken);
}
