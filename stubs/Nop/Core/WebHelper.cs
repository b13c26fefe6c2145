// Stands in for nopCommerce's Nop.Core.IWebHelper and its WebHelper.
using Microsoft.AspNetCore.Http;

namespace Nop.Core;

/// <summary>
/// Represents a web helper
/// </summary>
public interface IWebHelper
{
    /// <summary>
    /// Gets the store location: the current request's scheme://host/ (ending in '/')
    /// </summary>
    string GetStoreLocation(bool? useSsl = null);
}

/// <summary>
/// Web helper over the current request
/// </summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
{
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = _httpContextAccessor.HttpContext?.Request;
        if (request is null || !request.Host.HasValue)
            return "/";

        var scheme = useSsl.HasValue ? (useSsl.Value ? "https" : "http") : request.Scheme;

        return $"{scheme}://{request.Host}{request.PathBase}".TrimEnd('/') + "/";
    }
}
