// Stands in for the Topaz Labs image API (api.topazlabs.com): asynchronous sharpen and denoise processes with
// their status and download, and the account's credit balance.
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace StandIn.Providers;

/// <summary>
/// Answers the Topaz endpoints the plug-in calls. Processes and credits are static: handler instances are recycled.
/// </summary>
internal static class TopazStandIn
{
    #region Fields

    private const int StartCredits = 100;

    private static readonly string[] _sharpenModels =
        { "standard", "standard-v2", "low-res-v2", "cgi", "high-fidelity-v2", "text-refine", "super-focus-v2", "graphics-v2", "motion-deblur" };

    private static readonly string[] _denoiseModels = { "normal", "normal-v2", "strong-v2" };

    private static readonly ConcurrentDictionary<string, (string Key, Task<string> Work)> _processes = new();

    private static readonly ConcurrentDictionary<string, int> _credits = new();

    #endregion

    #region Utilities

    /// <summary>Starts sharpening or denoising the picture in the background: same size and format, background transparent when asked.</summary>
    private static async Task<Reply> StartAsync(HttpRequestMessage request, string key, bool denoise)
    {
        var parts = Reply.Parts(request);
        if (parts is null || !parts.TryGetValue("image", out var imagePart))
            return Reply.Error(400, "Send multipart/form-data with an 'image' part.");

        var models = denoise ? _denoiseModels : _sharpenModels;
        var model = parts.TryGetValue("model", out var modelPart) ? (await modelPart.ReadAsStringAsync()).Trim() : models[0];
        if (!models.Contains(model))
            return Reply.Error(400, $"'{model}' is not a {(denoise ? "denoise" : "sharpen")} model. Use one of: {string.Join(", ", models)}.");

        var image = await imagePart.ReadAsByteArrayAsync();
        using var codec = SKCodec.Create(new MemoryStream(image));
        if (codec is null)
            return Reply.Error(400, "The image cannot be read.");

        var background = parts.TryGetValue("output_transparent_bg", out var bgPart) && await bgPart.ReadAsStringAsync() == "true" ? SKColors.Transparent : SKColors.White;
        var format = codec.EncodedFormat == SKEncodedImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
        var id = Guid.NewGuid().ToString();
        _processes[id] = (key, Task.Run(() =>
        {
            using var source = StandInImage.Decode(image);
            // The model name only chooses the strength of a plain Gaussian blur or 3x3 sharpening
            // kernel in this stub, while the Topaz service runs the named AI model on the picture.
            using var result = StandInImage.Filter(source, denoise
                ? StandInImage.Blur(model == "strong-v2" ? 1.2f : 0.7f)
                : StandInImage.Sharpen(model is "super-focus-v2" or "motion-deblur" ? 0.8f : 0.5f), null, background);
            // Every key starts from a fixed 100 credits here and each finished process costs
            // exactly one, unlike a real Topaz account, whose balance and charges come from the
            // account itself.
            _credits.AddOrUpdate(key, StartCredits - 1, (_, credits) => credits - 1);
            return StandInImage.ToDataUrl(result, format, 95);
        }));

        return new Reply(200, new JObject { ["process_id"] = id, ["eta"] = Math.Round(1 + (double)codec.Info.Width * codec.Info.Height / 2000000, 1) });
    }

    #endregion

    #region Methods

    /// <summary>Answers the request, or returns null for an endpoint this service does not have.</summary>
    public static async Task<Reply> HandleAsync(HttpRequestMessage request, ProviderStandInOptions options)
    {
        var segments = request.RequestUri.AbsolutePath.Trim('/').Split('/');
        var route = "/" + string.Join('/', segments.Length == 4 && segments[0] == "image" ? segments[..3].Append("{id}") : segments);
        if ((request.Method.Method + " " + route) is not ("POST /image/v1/sharpen" or "POST /image/v1/denoise"
            or "GET /account/v1/credits/balance" or "GET /image/v1/status/{id}" or "GET /image/v1/download/{id}"))
            return null;

        var key = request.Headers.TryGetValues("X-API-Key", out var values) ? values.FirstOrDefault() : null;
        if (string.IsNullOrEmpty(key) || key != options.TopazApiKey)
            return Reply.Error(401, "The X-API-Key header is missing or the key is not valid.");

        if (request.Method == HttpMethod.Post)
            return await StartAsync(request, key, route.EndsWith("denoise"));

        if (route.EndsWith("balance"))
            return new Reply(200, new JObject { ["available_credits"] = _credits.GetOrAdd(key, StartCredits) });

        var id = Uri.UnescapeDataString(segments[3]);
        if (!_processes.TryGetValue(id, out var process) || process.Key != key)
            return Reply.Error(404, $"No process '{id}'.");

        var status = !process.Work.IsCompleted ? "Processing" : process.Work.IsCompletedSuccessfully ? "Completed" : "Failed";
        if (route.Contains("status"))
            return new Reply(200, new JObject { ["process_id"] = id, ["status"] = status });

        // The download URL is a base64 data: URL holding the whole picture in this stub, not a
        // link to a file to fetch.
        return status == "Completed"
            ? new Reply(200, new JObject { ["download_url"] = process.Work.Result })
            : Reply.Error(409, $"Process '{id}' is {status}, there is nothing to download yet.");
    }

    #endregion
}
