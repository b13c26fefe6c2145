using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

// The hosts share static state (EngineContext.Current, CommonHelper.DefaultFileProvider): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Tests;

/// <summary>
/// The example host started in-process on a data folder of its own, driven through its pages as a user drives them.
/// </summary>
public sealed partial class TestHost : IDisposable
{
    #region Fields

    public const string SystemName = "MelveVo.Plugin.Misc.AIPictureEnhancer";
    public const string Pictures = "/Admin/AIPictureEnhancer/";
    public const string Settings = "/Admin/AIPictureEnhancerSettings/Configure";

    private Factory _factory;
    private string _token;

    private sealed class Factory(string dataPath) : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataPath", dataPath);
    }

    [GeneratedRegex("name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"|\"token\":\"([^\"]+)\"")]
    private static partial Regex TokenRegex();

    [GeneratedRegex("([\\w-]+)(?:=\"([^\"]*)\")?")]
    private static partial Regex AttributeRegex();

    #endregion

    #region Properties

    public string DataPath { get; } = Directory.CreateTempSubdirectory("aipe-job-").FullName;
    public string PreviewFolder => Path.Combine(DataPath, "images", "AIPictureProcessing");
    public string BackupFolder => Path.Combine(DataPath, "images", "AIPictureBackups");
    public HttpClient Client { get; private set; }

    /// <summary>The uploaded pictures' ids, in upload order.</summary>
    public List<int> Ids { get; } = [];

    #endregion

    #region Host

    /// <summary>Starts a host, installs the plug-in on the Plugins page and uploads the pictures (product 0: none).</summary>
    public static async Task<TestHost> StartAsync(bool install = true, params (byte[] Data, string Mime, int ProductId)[] pictures)
    {
        var host = new TestHost();
        host.Start();
        if (install)
            await host.PostAsync("/Admin/Plugin/Install", await host.GetAsync("/Admin/Plugin/List"), ("systemName", SystemName));
        foreach (var picture in pictures)
            host.Ids.Add(await host.UploadAsync(picture.Data, picture.Mime, picture.ProductId));

        return host;
    }

    public void Start()
    {
        _factory = new Factory(DataPath);
        Client = _factory.CreateClient();
    }

    public void Restart()
    {
        _factory.Dispose();
        Start();
    }

    public void Dispose()
    {
        _factory?.Dispose();
        Directory.Delete(DataPath, true);
    }

    /// <summary>Runs the work on a service scope of the host.</summary>
    public async Task WithAsync<TService>(Func<TService, Task> work) where TService : notnull
    {
        using var scope = _factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Runs the work on a service scope of the host and returns its result.</summary>
    public async Task<T> WithAsync<TService, T>(Func<TService, Task<T>> work) where TService : notnull
    {
        using var scope = _factory.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<TService>());
    }

    #endregion

    #region Requests

    private async Task<string> ReadAsync(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage?.RequestUri}: {(int)response.StatusCode}");
        var html = await response.Content.ReadAsStringAsync();
        var token = TokenRegex().Match(html);
        if (token.Success)
            _token = token.Groups[1].Success ? token.Groups[1].Value : token.Groups[2].Value;

        return WebUtility.HtmlDecode(html);
    }

    /// <summary>Gets a page (HTML-decoded) and keeps its antiforgery token.</summary>
    public async Task<string> GetAsync(string url) => await ReadAsync(await Client.GetAsync(url));

    /// <summary>Posts a form from the page (its antiforgery token and the cookies); returns the page it leads to.</summary>
    public async Task<string> PostAsync(string url, string page, params (string Name, string Value)[] fields) =>
        await ReadAsync(await PostRawAsync(url, page, fields));

    public async Task<HttpResponseMessage> PostRawAsync(string url, string page, params (string Name, string Value)[] fields)
    {
        Assert.NotNull(page);
        var content = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))
            .Append(KeyValuePair.Create("__RequestVerificationToken", _token)));

        return await Client.PostAsync(url, content);
    }

    /// <summary>Calls a JSON action of the pictures page, as its script does.</summary>
    public async Task<JsonElement> JsonAsync(string action, params (string Name, string Value)[] fields)
    {
        if (_token is null)
            await GetAsync(Pictures + "List");
        var response = await PostRawAsync(Pictures + action, string.Empty, fields);
        Assert.True(response.IsSuccessStatusCode, $"{action}: {(int)response.StatusCode}");

        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>Enhance, Approve, Reject or Restore, as the grid's buttons call them.</summary>
    public async Task<(bool Success, bool Skipped, string Message)> ActAsync(string action, int pictureId)
    {
        var json = await JsonAsync(action, ("pictureId", pictureId.ToString()));
        return (json.GetProperty("success").GetBoolean(), json.GetProperty("skipped").GetBoolean(), json.GetProperty("message").GetString());
    }

    /// <summary>The picture ids that the grid lists for the filters.</summary>
    public async Task<int[]> GridAsync(params (string Name, string Value)[] filters)
    {
        var json = await JsonAsync("PictureList", [("Start", "0"), ("Length", "100"), ("Draw", "1"), .. filters]);
        return json.GetProperty("data").EnumerateArray().Select(row => row.GetProperty("id").GetInt32()).ToArray();
    }

    /// <summary>The original or the preview through the Image action (null when it answers 404).</summary>
    public async Task<byte[]> ImageAsync(int pictureId, bool preview)
    {
        var response = await Client.GetAsync($"{Pictures}Image?pictureId={pictureId}&preview={preview}");
        return response.StatusCode == HttpStatusCode.NotFound ? null : await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>Uploads a picture through the product list's upload form; returns its id.</summary>
    public async Task<int> UploadAsync(byte[] data, string mime, int productId)
    {
        await GetAsync("/Admin/Product/List");
        var file = new ByteArrayContent(data);
        file.Headers.ContentType = new MediaTypeHeaderValue(mime);
        var form = new MultipartFormDataContent
        {
            { file, "file", "picture." + mime.Split('/')[1] },
            { new StringContent(productId.ToString()), "productId" },
            { new StringContent(_token), "__RequestVerificationToken" }
        };
        var page = await ReadAsync(await Client.PostAsync("/Admin/Product/UploadPicture", form));

        return int.Parse(Regex.Match(page, @"Picture #(\d+) has been uploaded").Groups[1].Value);
    }

    /// <summary>Posts the settings form as shown, with the changes and the button pressed.</summary>
    public async Task<string> SaveSettingsAsync(string button = "save", params (string Name, string Value)[] changes)
    {
        var page = await GetAsync(Settings);
        var fields = FormFields(page, Settings).Where(f => changes.All(c => c.Name != f.Name)).Concat(changes).Append((button, string.Empty));

        return await PostAsync(Settings, page, fields.ToArray());
    }

    /// <summary>The fields a browser posts from the form with the action: inputs (checked boxes only) and selected options.</summary>
    public static List<(string Name, string Value)> FormFields(string page, string action)
    {
        static Dictionary<string, string> Attributes(string tag) => AttributeRegex().Matches(tag).Skip(1)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.First().Groups[2].Value);

        var form = Regex.Match(page, $"<form[^>]*action=\"{Regex.Escape(action)}\"[^>]*>(.*?)</form>", RegexOptions.Singleline).Groups[1].Value;
        var fields = new List<(string Name, string Value)>();
        foreach (Match tag in Regex.Matches(form, @"<input\b[^>]*>"))
        {
            var a = Attributes(tag.Value);
            var type = a.GetValueOrDefault("type");
            if (a.TryGetValue("name", out var name) && name != "__RequestVerificationToken" && (type != "checkbox" || a.ContainsKey("checked")))
                fields.Add((name, a.GetValueOrDefault("value", string.Empty)));
        }
        foreach (Match select in Regex.Matches(form, "<select\\b[^>]*name=\"([^\"]+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "<option\\b[^>]*>").Select(o => Attributes(o.Value)).ToList();
            var chosen = options.FirstOrDefault(o => o.ContainsKey("selected")) ?? options.FirstOrDefault();
            fields.Add((select.Groups[1].Value, chosen?.GetValueOrDefault("value") ?? string.Empty));
        }

        return fields;
    }

    #endregion

    #region Pictures

    /// <summary>A small patterned picture (left half transparent when asked).</summary>
    public static byte[] Image(SKEncodedImageFormat format, int width = 64, int height = 48, bool transparent = false)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, transparent ? SKAlphaType.Unpremul : SKAlphaType.Opaque));
        bitmap.Erase(SKColors.SteelBlue);
        for (var y = 0; y < Math.Min(height, 400); y++)
            for (var x = 0; x < Math.Min(width, 400); x++)
                bitmap.SetPixel(x, y, transparent && x < width / 2 ? SKColors.Transparent
                    : new SKColor((byte)(x * 37 + y * 11), (byte)(x * 5 + y * 53), (byte)((x ^ y) * 16)));

        return bitmap.Encode(format, 90).ToArray();
    }

    /// <summary>Width, height, format and whether pixel (0, 0) is transparent.</summary>
    public static (int Width, int Height, SKEncodedImageFormat Format, bool ClearCorner) Inspect(byte[] data)
    {
        using var codec = SKCodec.Create(new MemoryStream(data));
        using var bitmap = SKBitmap.Decode(data);
        return (codec.Info.Width, codec.Info.Height, codec.EncodedFormat, bitmap.GetPixel(0, 0).Alpha == 0);
    }

    #endregion
}
