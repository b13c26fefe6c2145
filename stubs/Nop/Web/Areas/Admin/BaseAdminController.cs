// Stands in for nopCommerce's Nop.Web.Areas.Admin.Controllers.BaseAdminController.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base controller of the admin area (validates the antiforgery token of every POST)
/// </summary>
[Area(AreaNames.ADMIN)]
[AutoValidateAntiforgeryToken]
public abstract class BaseAdminController : Controller
{
    /// <summary>
    /// The text of an access-denied answer
    /// </summary>
    public const string AccessDeniedMessage = "You do not have permission to perform the selected operation.";

    /// <summary>
    /// Whether the request asks for JSON (an ajax call)
    /// </summary>
    public static bool IsAjaxRequest(HttpRequest request)
    {
        return request.Headers.XRequestedWith == "XMLHttpRequest"
            || request.Headers.Accept.ToString().Contains("application/json", StringComparison.OrdinalIgnoreCase)
            || request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Access denied view: redirects to the access-denied page
    /// </summary>
    protected virtual IActionResult AccessDeniedView()
    {
        return RedirectToAction("AccessDenied", "Security", new { area = AreaNames.ADMIN, pageUrl = Request.Path + Request.QueryString });
    }

    /// <summary>
    /// Access denied JSON data for ajax requests
    /// </summary>
    protected virtual Task<JsonResult> AccessDeniedJsonAsync()
    {
        return Task.FromResult(Json(new { error = AccessDeniedMessage }));
    }
}
