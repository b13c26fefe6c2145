// Stands in for the remote AI services (Cloudflare Workers AI, Claid.ai, Topaz) and the plug-in vendor's licence
// server: an in-process HttpMessageHandler that answers the requests the plug-in's named HttpClient sends.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace StandIn.Providers;

/// <summary>
/// The credentials the stand-in services accept.
/// </summary>
public class ProviderStandInOptions
{
    /// <summary>Cloudflare account id expected in the request path.</summary>
    public string CloudflareAccountId { get; set; }

    /// <summary>Cloudflare API token expected as the Bearer token.</summary>
    public string CloudflareApiToken { get; set; }

    /// <summary>Claid API key expected as the Bearer token.</summary>
    public string ClaidApiKey { get; set; }

    /// <summary>Topaz API key expected in the X-API-Key header.</summary>
    public string TopazApiKey { get; set; }
}

/// <summary>
/// Dispatches each request on host and path to the stand-in of the service it is addressed to.
/// </summary>
public class ProviderStandInHandler : HttpMessageHandler
{
    #region Fields

    private readonly ProviderStandInOptions _options;

    #endregion

    #region Ctor

    public ProviderStandInHandler(ProviderStandInOptions options)
    {
        _options = options;
    }

    #endregion

    #region Methods

    /// <inheritdoc/>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var reply = request.RequestUri?.Host.ToLowerInvariant() switch
        {
            "api.cloudflare.com" => await CloudflareStandIn.HandleAsync(request, _options),
            "api.claid.ai" => await ClaidStandIn.HandleAsync(request, _options),
            "api.topazlabs.com" => await TopazStandIn.HandleAsync(request, _options),
            "www.melvevo.example" => await LicenceServerStandIn.HandleAsync(request),
            _ => null
        };
        reply ??= Reply.Error(404, $"No such endpoint: {request.Method} {request.RequestUri}");

        return new HttpResponseMessage((HttpStatusCode)reply.Status)
        {
            RequestMessage = request,
            Content = new StringContent(reply.Body.ToString(Formatting.None), Encoding.UTF8, "application/json")
        };
    }

    #endregion
}

/// <summary>
/// A status code and JSON body.
/// </summary>
internal record Reply(int Status, JToken Body)
{
    /// <summary>An error in the shape the plug-in's ReadErrorMessage reads (error.message / message).</summary>
    public static Reply Error(int status, string message) =>
        new(status, new JObject { ["error"] = new JObject { ["code"] = status, ["message"] = message }, ["message"] = message });

    /// <summary>The named parts of a multipart/form-data body (null when the body is not multipart).</summary>
    public static Dictionary<string, HttpContent> Parts(HttpRequestMessage request) =>
        (request.Content as MultipartContent)?.ToDictionary(part => part.Headers.ContentDisposition?.Name?.Trim('"') ?? string.Empty, StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the JSON body (null when it is missing or not a JSON object).</summary>
    public static async Task<JObject> ReadJsonAsync(HttpRequestMessage request)
    {
        try { return request.Content is null ? null : JObject.Parse(await request.Content.ReadAsStringAsync()); }
        catch (JsonException) { return null; }
    }
}

/// <summary>
/// The image work the stand-ins share.
/// </summary>
internal static class StandInImage
{
    /// <summary>Decodes the bytes (null when they are no image SkiaSharp reads).</summary>
    public static SKBitmap Decode(byte[] data)
    {
        using var codec = data is { Length: > 0 } ? SKCodec.Create(new SKMemoryStream(data)) : null;
        return codec is null ? null : SKBitmap.Decode(codec);
    }

    /// <summary>The output format named in a request: png or jpeg (null for anything else).</summary>
    public static SKEncodedImageFormat? Format(string name) =>
        name?.ToLowerInvariant() switch { "png" => SKEncodedImageFormat.Png, "jpeg" or "jpg" => SKEncodedImageFormat.Jpeg, _ => null };

    /// <summary>Decodes a base64 <c>data:</c> URL (null when it is not one).</summary>
    public static byte[] FromDataUrl(string url)
    {
        var start = url?.IndexOf(";base64,") ?? -1;
        try { return url.StartsWith("data:image/") && start > 0 ? Convert.FromBase64String(url[(start + 8)..]) : null; }
        catch (Exception ex) when (ex is FormatException or NullReferenceException) { return null; }
    }

    /// <summary>Encodes the bitmap and wraps it in a <c>data:</c> URL.</summary>
    public static string ToDataUrl(SKBitmap bitmap, SKEncodedImageFormat format, int quality)
    {
        using var data = bitmap.Encode(format, Math.Clamp(quality, 1, 100));
        return $"data:image/{format.ToString().ToLowerInvariant()};base64,{Convert.ToBase64String(data.ToArray())}";
    }

    /// <summary>A 3x3 sharpening convolution; alpha is copied from the source.</summary>
    public static SKImageFilter Sharpen(float amount, SKImageFilter input = null) =>
        SKImageFilter.CreateMatrixConvolution(new SKSizeI(3, 3), new[] { 0, -amount, 0, -amount, 1 + 4 * amount, -amount, 0, -amount, 0 },
            1, 0, new SKPointI(1, 1), SKShaderTileMode.Clamp, false, input);

    /// <summary>A Gaussian blur that keeps the edges.</summary>
    public static SKImageFilter Blur(float sigma, SKImageFilter input = null) =>
        SKImageFilter.CreateBlur(sigma, sigma, SKShaderTileMode.Clamp, input);

    /// <summary>Draws the bitmap through the filters onto a new bitmap of the same size.</summary>
    public static SKBitmap Filter(SKBitmap source, SKImageFilter imageFilter, SKColorFilter colorFilter, SKColor background)
    {
        var target = new SKBitmap(source.Info);
        using var canvas = new SKCanvas(target);
        using var paint = new SKPaint { ImageFilter = imageFilter, ColorFilter = colorFilter };
        canvas.Clear(background);
        canvas.DrawBitmap(source, 0, 0, SKSamplingOptions.Default, paint);

        return target;
    }
}
