// Stands in for nopCommerce's Nop.Services.Cms.IWidgetPlugin.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>
/// Provides an interface for creating widgets
/// </summary>
public interface IWidgetPlugin : IPlugin
{
    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    bool HideInWidgetList { get; }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    Task<IList<string>> GetWidgetZonesAsync();

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    Type GetWidgetViewComponent(string widgetZone);
}
