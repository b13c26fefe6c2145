// Stands in for nopCommerce's Nop.Web.Framework.Controllers.FormValueRequiredAttribute.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Selects the action when the posted form holds a field of one of the names (the name of the pressed submit button)
/// </summary>
public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
{
    private readonly string[] _submitButtonNames = submitButtonNames;

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
            return false;

        return _submitButtonNames.Any(name => request.Form.ContainsKey(name));
    }
}
