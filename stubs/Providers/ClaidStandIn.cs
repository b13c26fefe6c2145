// Stands in for the Claid.ai image editing API (api.claid.ai): the upload-and-edit endpoint with its restorations
// (decompress, polish) and adjustments (hdr, sharpness).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace StandIn.Providers;

/// <summary>
/// Answers the Claid endpoint the plug-in calls.
/// </summary>
internal static class ClaidStandIn
{
    #region Utilities

    /// <summary>Saturation and contrast raised by the HDR strength (0-100).</summary>
    private static SKColorFilter Hdr(int strength)
    {
        float s = 1 + strength / 250f, c = 1 + strength / 400f;
        float[] luma = { 0.2126f, 0.7152f, 0.0722f };
        var matrix = new float[20];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
                matrix[row * 5 + column] = c * (luma[column] * (1 - s) + (row == column ? s : 0));
            matrix[row * 5 + 4] = 0.5f * (1 - c);
        }
        matrix[18] = 1;

        return SKColorFilter.CreateColorMatrix(matrix);
    }

    #endregion

    #region Methods

    /// <summary>Answers the request, or returns null for an endpoint this service does not have.</summary>
    public static async Task<Reply> HandleAsync(HttpRequestMessage request, ProviderStandInOptions options)
    {
        if (request.RequestUri.AbsolutePath != "/v1/image/edit/upload")
            return null;

        var auth = request.Headers.Authorization;
        if (auth?.Scheme != "Bearer" || string.IsNullOrEmpty(auth.Parameter) || auth.Parameter != options.ClaidApiKey)
            return Reply.Error(401, "The API key is missing or not valid.");

        var parts = Reply.Parts(request);
        if (request.Method != HttpMethod.Post || parts is null || !parts.TryGetValue("file", out var file) || !parts.TryGetValue("request", out var requestPart))
            return Reply.Error(400, "POST multipart/form-data with the parts 'file' and 'request'.");

        JObject settings;
        try { settings = JObject.Parse(await requestPart.ReadAsStringAsync()); }
        catch (JsonException ex) { return Reply.Error(400, "The 'request' part is not valid JSON: " + ex.Message); }

        var decompress = settings.SelectToken("operations.restorations.decompress")?.ToString();
        var polish = settings.SelectToken("operations.restorations.polish")?.Value<bool>() == true;
        var hdr = Math.Clamp(settings.SelectToken("operations.adjustments.hdr")?.Value<int>() ?? 0, 0, 100);
        var sharpness = Math.Clamp(settings.SelectToken("operations.adjustments.sharpness")?.Value<int>() ?? 0, 0, 100);
        if (decompress is null && !polish && hdr == 0 && sharpness == 0)
            return Reply.Error(400, "No operations requested: set at least one restoration or adjustment.");

        float? sigma = decompress?.ToLowerInvariant() switch { null => 0, "auto" => 0.6f, "moderate" or "medium" => 0.8f, "strong" => 1.2f, _ => null };
        var format = StandInImage.Format(settings.SelectToken("output.format.type")?.ToString() ?? "png");
        using var source = StandInImage.Decode(await file.ReadAsByteArrayAsync());
        if (sigma is null || format is null || source is null)
            return Reply.Error(400, sigma is null ? $"Unknown decompress value '{decompress}'." : format is null ? "output.format.type must be png or jpeg." : "The file is not a readable image.");

        var filter = sigma > 0 ? StandInImage.Blur(sigma.Value) : null;
        if (polish)
            filter = StandInImage.Sharpen(0.4f, filter);
        if (sharpness > 0)
            filter = StandInImage.Sharpen(sharpness / 100f, filter);

        using var colorFilter = hdr > 0 ? Hdr(hdr) : null;
        using var result = StandInImage.Filter(source, filter, colorFilter, SKColors.Transparent);
        // The tmp_url here is a data URL that holds the image itself. The Claid API answers with a
        // link to a temporarily stored file.
        var url = StandInImage.ToDataUrl(result, format.Value, settings.SelectToken("output.format.quality")?.Value<int>() ?? 90);

        return new Reply(200, new JObject { ["data"] = new JObject { ["output"] = new JObject { ["tmp_url"] = url } } });
    }

    #endregion
}
