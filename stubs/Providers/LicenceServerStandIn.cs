// Stands in for the plug-in vendor's licence server (AIPictureEnhancerDefaults.LicenseServerUrl): it refuses every
// serial number registration and every trial extension.
using Newtonsoft.Json.Linq;

namespace StandIn.Providers;

/// <summary>
/// Answers the licence server's register and trial endpoints, always with a refusal.
/// </summary>
internal static class LicenceServerStandIn
{
    /// <summary>Answers the request, or returns null for an endpoint this server does not have.</summary>
    public static async Task<Reply> HandleAsync(HttpRequestMessage request)
    {
        var path = request.RequestUri.AbsolutePath.TrimEnd('/');
        if (request.Method != HttpMethod.Post || path is not ("/api/licence/register" or "/api/licence/trial"))
            return null;

        var body = await Reply.ReadJsonAsync(request) ?? new JObject();
        var storeUrl = body.Value<string>("storeUrl") ?? string.Empty;

        return path.EndsWith("register")
            ? new Reply(403, new JObject
            {
                ["status"] = "BadSerialNumber",
                ["message"] = $"The serial number '{body.Value<string>("serialNumber")}' is not valid for {storeUrl}."
            })
            : new Reply(403, new JObject
            {
                ["status"] = "Refused",
                ["message"] = $"The trial period of {body.Value<string>("product")} for {storeUrl} cannot be extended."
            });
    }
}
