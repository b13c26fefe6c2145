/*
 * Sends one picture to Claid.ai and returns the enhanced file's bytes. GetOperations turns the
 * settings into the operations JSON, and SendAsync posts the picture as multipart data to the
 * upload endpoint with the bearer key. SendAsync then reads the temporary result URL from the JSON
 * reply and downloads the file through the base class. EnhanceCoreAsync uses the settings'
 * operations, while TestConnectionCoreAsync sends a generated PNG with a fixed HDR operation.
 */
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;

/// <summary>
/// Provider for the Claid.ai API.
///
/// The picture is uploaded as multipart form data (form parameter `file`) together with a JSON part
/// that holds the operations and the output format. Response: JSON with the
/// `data.output.tmp_url` field, from which the enhanced file is downloaded.
/// </summary>
public class ClaidProvider : BaseEnhancementProvider
{
    private const string UploadUrl = "https://api.claid.ai/v1/image/edit/upload";

    #region Decompress values

    /// <summary>
    /// Only DecompressNone ("off") has a special meaning in the code. HasDecompress treats it, in
    /// any letter case, the same as a missing value.
    /// </summary>
    public const string DecompressNone = "off";
    public const string DecompressAuto = "auto";
    public const string DecompressNormal = "medium";
    public const string DecompressStrong = "strong";

    #endregion

    private readonly ISkiaImageService _skiaImageService;

    public ClaidProvider(ApiKeyProtector apiKeyProtector, ZENDATRALogger zendatraLogger, IHttpClientFactory httpClientFactory,
        ISkiaImageService skiaImageService) : base(apiKeyProtector, zendatraLogger, httpClientFactory)
    {
        _skiaImageService = skiaImageService;
    }

    /// <summary>
    /// True only when a decompress value is set and is not "off"; for example "Off" or null both
    /// return false.
    /// </summary>
    private static bool HasDecompress(AIPictureEnhancerSettings settings) =>
        !string.IsNullOrEmpty(settings.ClaidDecompress)
        && !settings.ClaidDecompress.Equals(DecompressNone, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the Claid operations from the settings. Empty groups are left out.
    /// </summary>
    public static JObject GetOperations(AIPictureEnhancerSettings settings)
    {
        // Example: decompress "Auto", polish off, HDR 0 and sharpness 150 give
        // {"restorations":{"decompress":"auto"},"adjustments":{"sharpness":100}}.
        var restorations = new JObject();

        if (HasDecompress(settings))
            restorations["decompress"] = settings.ClaidDecompress!.ToLowerInvariant();

        if (settings.ClaidPolish)
            restorations["polish"] = true;

        var adjustments = new JObject();

        // Zero or negative values turn the adjustment off, and values above 100 are clamped to
        // 100.
        if (settings.ClaidHdr > 0)
            adjustments["hdr"] = Math.Clamp(settings.ClaidHdr, 1, 100);

        if (settings.ClaidSharpness > 0)
            adjustments["sharpness"] = Math.Clamp(settings.ClaidSharpness, 1, 100);

        var operations = new JObject();

        // If every setting is off, the result is an empty object, which GetMissingSetting reports
        // as missing configuration.
        if (restorations.HasValues)
            operations["restorations"] = restorations;

        if (adjustments.HasValues)
            operations["adjustments"] = adjustments;

        return operations;
    }

    private async Task<byte[]> SendAsync(byte[] data, string mimeType, string fileName, bool png, JObject? operations,
        AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        var key = GetKey(settings.ClaidApiKeyEncrypted);

        // PNG output keeps transparency, and everything else becomes JPEG at quality 95,
        // non-progressive.
        var outputOptions = new JObject
        {
            ["format"] = png
                ? new JObject { ["type"] = "png" }
                : new JObject { ["type"] = "jpeg", ["quality"] = 95, ["progressive"] = false }
        };

        var settingsObject = new JObject { ["operations"] = operations, ["output"] = outputOptions };

        using var form = new MultipartFormDataContent();

        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        // The picture goes in the form field "file" and the settings JSON in the field "request".
        form.Add(content, "file", fileName);
        form.Add(new StringContent(settingsObject.ToString(Formatting.None), Encoding.UTF8, "application/json"),
            "request");

        using var request = new HttpRequestMessage(HttpMethod.Post, UploadUrl);
        request.Content = form;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // The base class performs the call and returns the response body as text.
        var responseBody = await SendAsync(request, settings, key, cancellationToken);

        string? resultUrl;

        try
        {
            // A missing path yields null here and is handled below. Only malformed JSON reaches
            // the catch, which reports status 0.
            resultUrl = JObject.Parse(responseBody).SelectToken("data.output.tmp_url")?.ToString();
        }
        catch (JsonException)
        {
            throw new ProviderCallException("Claid HTTP 200, the response is not valid JSON.", 0, null);
        }

        // An empty or whitespace URL counts as a failure, and the message includes the error text
        // read from the body.
        if (string.IsNullOrWhiteSpace(resultUrl))
            throw new ProviderCallException($"Claid did not return a result URL. Response: {ReadErrorMessage(responseBody)}", 0, null);

        // The result is fetched from the temporary URL through the base class's limited download.
        return await DownloadAsync(resultUrl!, settings, cancellationToken);
    }

    #region BaseEnhancementProvider

    protected override string Name => "Claid";

    public override EnhanceProvider Provider => EnhanceProvider.Claid;

    protected override Task<byte[]> EnhanceCoreAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        // HasTransparency decides PNG versus JPEG output, so transparent pictures keep their
        // alpha.
        return SendAsync(request.Data, request.MimeType, request.FileName, request.HasTransparency,
            GetOperations(settings), settings, cancellationToken);
    }

    public override string? GetMissingSetting(AIPictureEnhancerSettings settings)
    {
        if (string.IsNullOrEmpty(settings.ClaidApiKeyEncrypted))
            return "Claid API key";

        // The key is checked first. After that, at least one operation must result from the
        // settings.
        return GetOperations(settings).HasValues
            ? null
            : "at least one Claid operation (decompress or polish)";
    }

    protected override async Task<string> TestConnectionCoreAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken)
    {
        // The fixed HDR 10 operation lets the key be tested even when no operation is configured
        // in the settings. The downloaded result is discarded.
        var operations = new JObject { ["adjustments"] = new JObject { ["hdr"] = 10 } };
        var testPicture = _skiaImageService.CreateTestPicture();

        await SendAsync(testPicture, "image/png", "test.png", true, operations, settings, cancellationToken);
        return "The Claid API key works.";
    }

    #endregion
}
