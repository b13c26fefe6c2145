/*
 * Upscales an image through Cloudflare Workers AI and checks Cloudflare credentials.
 * EnhanceCoreAsync decrypts the token with GetKey and sends the image as a base64 data URI to the
 * account's run endpoint. If that endpoint answers 404 or 405, it posts to the predictions
 * endpoint instead. ExtractImageReference then validates the response and picks out the image
 * reference, which DownloadAsync turns into bytes. TestConnectionCoreAsync follows a similar
 * fallback pattern and requires an "active" status.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Cloudflare;

public class CloudflareProvider : BaseEnhancementProvider
{
    private const string BaseUrl = "https://api.cloudflare.com/client/v4";
    private const string ModelPath = "pruna/p-image-upscale";
    private const int MaxMegapixels = AIPictureEnhancerDefaults.MaxUpscaleTargetMegapixels;

    public CloudflareProvider(ApiKeyProtector apiKeyProtector, ZENDATRALogger fnsLogger, IHttpClientFactory httpClientFactory)
        : base(apiKeyProtector, fnsLogger, httpClientFactory)
    {
    }

    protected override string Name => "Cloudflare";

    /// <summary>
    /// The account ID is trimmed and escaped so that stray spaces or reserved characters cannot
    /// change the URL path. A null ID would throw on Trim; GetMissingSetting reports a blank ID
    /// first.
    /// </summary>
    private static string AccountRoot(AIPictureEnhancerSettings settings)
    {
        return $"{BaseUrl}/accounts/{Uri.EscapeDataString(settings.CloudflareAccountId.Trim())}";
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, string token, JToken json = null)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (json != null)
            request.Content = new StringContent(json.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// The pixel count is multiplied by four (twice the width and height), rounded up, and clamped
    /// to at least 1 and at most MaxMegapixels. For example, 1920x1080 gives 2.0736 MP, times 4 is
    /// 8.2944, which rounds up to 9 before the clamp. 100x100 gives 0.04, which becomes 1.
    /// </summary>
    public static int GetTargetMegapixels(int width, int height)
    {
        return (int)Math.Clamp(Math.Ceiling((double)width * height / 1000000 * 4), 1, MaxMegapixels);
    }

    private string ExtractImageReference(string body)
    {
        JObject json;
        try { json = JObject.Parse(body); }
        catch (Newtonsoft.Json.JsonException) { throw new ProviderCallException("Cloudflare returned an unreadable response."); }
        // Only an explicit false fails here; a response without "success" passes on to the status
        // check.
        if (json.Value<bool?>("success") == false)
            throw new ProviderCallException("Cloudflare request failed: " + (ReadErrorMessage(body) ?? "no error message."));
        var status = json.Value<string>("status") ?? json.SelectToken("result.status")?.ToString();
        // An absent or empty status counts as success; any other value except "success" (ignoring
        // case) is an error.
        if (!string.IsNullOrEmpty(status) && !status.Equals("success", StringComparison.OrdinalIgnoreCase))
            throw new ProviderCallException("Cloudflare status: " + status + ". " + (ReadErrorMessage(body) ?? string.Empty));
        // Paths under "result" are tried before top-level ones, and the first non-blank string
        // wins. Non-string tokens, such as objects or arrays, are skipped.
        foreach (var path in new[] { "result.image", "result.image_url", "result.url", "result.output", "image", "image_url", "url" })
        {
            var value = json.SelectToken(path);
            if (value != null && value.Type == JTokenType.String && !string.IsNullOrWhiteSpace(value.ToString()))
                return value.ToString();
        }
        throw new ProviderCallException("Cloudflare completed but did not return an enhanced image.");
    }

    protected override async Task<byte[]> EnhanceCoreAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        var token = GetKey(settings.CloudflareApiTokenEncrypted);
        var input = new JObject
        {
            ["image"] = $"data:{request.MimeType};base64,{Convert.ToBase64String(request.Data)}",
            ["target_megapixels"] = GetTargetMegapixels(request.Width, request.Height),
            ["output_format"] = request.HasTransparency ? "png" : "jpeg",
            ["output_quality"] = 95,
            ["enhance_details"] = settings.CloudflareEnhanceDetails,
            ["upsample"] = false,
            ["filter_nsfw"] = false
        };
        string body;
        try
        {
            // The run endpoint takes the input wrapped together with the model name, while the
            // predictions fallback below posts the bare input object.
            using var run = Request(HttpMethod.Post, AccountRoot(settings) + $"/ai/run/{ModelPath}", token, new JObject { ["model"] = ModelPath, ["input"] = input });
            body = await SendAsync(run, settings, token, cancellationToken);
        }
        catch (ProviderCallException ex) when (ex.StatusCode is 404 or 405)
        {
            using var create = Request(HttpMethod.Post, AccountRoot(settings) + $"/ai/v1/models/{ModelPath}/predictions", token, input);
            body = await SendAsync(create, settings, token, cancellationToken);
        }
        return await DownloadAsync(ExtractImageReference(body), settings, cancellationToken);
    }

    protected override async Task<string> TestConnectionCoreAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        var token = GetKey(settings.CloudflareApiTokenEncrypted);
        string body;
        try
        {
            // This call is scoped to the account, so it exercises both the account ID and the
            // token. Any ProviderCallException falls back to the token-only verify endpoint.
            using var request = Request(HttpMethod.Get, AccountRoot(settings) + "/ai/models/search?per_page=1&page=1", token);
            body = await SendAsync(request, settings, token, cancellationToken);
        }
        catch (ProviderCallException)
        {
            using var request = Request(HttpMethod.Get, "https://api.cloudflare.com/client/v4/user/tokens/verify", token);
            body = await SendAsync(request, settings, token, cancellationToken);
        }
        string status;
        try { status = JObject.Parse(body).SelectToken("result.status")?.ToString(); }
        catch (Newtonsoft.Json.JsonException) { throw new ProviderCallException("Cloudflare returned an unreadable response."); }
        // Either response must carry result.status equal to "active", ignoring case; a missing
        // status also fails.
        if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            throw new ProviderCallException("Cloudflare API token status: " + status + ".");
        return "API token and account ID are valid.";
    }

    public override EnhanceProvider Provider => EnhanceProvider.Cloudflare;

    /// <summary>
    /// Returns a message for the first missing setting, or null when both are present. The account
    /// ID must be non-blank, while the encrypted token only has to be non-empty.
    /// </summary>
    public override string GetMissingSetting(AIPictureEnhancerSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.CloudflareAccountId)) return "Enter the Cloudflare account ID.";
        if (string.IsNullOrEmpty(settings.CloudflareApiTokenEncrypted)) return "Enter the Cloudflare API key.";
        return null;
    }
}
