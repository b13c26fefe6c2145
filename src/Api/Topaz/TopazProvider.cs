/*
 * Enhances an image through Topaz by posting it as a multipart form to the sharpen or denoise
 * endpoint, polling the job status until it reaches a final state, then asking for a download link
 * and fetching the result bytes. All calls go through one request builder that adds the API key
 * header and a JSON Accept header, and every reply passes through one parser that turns empty or
 * malformed JSON into ProviderCallException. The connection test reads the credit balance, and
 * readiness only checks that an encrypted key is stored.
 */
using System.Globalization;
using System.Net.Http.Headers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;

public class TopazProvider : BaseEnhancementProvider
{
    public TopazProvider(ApiKeyProtector apiKeyProtector, ZENDATRALogger zendatraLogger, IHttpClientFactory httpClientFactory)
        : base(apiKeyProtector, zendatraLogger, httpClientFactory)
    {
    }

    protected override string Name => "Topaz";

    /// <summary>
    /// Content is optional so the same builder serves the body-less GET calls; callers dispose the
    /// returned request with using.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string key, HttpContent content = null)
    {
        var request = new HttpRequestMessage(method, url);
        request.Content = content;
        request.Headers.Add(TopazDefaults.ApiKeyHeader, key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return request;
    }

    /// <summary>
    /// A null value is sent as an empty string, and the Content-Type header is removed so the form
    /// part carries only its form-data disposition.
    /// </summary>
    private static StringContent CreateTextPart(string value)
        => new(value ?? string.Empty, System.Text.Encoding.UTF8)
        {
            Headers = { ContentType = null }
        };

    private static T Deserialize<T>(string json) where T : class
    {
        // A ProviderCallException thrown inside the try is not a JsonException, so it passes
        // through the catch unchanged.
        try
        {
            var result = JsonConvert.DeserializeObject<T>(json);
            // A reply that deserializes to null, such as the JSON literal null, is reported as an
            // empty response.
            if(result == null)
                throw new ProviderCallException("Empty Topaz response", 0, null);

            return result;
        }
        catch(JsonException exc)
        {
            // Wraps parse failures with status 0 so callers handle one exception type for bad
            // replies.
            throw new ProviderCallException("Invalid Topaz JSON response", 0, exc);
        }
    }

    protected override async Task<byte[]> EnhanceCoreAsync(ProviderRequest request, AIPictureEnhancerSettings settings,
        CancellationToken cancellationToken)
    {
        var key = GetKey(settings.TopazApiKeyEncrypted);
        // Any method other than Denoise is sent to the sharpen endpoint.
        var endpoint = settings.TopazMethod == TopazMethod.Denoise ? "denoise" : "sharpen";
        // A blank model falls back per method, and a set one is trimmed: " cgi " with Sharpen is
        // sent as "cgi", while an empty model with Denoise becomes "normal-v2".
        var model = string.IsNullOrWhiteSpace(settings.TopazModel)
            ? (settings.TopazMethod == TopazMethod.Denoise ? "normal-v2" : "standard-v2")
            : settings.TopazModel.Trim();
        var content = new MultipartFormDataContent();
        var image = new ByteArrayContent(request.Data);
        image.Headers.ContentType = new MediaTypeHeaderValue(request.MimeType);
        content.Add(image, "image", request.FileName);
        content.Add(CreateTextPart(model), "model");
        // The flag is sent as the lowercase text "true" or "false".
        content.Add(CreateTextPart(request.HasTransparency ? "true" : "false"), "output_transparent_bg");
        using var submit = CreateRequest(HttpMethod.Post, TopazDefaults.ImageApiBaseUrl + "/" + endpoint, key, content);
        var submitJson = await SendAsync(submit, settings, key, cancellationToken);
        var async = Deserialize<TopazAsyncResponse>(submitJson);
        var processId = async.ProcessId;
        // Without a job id there is no status or download address to build, so the call stops
        // here.
        if(string.IsNullOrWhiteSpace(processId))
            throw new ProviderCallException("Topaz did not return process_id", 0, null);

        // The loop has no attempt limit; it ends only on Completed, on Failed or Cancelled, on an
        // exception from a call, or when the token cancels the delay.
        while(true)
        {
            // The wait comes before each check, so the first status request is sent three seconds
            // after the submit.
            await Task.Delay(TimeSpan.FromSeconds(TopazDefaults.PollSeconds), cancellationToken);
            using var statusRequest = CreateRequest(HttpMethod.Get, TopazDefaults.ImageApiBaseUrl + "/status/" +
                                                                     Uri.EscapeDataString(processId), key);
            var statusJson = await SendAsync(statusRequest, settings, key, cancellationToken);
            // A null status or any value other than the three final ones keeps the loop polling.
            var status = Deserialize<TopazStatusResponse>(statusJson).Status;
            if(string.Equals(status, TopazDefaults.StatusCompleted, StringComparison.OrdinalIgnoreCase))
                break;

            if(string.Equals(status, TopazDefaults.StatusFailed, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(status, TopazDefaults.StatusCancelled, StringComparison.OrdinalIgnoreCase))
                throw new ProviderCallException("Topaz process finished with status " + status + ".", 0, null);
        }

        // Uses the same escaped job id as the status URL to ask for the result link.
        using var downloadRequest = CreateRequest(HttpMethod.Get, TopazDefaults.ImageApiBaseUrl + "/download/" +
                                                                  Uri.EscapeDataString(processId), key);
        var downloadJson = await SendAsync(downloadRequest, settings, key, cancellationToken);
        var download = Deserialize<TopazDownloadResponse>(downloadJson);
        return await DownloadAsync(download.DownloadUrl, settings, cancellationToken);
    }

    protected override async Task<string> TestConnectionCoreAsync(AIPictureEnhancerSettings settings,
        CancellationToken cancellationToken)
    {
        var key = GetKey(settings.TopazApiKeyEncrypted);
        using var request = CreateRequest(HttpMethod.Get, TopazDefaults.CreditBalanceUrl, key);
        var json = await SendAsync(request, settings, key, cancellationToken);
        // A balance of 3.14159 is shown as "3.1416" and 12 as "12", with a dot in every culture; a
        // missing balance shows "unknown".
        var balance = Deserialize<TopazCreditBalanceResponse>(json).AvailableCredits?.ToString("0.####",
            CultureInfo.InvariantCulture) ?? "unknown";
        return "Topaz API works. Available credits: " + balance + ".";
    }

    public override EnhanceProvider Provider => EnhanceProvider.Topaz;

    public override string GetMissingSetting(AIPictureEnhancerSettings settings)
    {
        // Only checks that a stored key exists; the key and the model are not validated here.
        if(!string.IsNullOrEmpty(settings.TopazApiKeyEncrypted))
            return null;

        return "Set Topaz API key.";
    }
}
