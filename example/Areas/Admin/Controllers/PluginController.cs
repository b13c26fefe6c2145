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

    /// <summary>
    /// Matches the system name exactly and case-sensitively, and returns null when no descriptor
    /// has it. SetInstalledAsync treats that null as nothing to do.
    /// </summary>
    private PluginDescriptor Find(string systemName)
    {
        return _pluginsInfo.PluginDescriptors.FirstOrDefault(d => d.SystemName == systemName);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        // Rows follow DisplayOrder. Only installed plug-ins are built through the request's
        // services to ask for their configuration page, so a row that is not installed carries a
        // null URL.
        var rows = _pluginsInfo.PluginDescriptors
            .OrderBy(d => d.DisplayOrder)
            .Select(d => new PluginRowModel(d, d.Installed ? NopHost.CreatePlugin(HttpContext.RequestServices, d).GetConfigurationPageUrl() : null))
            .ToList();

        return View(rows);
    }

    /// <summary>
    /// Installs or uninstalls the plug-in and records its new state
    /// </summary>
    private async Task<IActionResult> SetInstalledAsync(string systemName, bool install)
    {
        var descriptor = Find(systemName);
        // A missing plug-in, or one already in the requested state, is skipped without a message.
        // A repeated post therefore never runs InstallAsync or UninstallAsync twice.
        if (descriptor is not null && descriptor.Installed != install)
        {
            try
            {
                var plugin = NopHost.CreatePlugin(HttpContext.RequestServices, descriptor);
                await (install ? plugin.InstallAsync() : plugin.UninstallAsync());
                // The new state is recorded only after the plug-in's own install or uninstall has
                // finished. If that throws, the catch below leaves the recorded state as it was.
                _pluginsInfo.SetInstalled(descriptor, install);
                _notificationService.SuccessNotification($"The plugin '{descriptor.FriendlyName}' has been {(install ? "installed" : "uninstalled")}.");
            }
            catch (Exception exception)
            {
                // Any failure becomes an error notification instead of an error page, and the
                // redirect below still runs.
                await _notificationService.ErrorNotificationAsync(exception);
            }
        }

        // Every outcome returns to the list, which shows the notification set above.
        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> Install(string systemName) => SetInstalledAsync(systemName, true);

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public Task<IActionResult> Uninstall(string systemName) => SetInstalledAsync(systemName, false);
}
