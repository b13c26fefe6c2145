using System.Diagnostics;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api;

/// <summary>
/// Common functionality for the individual enhancement providers.
/// </summary>
public abstract class BaseEnhancementProvider : IPictureEnhancementProvider
{
    #region Fields

    /// <summary>
    /// Protects API keys at rest.
    /// </summary>
    protected readonly ApiKeyProtector _apiKeyProtector;

    /// <summary>
    /// Writes log entries.
    /// </summary>
    protected readonly ZENDATRALogger _fnsLogger;

    /// <summary>
    /// Creates the pooled HTTP client.
    /// </summary>
    protected readonly IHttpClientFactory _httpClientFactory;

    #endregion

    #region Ctor

    /// <summary>
    /// Called by the plugin's constructor.
    /// </summary>
    protected BaseEnhancementProvider(ApiKeyProtector apiKeyProtector, ZENDATRALogger fnsLogger, IHttpClientFactory httpClientFactory)
    {
        _apiKeyProtector = apiKeyProtector;
        _fnsLogger = fnsLogger;
        _httpClientFactory = httpClientFactory;
    }

    #endregion

    #region Implementation

    /// <summary>
    /// A short, human-readable name used in messages and logs.
    /// </summary>
    protected abstract string Name { get; }

    /// <summary>
    /// Sends the image to the provider and returns the edited image, or <c>null</c> if the provider returned no
    /// usable result.
    /// </summary>
    protected abstract Task<byte[]?> EnhanceCoreAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken);

    /// <summary>
    /// Checks the API key of the provider. Expected to throw <see cref="ProviderCallException"/> when the request has
    /// failed for one of the provider's defined issues, or for any other reason specific to this plugin.
    /// </summary>
    /// <returns>
    /// Human-readable result, no HTML needed, if everything has worked.
    /// </returns>
    protected abstract Task<string> TestConnectionCoreAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken);

    /// <inheritdoc/>
    public abstract EnhanceProvider Provider { get; }

    /// <inheritdoc/>
    public abstract string? GetMissingSetting(AIPictureEnhancerSettings? settings);

    /// <summary>
    /// Decrypts the API key stored on the settings object.
    /// </summary>
    protected string GetKey(string encrypted)
    {
        if (!_apiKeyProtector.TryDecrypt(encrypted, out var key) || string.IsNullOrWhiteSpace(key))
            throw new ProviderCallException($"{Name} API key is not set.");

        return key;
    }

    /// <summary>
    /// Writes to the log, but only when the merchant has switched debugging on, and only one line per call.
    /// </summary>
    protected async Task LogAsync(AIPictureEnhancerSettings settings, string message, string? secret)
    {
        if (settings?.showDebugInfo != true)
            return;

        await _fnsLogger.LogMessageAsync(LogRedactor.Redact(message, secret));
    }

    /// <summary>
    /// Pulls out the provider's own error text where the body looks like JSON, otherwise returns the body as-is.
    /// </summary>
    protected static string? ReadErrorMessage(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            var json = JToken.Parse(body);

            // Different shapes turn up depending on the API: { "message": ... },
            // { "error": { "message": ... } }, { "error": "..." }, { "detail": ... }.
            foreach (var path in new[] { "error.message", "message", "error", "detail", "error.code", "detail.message", "title" })
            {
                var token = json.SelectToken(path);
                if (token is not null && token.Type == JTokenType.String && !string.IsNullOrWhiteSpace(token.ToString()))
                    return token.ToString();
            }
        }
        catch
        {
            // Not JSON -- fall through and use the raw text.
        }

        body = body.Trim();

        return body.Length > 300 ? body[..300] + "…" : body;
    }

    /// <summary>
    /// Turns an HTTP status code into something readable, with the provider's own message appended when there is one.
    /// </summary>
    protected string GetErrorText(int statusCode, string? body)
    {
        // The statuses worth spelling out are the ones where "try again" or "raise the spend limit" is
        // actually an answer -- everything else falls through to a generic frame. 401/403 both mean the
        // key is wrong, 500 and above all mean the provider is down.
        var meaning = statusCode switch
        {
            401 or 403 => "The API key was rejected (wrong key, or revoked).",
            402 => "The account is out of credits.",
            404 => "That endpoint or model does not exist.",
            413 => "The image is too large to upload.",
            429 => "The provider is rate-limiting us -- slow down or upgrade the plan.",
            >= 500 => "The provider had a problem on their side.",
            _ => $"The provider returned an error.",
        };

        var detail = ReadErrorMessage(body);

        return $"{Name} request failed (HTTP {statusCode}). {meaning}" + (string.IsNullOrEmpty(detail) ? string.Empty : " Provider said: " + detail);
    }

    /// <summary>
    /// Sends the request, logs it (only if debugging is on) and returns the response body on success.
    /// </summary>
    protected async Task<string> SendAsync(HttpRequestMessage request, AIPictureEnhancerSettings settings, string? secret, CancellationToken cancellationToken)
    {
        var client = _httpClientFactory.CreateClient(AIPictureEnhancerDefaults.ApiHttpClientName);

        // These calls block on the provider, slowly. Cancellation comes from the caller's token -- the
        // HttpClient must not impose a second, independent clock on top of that one.
        client.Timeout = Timeout.InfiniteTimeSpan;

        // No provider reply legitimately approaches this, and it bounds what HttpClient will buffer
        // below -- without it, ReadAsStringAsync could be handed an arbitrarily large response.
        client.MaxResponseContentBufferSize = AIPictureEnhancerDefaults.MaxApiResponseBytes;

        request.Headers.UserAgent.ParseAdd(AIPictureEnhancerDefaults.UserAgent);

        var stopwatch = Stopwatch.StartNew();
        var path = request.RequestUri?.AbsolutePath;

        HttpResponseMessage response;

        try
        {
            response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        }
        catch (OperationCanceledException ex)
        {
            await LogAsync(settings, $"{Name} {request.Method} {path} failed after {stopwatch.ElapsedMilliseconds}ms: cancelled/timed out", secret);

            throw new ProviderCallException(Name + " request was cancelled or timed out.", 0, ex);
        }
        catch (HttpRequestException ex)
        {
            await LogAsync(settings, $"{Name} {request.Method} {path} failed after {stopwatch.ElapsedMilliseconds}ms: {ex.Message}", secret);

            throw new ProviderCallException(Name + " could not be reached: " + LogRedactor.Redact(ex.Message, secret), 0, ex);
        }

        using (response)
        {
            var body = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync(CancellationToken.None);
            var statusCode = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                await LogAsync(settings, $"{Name} {request.Method} {path} -> {statusCode} in {stopwatch.ElapsedMilliseconds}ms{Environment.NewLine}{(body.Length > 4000 ? body[..4000] : body)}", secret);

                throw new ProviderCallException(LogRedactor.Redact(GetErrorText(statusCode, body), secret), statusCode);
            }

            await LogAsync(settings, $"{Name} {request.Method} {path} -> {statusCode} in {stopwatch.ElapsedMilliseconds}ms{Environment.NewLine}{(body.Length > 2000 ? body[..2000] : body)}", secret);

            return body;
        }
    }

    /// <summary>
    /// Decodes a <c>data:</c> URL locally. It carries the bytes in the address itself -- sending one to
    /// the downloader would die getting past the URL safety check, because nothing resolves to a public
    /// address.
    /// </summary>
    private byte[] DecodeDataUrl(string url)
    {
        var comma = url.IndexOf(',');

        if (comma < 0 || !url.AsSpan(0, comma).Contains("base64", StringComparison.OrdinalIgnoreCase))
            throw new ProviderCallException(Name + " returned a data: URL that cannot be read.");

        var payload = url.AsSpan(comma + 1);

        // Refused before decoding runs, not after: that allocates the full decoded image. The decoded
        // size is at most 3/4 of the text's length, so this needs nothing but the length of what is
        // already in the string.
        if (payload.Length / 4L * 3L > AIPictureEnhancerDefaults.MaxDownloadBytes)
            throw new ProviderCallException(Name + " returned an image larger than 150 MB.");

        var bytes = new byte[(payload.Length * 3 + 3) / 4];

        if (!Convert.TryFromBase64Chars(payload, bytes, out var written))
            throw new ProviderCallException(Name + " returned a data: URL that cannot be read.");

        return written == bytes.Length ? bytes : bytes[..written];
    }

    /// <summary>
    /// Downloads the image a provider pointed at, screening the address and every redirect on the way.
    /// </summary>
    protected async Task<byte[]> DownloadAsync(string url, AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(url) && url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return DecodeDataUrl(url);

        var client = _httpClientFactory.CreateClient(AIPictureEnhancerDefaults.DownloadHttpClientName);
        client.Timeout = Timeout.InfiniteTimeSpan;

        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Redirects are followed manually so every hop is screened: AutomaticRedirect would still
            // send bytes to an address the safety check had never seen. Capped at 3 -- enough for a
            // normal CDN, stops a bad pair from walking this around a loop.
            for (var redirects = 0; ; redirects++)
            {
                var urlCheck = UrlSafety.CheckUrl(url, null, out var uri);

                if (urlCheck is not null)
                    throw new ProviderCallException(Name + " returned an image URL that was rejected: " + urlCheck);

                // A hostname can resolve to a private address, or to several. Checked here, and again
                // after every redirect below, which is what defeats a public host that simply returns a
                // 302.
                if (!await UrlSafety.ResolvesToPublicAddressesAsync(uri!.IdnHost, cancellationToken))
                    throw new ProviderCallException(Name + " returned an image URL that points at a private or local address.");

                // Disposed at the end of each turn of this loop, not at the end of the method: every
                // redirect gets a fresh request.
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.UserAgent.ParseAdd(AIPictureEnhancerDefaults.UserAgent);

                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                var statusCode = (int)response.StatusCode;

                if (statusCode is 301 or 302 or 303 or 307 or 308)
                {
                    var location = response.Headers.Location;

                    if (location is null || redirects >= AIPictureEnhancerDefaults.MaxDownloadRedirects)
                        throw new ProviderCallException(Name + " returned too many redirects for the image URL.", statusCode);

                    url = (location.IsAbsoluteUri ? location : new Uri(uri!, location)).AbsoluteUri;
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    await LogAsync(settings, $"{Name} image download -> {statusCode}", null);
                    throw new ProviderCallException($"{Name}: downloading the enhanced image failed (HTTP {statusCode}).", statusCode);
                }

                // Checked before the bytes are read at all, not after buffering them whole.
                var declared = response.Content.Headers.ContentLength;

                if (declared.HasValue && declared.Value > AIPictureEnhancerDefaults.MaxDownloadBytes)
                    throw new ProviderCallException($"{Name}: downloading the enhanced image failed (the response was too large: {declared} bytes).");

                // Streamed, and stopped the instant the cap is passed, rather than buffered in full -- a
                // response without a Content-Length (chunked transfer) has no byte count to be checked
                // against up front.
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);

                using var memory = new MemoryStream();
                var buffer = new byte[81920];
                int read;

                while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    if (memory.Length + read > AIPictureEnhancerDefaults.MaxDownloadBytes)
                        throw new ProviderCallException(Name + " returned an image URL with too much data.");

                    memory.Write(buffer, 0, read);
                }

                await LogAsync(settings, $"{Name} downloaded {memory.Length} bytes in {stopwatch.ElapsedMilliseconds}ms", null);

                return memory.ToArray();
            }
        }
        catch (OperationCanceledException ex)
        {
            throw new ProviderCallException(Name + " image download was cancelled or timed out.", 0, ex);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            await LogAsync(settings, $"{Name} image download failed after {stopwatch.ElapsedMilliseconds}ms: {exception.Message}", null);

            throw new ProviderCallException(Name + " image download failed: " + LogRedactor.Redact(exception.Message, null), 0, exception);
        }
    }

    /// <inheritdoc/>
    public async Task<ProviderResult> EnhanceAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await EnhanceCoreAsync(request, settings, cancellationToken);

            if (bytes is null || bytes.Length == 0)
                return ProviderResult.Error(Name + " did not return an image.");

            return ProviderResult.Ok(bytes);
        }
        catch (ProviderCallException ex)
        {
            // Already carries its own, actionable wording.
            return ProviderResult.Error(ex.Message, ex.StatusCode);
        }
        catch (OperationCanceledException)
        {
            return ProviderResult.Error(Name + " request was cancelled or timed out.");
        }
        catch (Exception exception)
        {
            await LogAsync(settings, $"{Name} unexpected error: {exception}", null);

            return ProviderResult.Error(Name + " failed unexpectedly: " + LogRedactor.Redact(exception.Message, null));
        }
    }

    /// <inheritdoc/>
    public async Task<ProviderResult> TestConnectionAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            var missing = GetMissingSetting(settings);

            if (missing is not null)
                return ProviderResult.Error(missing);

            var message = await TestConnectionCoreAsync(settings, cancellationToken);

            return ProviderResult.Ok(null, message);
        }
        catch (ProviderCallException ex)
        {
            return ProviderResult.Error(ex.Message, ex.StatusCode);
        }
        catch (OperationCanceledException)
        {
            return ProviderResult.Error(Name + " request was cancelled or timed out.");
        }
        catch (Exception exception)
        {
            await LogAsync(settings, $"{Name} test failed: {exception}", null);

            return ProviderResult.Error(Name + " test failed: " + LogRedactor.Redact(exception.Message, null));
        }
    }

    #endregion
}
