using System.Net;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Cloudflare;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Domain;
using Newtonsoft.Json;
using SkiaSharp;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Tests;

/// <summary>
/// What the providers share: error texts, reading the result image, and what each needs set.
/// </summary>
public class ProviderTests
{
    #region Test plumbing

    /// <summary>Answers every request with the given function and notes the addresses asked for.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri);
            return Task.FromResult(answer(request));
        }
    }

    private sealed class Factory(HttpMessageHandler handler) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(handler, false);
    }

    /// <summary>A minimal provider: testing it is one API call, enhancing fetches the image at the request's file name.</summary>
    private sealed class ProbeProvider(Handler handler) : BaseEnhancementProvider(null, null, new Factory(handler))
    {
        protected override string Name => "Probe";

        public override EnhanceProvider Provider => EnhanceProvider.Claid;

        public override string GetMissingSetting(AIPictureEnhancerSettings settings) => null;

        protected override Task<byte[]> EnhanceCoreAsync(ProviderRequest request, AIPictureEnhancerSettings settings, CancellationToken cancellationToken) =>
            DownloadAsync(request.FileName, settings, cancellationToken);

        protected override Task<string> TestConnectionCoreAsync(AIPictureEnhancerSettings settings, CancellationToken cancellationToken) =>
            SendAsync(new HttpRequestMessage(HttpMethod.Get, "https://api.example.com/ping"), settings, "sk-secret-1", cancellationToken);
    }

    private static Task<ProviderResult> FetchAsync(Handler handler, string url) =>
        new ProbeProvider(handler).EnhanceAsync(new ProviderRequest { FileName = url }, new AIPictureEnhancerSettings(), CancellationToken.None);

    private static HttpResponseMessage Redirect(string location) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    #endregion

    public static TheoryData<int, string, string> Errors => new()
    {
        { 401, "{\"error\":{\"message\":\"bad key sk-secret-1\"}}", "The API key was rejected (wrong key, or revoked). Provider said: bad key [redacted-api-key]" },
        { 402, "{\"message\":\"no credits left\"}", "The account is out of credits. Provider said: no credits left" },
        { 404, "no such model", "That endpoint or model does not exist. Provider said: no such model" },
        { 413, "", "The image is too large to upload." },
        { 429, "{\"detail\":\"slow down\"}", "rate-limiting us -- slow down or upgrade the plan. Provider said: slow down" },
        { 503, new string('x', 400), "The provider had a problem on their side. Provider said: " + new string('x', 300) + "…" },
        { 400, "{\"error\":\"bad input\"}", "The provider returned an error. Provider said: bad input" },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public async Task FailedCall_IsExplainedByItsStatusCodeWithTheProvidersOwnWords(int statusCode, string body, string expected)
    {
        var handler = new Handler(_ => new HttpResponseMessage((HttpStatusCode)statusCode) { Content = new StringContent(body) });

        var result = await new ProbeProvider(handler).TestConnectionAsync(new AIPictureEnhancerSettings(), CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(statusCode, result.StatusCode);
        Assert.StartsWith($"Probe request failed (HTTP {statusCode}). ", result.Message);
        Assert.EndsWith(expected, result.Message);
    }

    [Fact]
    public async Task DataUrl_IsDecodedLocallyAndRefusedOver150Megabytes()
    {
        var handler = new Handler(_ => throw new InvalidOperationException("a data: URL is not fetched"));
        var png = ImageTests.Picture(40, 30, SKEncodedImageFormat.Png);

        Assert.Equal(png, (await FetchAsync(handler, "data:image/png;base64," + Convert.ToBase64String(png))).Data);
        Assert.Contains("data: URL that cannot be read", (await FetchAsync(handler, "data:image/png,abc")).Message);
        Assert.Contains("data: URL that cannot be read", (await FetchAsync(handler, "data:image/png;base64,**==")).Message);

        const string prefix = "data:image/png;base64,";
        var huge = string.Create(prefix.Length + 209_715_204, prefix, (span, head) =>
        {
            head.AsSpan().CopyTo(span);
            span[head.Length..].Fill('A');
        });
        Assert.Contains("larger than 150 MB", (await FetchAsync(handler, huge)).Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task Download_FollowsThreeRedirectsAtMostAndNeverToAPrivateAddress()
    {
        const string start = "https://203.0.113.10/result/0";
        var png = ImageTests.Picture(40, 30, SKEncodedImageFormat.Png);
        static int Hop(HttpRequestMessage request) => int.Parse(request.RequestUri.Segments[^1]);

        var handler = new Handler(request => Hop(request) < 3
            ? Redirect($"/result/{Hop(request) + 1}")
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(png) });
        Assert.Equal(png, (await FetchAsync(handler, start)).Data);
        Assert.Equal(4, handler.Requests.Count);

        handler = new Handler(request => Redirect($"/result/{Hop(request) + 1}"));
        Assert.Contains("too many redirects", (await FetchAsync(handler, start)).Message);
        Assert.Equal(4, handler.Requests.Count);

        handler = new Handler(_ => Redirect("https://169.254.169.254/latest/meta-data/"));
        Assert.Contains("non-public address", (await FetchAsync(handler, start)).Message);
        Assert.Contains("non-public address", (await FetchAsync(handler, "https://10.0.0.5/result.png")).Message);
        Assert.Single(handler.Requests);

        handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.Contains("failed (HTTP 404)", (await FetchAsync(handler, start)).Message);

        handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(png) { Headers = { ContentLength = 157_286_401 } }
        });
        Assert.Contains("too large", (await FetchAsync(handler, start)).Message);
    }

    [Fact]
    public void ClaidOperations_FollowTheSettingsAndLeaveEmptyGroupsOut()
    {
        Assert.False(ClaidProvider.GetOperations(new AIPictureEnhancerSettings { ClaidDecompress = "OFF" }).HasValues);

        var settings = new AIPictureEnhancerSettings { ClaidDecompress = "Strong", ClaidPolish = true, ClaidHdr = 150, ClaidSharpness = 30 };
        Assert.Equal("{\"restorations\":{\"decompress\":\"strong\",\"polish\":true},\"adjustments\":{\"hdr\":100,\"sharpness\":30}}",
            ClaidProvider.GetOperations(settings).ToString(Formatting.None));
    }

    [Fact]
    public void GetMissingSetting_NamesWhatEachProviderStillNeeds()
    {
        var cloudflare = new CloudflareProvider(null, null, null);
        var claid = new ClaidProvider(null, null, null, null);
        var topaz = new TopazProvider(null, null, null);
        var settings = new AIPictureEnhancerSettings();

        Assert.Contains("account ID", cloudflare.GetMissingSetting(settings));
        Assert.Contains("Claid API key", claid.GetMissingSetting(settings));
        Assert.Contains("Topaz API key", topaz.GetMissingSetting(settings));

        settings.CloudflareAccountId = "account";
        settings.ClaidApiKeyEncrypted = "encrypted";
        Assert.Contains("Cloudflare API key", cloudflare.GetMissingSetting(settings));
        Assert.Contains("Claid operation", claid.GetMissingSetting(settings));

        settings.CloudflareApiTokenEncrypted = "encrypted";
        settings.ClaidPolish = true;
        settings.TopazApiKeyEncrypted = "encrypted";
        Assert.Null(cloudflare.GetMissingSetting(settings));
        Assert.Null(claid.GetMissingSetting(settings));
        Assert.Null(topaz.GetMissingSetting(settings));
    }
}
