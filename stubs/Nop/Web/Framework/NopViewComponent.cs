// Stands in for nopCommerce's Nop.Web.Framework.Components.NopViewComponent.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>
/// Base class for view components
/// </summary>
public abstract class NopViewComponent : ViewComponent
{
    /// <summary>
    /// Returns a result which will render the partial view with the specified name
    /// </summary>
    protected virtual Task<IViewComponentResult> ViewAsync(string viewName)
    {
        return Task.FromResult<IViewComponentResult>(View(viewName));
    }

    /// <summary>
    /// Returns a result which will render the partial view with the specified name and model
    /// </summary>
    protected virtual Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model)
    {
        return Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}
