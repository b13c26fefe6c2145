/*
 * Renders the plugin's buttons partial on the admin product list page. It renders only in the
 * product list buttons zone, and only for a user who is not acting as a vendor and who holds the
 * product create, edit and delete permission. In every other case it returns empty content, so the
 * list page shows nothing extra.
 */
using Nop.Core;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Components;

/// <summary>
/// View component for the product list buttons.
/// </summary>
public class AIPictureEnhancerProductListViewComponent : NopViewComponent
{
    private readonly IPermissionService _permissionService;
    private readonly IWorkContext _workContext;

    public AIPictureEnhancerProductListViewComponent(IPermissionService permissionService, IWorkContext workContext)
    {
        _permissionService = permissionService;
        _workContext = workContext;
    }

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The zone name is compared case-insensitively, so the component renders nothing when it
        // is invoked for any other zone.
        if (!string.Equals(widgetZone, AdminWidgetZones.ProductListButtons, StringComparison.InvariantCultureIgnoreCase))
            return Content(string.Empty);

        // A non-null current vendor means the user acts as a vendor, and vendors never see the
        // buttons.
        if (await _workContext.GetCurrentVendorAsync() != null)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE))
            return Content(string.Empty);

        return await base.ViewAsync("~/Plugins/MelveVo.Misc.AIPictureEnhancer/Views/Product/List.cshtml");
    }
}
