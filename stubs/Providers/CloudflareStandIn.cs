// Stands in for the Cloudflare Workers AI API (api.cloudflare.com): the pruna/p-image-upscale model, run directly
// or as a prediction, and the token checks of the plug-in's connection test.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace StandIn.Providers;

/// <summary>
/// Answers the Cloudflare endpoints the plug-in calls.
/// </summary>
internal static class CloudflareStandIn
{
    #region Fields

    private static readonly Regex _accountPath = new(@"^/client/v4/accounts/([^/]+)/ai/(run/pruna/p-image-upscale|v1/models/pruna/p-image-upscale/predictions|models/search)$");

    #endregion

    #region Utilities

    private static Reply Error(int status, string message) =>
        new(status, new JObject { ["success"] = false, ["errors"] = new JArray(new JObject { ["code"] = status, ["message"] = message }), ["message"] = message });

    private static Reply Success(JObject result) => new(200, new JObject { ["success"] = true, ["result"] = result });

    /// <summary>Scales the picture up to the target megapixels, keeping the aspect ratio, and encodes it as asked.</summary>
    private static Reply Upscale(JObject input)
    {
        using var source = StandInImage.Decode(StandInImage.FromDataUrl(input?.Value<string>("image")));
        if (source is null)
            return Error(400, "input.image must be a data: URL of a PNG or JPEG image.");

        var format = StandInImage.Format(input.Value<string>("output_format") ?? "jpeg");
        var megapixels = input.Value<double?>("target_megapixels") ?? 4;
        if (format is null || megapixels is < 1 or > 64)
            return Error(400, "output_format must be png or jpeg and target_megapixels between 1 and 64.");

        var scale = Math.Max(1, Math.Sqrt(megapixels * 1000000 / ((double)source.Width * source.Height)));
        var info = new SKImageInfo((int)Math.Round(source.Width * scale), (int)Math.Round(source.Height * scale), source.ColorType, source.AlphaType);
        using var upscaled = source.Resize(info, new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var detailed = input.Value<bool?>("enhance_details") == true ? StandInImage.Filter(upscaled, StandInImage.Sharpen(0.3f), null, SKColors.Transparent) : null;
        var image = StandInImage.ToDataUrl(detailed ?? upscaled, format.Value, input.Value<int?>("output_quality") ?? 80);

        return Success(new JObject { ["status"] = "success", ["image"] = image });
    }

    #endregion

    #region Methods

    /// <summary>Answers the request, or returns null for an endpoint this service does not have.</summary>
    public static async Task<Reply> HandleAsync(HttpRequestMessage request, ProviderStandInOptions options)
    {
        var match = _accountPath.Match(request.RequestUri.AbsolutePath);
        if (!match.Success && request.RequestUri.AbsolutePath != "/client/v4/user/tokens/verify")
            return null;

        var auth = request.Headers.Authorization;
        if (auth?.Scheme != "Bearer" || string.IsNullOrEmpty(auth.Parameter) || auth.Parameter != options.CloudflareApiToken)
            return Error(401, "Authentication error: the API token is missing, invalid or revoked.");

        var account = Uri.UnescapeDataString(match.Groups[1].Value);
        if (match.Success && account != options.CloudflareAccountId)
            return Error(401, $"Authentication error: the API token has no access to account '{account}'.");

        // The token checks answer the status of the token that was sent.
        var endpoint = match.Groups[2].Value;
        if (request.Method == HttpMethod.Get && endpoint is "models/search" or "")
            return Success(new JObject { ["status"] = "active" });

        var body = await Reply.ReadJsonAsync(request);

        return Upscale(endpoint.StartsWith("run") ? body?["input"] as JObject : body);
    }

    #endregion
}
