// Stands in for nopCommerce's admin SecurityController (the access-denied page).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Access denied page
/// </summary>
public class SecurityController : BaseAdminController
{
    public IActionResult AccessDenied(string pageUrl)
    {
        Response.StatusCode = StatusCodes.Status403Forbidden;

        return View(model: pageUrl);
    }
}
