/*
 * Picks the enhancement provider whose Provider value matches the requested one from the injected
 * set, falling back to the Cloudflare provider when none matches, and asks the chosen provider
 * which setting is still missing.
 */
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api;

public class ProviderFactory
{
    /// <summary>Конструктор.</summary>
    public ProviderFactory(IEnumerable<IPictureEnhancementProvider> providers)
    {
        _providers = providers;
    }

    /// <summary>Получить провайдера. Если выбранного нет, вернётся Cloudflare для совместимости.</summary>
    public IPictureEnhancementProvider Get(EnhanceProvider provider)
    {
        // When several providers report the same value, the first one enumerated wins.
        var item = _providers.FirstOrDefault(x => x.Provider == provider);

        // First throws InvalidOperationException when no Cloudflare provider is registered either.
        if(item == null)
            item = _providers.First(x => x.Provider == EnhanceProvider.Cloudflare);

        return item;
    }

    /// <summary>Проверить, готовы ли данные выбранного провайдера.</summary>
    public string GetReadinessError(AIPictureEnhancerSettings settings)
        => Get(settings.Provider).GetMissingSetting(settings);

    readonly IEnumerable<IPictureEnhancementProvider> _providers;
}
