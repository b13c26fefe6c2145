// Stands in for nopCommerce's WidgetViewComponent: renders a widget zone through the installed, active widget plug-ins.
using Example.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Plugins;

namespace Example.Components;

/// <summary>
/// A widget zone to render: the view components that the plug-ins name for it
/// </summary>
public record WidgetZoneModel(string WidgetZone, object AdditionalData, IList<Type> ViewComponents);

/// <summary>
/// Widget zone
/// </summary>
public class WidgetViewComponent(PluginsInfo pluginsInfo, WidgetSettings widgetSettings) : ViewComponent
{
    private readonly PluginsInfo _pluginsInfo = pluginsInfo;
    private readonly WidgetSettings _widgetSettings = widgetSettings;

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        var viewComponents = new List<Type>();
        foreach (var descriptor in _pluginsInfo.PluginDescriptors.Where(d => d.Installed && typeof(IWidgetPlugin).IsAssignableFrom(d.PluginType)
            && _widgetSettings.ActiveWidgetSystemNames.Contains(d.SystemName, StringComparer.InvariantCultureIgnoreCase)))
        {
            var plugin = (IWidgetPlugin)NopHost.CreatePlugin(HttpContext.RequestServices, descriptor);
            if ((await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                viewComponents.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        return View(new WidgetZoneModel(widgetZone, additionalData, viewComponents));
    }
}
