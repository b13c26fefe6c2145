// Stands in for nopCommerce's Nop.Web.Framework.Mvc.Filters.CheckPermissionAttribute.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Filter that answers access denied when the current customer lacks one of the permissions
/// </summary>
public sealed class CheckPermissionAttribute : TypeFilterAttribute
{
    public CheckPermissionAttribute(params string[] permissions) : base(typeof(CheckPermissionFilter))
    {
        Arguments = [permissions];
    }

    private sealed class CheckPermissionFilter(string[] permissions, IPermissionService permissionService) : IAsyncAuthorizationFilter
    {
        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            foreach (var permission in permissions)
            {
                if (await permissionService.AuthorizeAsync(permission))
                    continue;

                context.Result = BaseAdminController.IsAjaxRequest(context.HttpContext.Request)
                    ? new JsonResult(new { error = BaseAdminController.AccessDeniedMessage })
                    : new RedirectToActionResult("AccessDenied", "Security",
                        new { area = AreaNames.ADMIN, pageUrl = context.HttpContext.Request.Path + context.HttpContext.Request.QueryString });

                return;
            }
        }
    }
}
