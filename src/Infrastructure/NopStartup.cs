/*
 * Registers the plugin's services with the dependency container at startup. Two named HTTP clients
 * are set up. The API client always uses a handler that follows the nopCommerce proxy settings.
 * The download client gets that same handler only when those settings enable a proxy or a system
 * proxy applies; otherwise it gets a direct handler whose connect callback limits connections to
 * public addresses. Neither handler follows redirects by itself, and both decompress gzip and
 * deflate responses.
 */
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Claid;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Cloudflare;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Api.Topaz;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Factories;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Helpers;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Logger;
using MelveVo.Plugin.Misc.AIPictureEnhancer.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using System.Net;
using System.Net.Http;

namespace MelveVo.Plugin.Misc.AIPictureEnhancer.Infrastructure;

public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // ---- HTTP clients ------------------------------------------------
        // Provider-API's lopen via de in nopCommerce ingestelde proxy, indien aanwezig.
        services.AddHttpClient(AIPictureEnhancerDefaults.ApiHttpClientName)
            .ConfigurePrimaryHttpMessageHandler(provider => CreateProxyHttpHandler(provider.GetService<ProxySettings>()));

        // Bron- en doel-URL's: zonder proxy alleen verbindingen naar publieke adressen.
        services.AddHttpClient(AIPictureEnhancerDefaults.DownloadHttpClientName)
            .ConfigurePrimaryHttpMessageHandler(provider => CreateHttpHandler(provider.GetService<ProxySettings>()));

        // ---- Beveiliging -------------------------------------------------
        services.AddScoped<ApiKeyProtector>();

        // ---- Providers en services ---------------------------------------
        services.AddScoped<IPictureEnhancementProvider, CloudflareProvider>();
        // Because all three providers are registered against one interface, resolving IEnumerable
        // of that interface yields all three in registration order, while resolving the interface
        // alone yields only the last one, TopazProvider.
        services.AddScoped<IPictureEnhancementProvider, ClaidProvider>();
        services.AddScoped<IPictureEnhancementProvider, TopazProvider>();

        services.AddScoped<ProviderFactory>();
        services.AddScoped<ISkiaImageService, SkiaImageService>();
        services.AddScoped<PictureFileStore>();
        services.AddScoped<PictureHeaderReader>();
        services.AddScoped<EnhanceService>();
        services.AddScoped<AIPictureEnhancerModelFactory>();
        services.AddScoped<TestDataPlugin>();

        // A factory lambda is used so that the container passes true to the constructor instead of
        // resolving its parameters; the container creates one instance per scope.
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    // Met een ingestelde of actieve systeemproxy de proxy-handler; anders een
    // directe verbinding die alleen publieke adressen toelaat.
    private static System.Net.Http.HttpMessageHandler CreateHttpHandler(ProxySettings? settings)
    {
        // The pattern is false for null settings, so missing settings fall through to the system
        // proxy probe rather than going straight to the direct handler.
        if (settings is { Enabled: true } || HasEffectiveProxy())
        {
            return CreateProxyHttpHandler(settings);
        }

        // UseProxy is off so the system proxy is ignored here. With AllowAutoRedirect off, a
        // redirect response is handed back to the caller instead of being followed.
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectCallback = UrlSafety.ConnectToPublicAddressAsync
        };
    }

    /// <summary>
    /// Returns true only when a default system proxy exists, does not bypass the probe URL, and
    /// gives a proxy address for it. Any exception while probing also counts as true.
    /// </summary>
    private static bool HasEffectiveProxy()
    {
        try
        {
            var uri = new Uri(Constants.Http.ActiveProbeUrl);
            var proxy = System.Net.Http.HttpClient.DefaultProxy;

            return proxy is not null
                && !proxy.IsBypassed(uri)
                && proxy.GetProxy(uri) is not null;
        }
        catch (Exception)
        {
            // Liever de proxy-handler gebruiken dan verkeer stilzwijgend
            // langs een eventuele proxy te loodsen.
            return true;
        }
    }

    /// <summary>
    /// With null or disabled settings, the handler is returned with its default proxy behaviour,
    /// which uses the system proxy; a WebProxy is set only when the settings are enabled.
    /// </summary>
    private static HttpClientHandler CreateProxyHttpHandler(ProxySettings? settings)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        if (settings is null || !settings.Enabled)
        {
            return handler;
        }

        var proxy = new WebProxy($"{settings.Address}:{settings.Port}", settings.BypassOnLocal);

        // Explicit credentials are used only when both the username and the password are
        // non-empty; if either one is missing, the process's default credentials are used instead.
        if (!string.IsNullOrEmpty(settings.Username) && !string.IsNullOrEmpty(settings.Password))
        {
            proxy.UseDefaultCredentials = false;
            proxy.Credentials = new NetworkCredential
            {
                UserName = settings.Username,
                Password = settings.Password
            };
        }
        else
        {
            proxy.UseDefaultCredentials = true;
            proxy.Credentials = CredentialCache.DefaultCredentials;
        }

        // The handler copies the proxy's credential mode, so both use default credentials or
        // neither does.
        handler.UseDefaultCredentials = proxy.UseDefaultCredentials;
        handler.Proxy = proxy;
        handler.PreAuthenticate = settings.PreAuthenticate;

        return handler;
    }

    public void Configure(IApplicationBuilder application)
    {
        // Geen middleware nodig.
    }

    /// <summary>
    /// nopCommerce runs startup classes in ascending Order, so this registration runs after
    /// startups that have lower values.
    /// </summary>
    public int Order => 3000;
}
