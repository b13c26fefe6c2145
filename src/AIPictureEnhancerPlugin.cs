/*
 * Registers the picture enhancer with nopCommerce as both a misc plugin and an admin widget
 * plugin. It supplies default settings, the configuration page URL and two admin zones, each
 * mapped to a view component. Install saves locale resources and default settings, then adds the
 * plugin to the active widgets. Uninstall reverses those steps, deletes generic attributes under a
 * key prefix and tries to remove preview files from the picture store. Update compares the stored
 * settings version with the release constant and passes the result to the locale update.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Components;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer;

/// <summary>
/// AI picture enhancer plugin implementation.
/// </summary>
public class AIPictureEnhancerPlugin(
    IRepository<Nop.Core.Domain.Common.GenericAttribute> genericAttributeRepository,
    ISettingService settingService,
    IWebHelper webHelper,
    WidgetSettings widgetSettings) : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    private readonly IRepository<Nop.Core.Domain.Common.GenericAttribute> _genericAttributeRepository = genericAttributeRepository;
    private readonly ISettingService _settingService = settingService;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly WidgetSettings _widgetSettings = widgetSettings;

    /// <summary>
    /// Used at install time. Every credential starts empty, so no provider key is stored until an
    /// admin enters one. Version starts at the current release, so a later UpdateAsync finds no
    /// pending release.
    /// </summary>
    public static AIPictureEnhancerSettings GetDefaultSettings()
    {
        return new AIPictureEnhancerSettings()
        {
            Enabled = true,
            Provider = EnhanceProvider.Cloudflare,
            JpegQuality = 92,
            WebpQuality = 90,
            ParallelPictures = 2,
            TimeoutSeconds = 180,
            MaxMegapixels = 25,
            CloudflareAccountId = string.Empty,
            CloudflareApiTokenEncrypted = string.Empty,
            CloudflareEnhanceDetails = true,
            ClaidApiKeyEncrypted = string.Empty,
            ClaidDecompress = ClaidProvider.DecompressAuto,
            ClaidPolish = true,
            ClaidHdr = 0,
            ClaidSharpness = 0,
            TopazApiKeyEncrypted = string.Empty,
            TopazMethod = TopazMethod.Sharpen,
            TopazModel = string.Empty,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = PluginLog.ReleaseVersion
        };
    }

    public override string GetConfigurationPageUrl()
    {
        // Appends the admin configuration route to the store location exactly as returned.
        return _webHelper.GetStoreLocation() + "Admin/AIPictureEnhancerSettings/Configure";
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.ProductDetailsBlock,
            AdminWidgetZones.ProductListButtons
        });
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        ArgumentNullException.ThrowIfNull(widgetZone);

        // Only the product list buttons zone gets the list component, compared without regard to
        // case. Every other zone, including the product details block, falls back to the
        // single-product component.
        return widgetZone.Equals(AdminWidgetZones.ProductListButtons, StringComparison.InvariantCultureIgnoreCase)
            ? typeof(AIPictureEnhancerProductListViewComponent)
            : typeof(AIPictureEnhancerProductViewComponent);
    }

    /// <summary>
    /// Keeps the plugin out of the admin widget list; InstallAsync activates it directly instead.
    /// </summary>
    public bool HideInWidgetList => true;

    public override async Task InstallAsync()
    {
        //locales

        await InstallLocaleResources.InstallAsync();

        //settings

        await _settingService.SaveSettingAsync(GetDefaultSettings());

        // The check avoids adding the system name twice if it is already active, and widget
        // settings are saved only when they actually change.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // The base install runs last, after settings and widget activation have been saved.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        //locales
        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);

        // Widget settings are saved only if the name was actually present and removed.
        if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        //settings
        await _settingService.DeleteSettingAsync<AIPictureEnhancerSettings>();

        // Removes every generic attribute whose key begins with this prefix, whatever entity it
        // belongs to.
        await _genericAttributeRepository.DeleteAsync(x => x.Key.StartsWith("FoxAIEnhancer"));

        //preview files
        try
        {
            // The picture store is resolved from the engine rather than injected. IO and access
            // errors are swallowed so a locked or missing file cannot abort uninstall. A thrown
            // error still ends the loop, so any remaining previews are left in place.
            var pictureStore = EngineContext.Current.Resolve<PictureFileStore>();
            foreach (var preview in pictureStore.GetPreviews().Values)
                File.Delete(preview.Path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        await base.UninstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        var settingsService = EngineContext.Current.Resolve<ISettingService>();
        var settings = await settingsService.LoadSettingAsync<AIPictureEnhancerSettings>();
        // For example, a stored Version of 90 against release 100 counts as a new release, while
        // stored values of 100 or 110 do not.
        var isNewRelease = settings.Version < PluginLog.ReleaseVersion;

        await InstallLocaleResources.UpdateAsync(isNewRelease);

        if (isNewRelease)
        {
            // Only the Version property is saved, so other stored values stay as they are. The
            // settings cache is then cleared so later loads see the new number.
            settings.Version = PluginLog.ReleaseVersion;
            await settingsService.SaveSettingAsync(settings, x => x.Version);
            await settingsService.ClearCacheAsync();
        }

        await base.UpdateAsync(currentVersion, targetVersion);
    }
}
