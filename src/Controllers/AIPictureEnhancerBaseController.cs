/*
 * Provides the shared base for the plugin's admin controllers. It holds the localization,
 * notification and work-context services plus _vsn, builds plugin view paths, resolves
 * plugin-prefixed resources, and raises an error notification when _vsn returns a licence message.
 * Its action filter runs before every action of a derived controller and turns away requests made
 * in a vendor context before the action runs.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Threading.Tasks;
using System;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Controllers;
/// <summary>
/// Base controller
/// </summary>
#pragma warning disable CA1515 // Because the controller needs to be public for DI
public abstract class AIPictureEnhancerBaseController : BaseAdminController
#pragma warning restore CA1515
{
    protected readonly ILocalizationService _localizationService;   

    protected readonly INotificationService _notificationService;
    protected readonly IWorkContext _workContext;
    protected readonly TestDataPlugin _vsn;

    protected AIPictureEnhancerBaseController(ILocalizationService localizationService,
        INotificationService notificationService,
        IWorkContext workContext,
        TestDataPlugin vsn
        )
    {
        _localizationService = localizationService;        
        _notificationService = notificationService;
        _workContext = workContext;
        _vsn = vsn;
    }

    /// <summary>
    /// Maps a bare view name into the plugin's admin view folder, so "List" becomes
    /// ~/Plugins/MelveVo.Misc.AIPictureEnhancer/Areas/Admin/Views/List.cshtml.
    /// </summary>
    protected static string GetViewName(string viewName)
    {
        return "~/Plugins/MelveVo.Misc.AIPictureEnhancer/Areas/Admin/Views/" + viewName + ".cshtml";
    }  

    /// <summary>
    /// Prefixes the key with the plugin's resource namespace, so "picture.action.canceled" is
    /// looked up as MelveVo.Plugin.Misc.AIPictureEnhancer.picture.action.canceled. Formatting
    /// happens only when arguments are given, so a resource containing braces is returned unchanged
    /// when no arguments are passed.
    /// </summary>
    protected async Task<string> T(string key, params object[] args)
    {
        var pattern = await _localizationService.GetResourceAsync("MelveVo.Plugin.Misc.AIPictureEnhancer." + key);
        return args.Length == 0 ? pattern : string.Format(pattern, args);
    }
    protected async Task NotifyAboutLicenceAsync()
    {
        var message = await _vsn.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
        {
            _notificationService.ErrorNotification(message);
        }
    }

    /// <summary>
    /// A vendor context gets the base controller's access-denied result instead of the action. It
    /// is the JSON form when the Content-Type header equals application/json as a whole string,
    /// ignoring case, and the view otherwise. Because next is not called, the action never runs.
    /// </summary>
    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var vendor = await _workContext.GetCurrentVendorAsync();
        if (vendor is not null)
        {
            var isJsonRequest = string.Equals(Request.Headers["Content-Type"], "application/json", StringComparison.OrdinalIgnoreCase);
            context.Result = isJsonRequest ? await AccessDeniedJsonAsync() : AccessDeniedView();
            return;
        }
        await next();
    }
}
