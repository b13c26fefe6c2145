// Stands in for nopCommerce's admin PluginController (the local plug-ins list with Install, Uninstall and Configure).
using Example.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// A row of the plug-ins list
/// </summary>
public record PluginRowModel(PluginDescriptor Descriptor, string ConfigurationUrl);

/// <summary>
/// Local plug-ins
/// </summary>
public class PluginController(PluginsInfo pluginsInfo, INotificationService notificationService) : BaseAdminController
{
    private readonly PluginsInfo _pluginsInfo = pluginsInfo;
    private readonly INotificationService _notificationService = notificationService;

    private PluginDescriptor Find(string systemName)
    {
        return _pluginsInfo.PluginDescriptors.FirstOrDefault(d => d.SystemName == systemName);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        var rows = _pluginsInfo.PluginDescriptors
            .OrderBy(d => d.DisplayOrder)
            .Select(d => new PluginRowModel(d, d.Installed ? NopHost.CreatePlugin(HttpContext.RequestServices, d).GetConfigurationPageUrl() : null))
            .ToList();

        return View(rows);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Install(string systemName)
    {
        var descriptor = Find(systemName);
        if (descriptor is { Installed: false })
        {
            try
            {
                await NopHost.CreatePlugin(HttpContext.RequestServices, descriptor).InstallAsync();
                _pluginsInfo.SetInstalled(descriptor, true);
                _notificationService.SuccessNotification($"The plugin '{descriptor.FriendlyName}' has been installed.");
            }
            catch (Exception exception)
            {
                await _notificationService.ErrorNotificationAsync(exception);
            }
        }

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        var descriptor = Find(systemName);
        if (descriptor is { Installed: true })
        {
            try
            {
                await NopHost.CreatePlugin(HttpContext.RequestServices, descriptor).UninstallAsync();
                _pluginsInfo.SetInstalled(descriptor, false);
                _notificationService.SuccessNotification($"The plugin '{descriptor.FriendlyName}' has been uninstalled.");
            }
            catch (Exception exception)
            {
                await _notificationService.ErrorNotificationAsync(exception);
            }
        }

        return RedirectToAction(nameof(List));
    }
}
