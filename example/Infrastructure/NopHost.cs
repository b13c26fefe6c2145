// Stands in for nopCommerce's application start-up (Nop.Web.Framework's service registration, plug-in manager and engine):
// registers the stub services, loads the plug-in from Plugins/<folder>/plugin.json, seeds an empty store and maps the routes.
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using StandIn.Providers;

namespace Example.Infrastructure;

/// <summary>
/// The host's start-up
/// </summary>
public static class NopHost
{
    /// <summary>
    /// The plug-in's folder under the content root
    /// </summary>
    public const string PluginFolder = "Plugins/MelveVo.Misc.AIPictureEnhancer";

    /// <summary>
    /// The name of the plug-in's HttpClient for the provider APIs (AIPictureEnhancerDefaults.ApiHttpClientName)
    /// </summary>
    public const string PluginApiHttpClientName = "MelveVo.AIPictureEnhancer.Api";

    #region Services

    /// <summary>
    /// Registers the stand-in services and the plug-in; returns the plug-in's start-ups
    /// </summary>
    public static IList<INopStartup> AddNopHost(this WebApplicationBuilder builder)
    {
        var services = builder.Services;
        var configuration = builder.Configuration;
        var contentRoot = builder.Environment.ContentRootPath;

        //data folder and file provider
        var dataPath = Path.Combine(contentRoot, configuration["DataPath"] ?? "App_Data");
        // CreateDirectory does nothing when the folder already exists, so the data path is ready
        // on every start. DataPath from configuration is combined with the content root, and
        // App_Data is used when it is not set.
        Directory.CreateDirectory(dataPath);
        var fileProvider = new NopFileProvider(contentRoot, dataPath);
        // The same file provider instance becomes the static default and is registered as a
        // singleton below, so static helpers and injected services resolve paths the same way.
        CommonHelper.DefaultFileProvider = fileProvider;
        // PluginsInfo is created here instead of by the container so that the plug-in's descriptor
        // can be added to it during registration.
        var pluginsInfo = new PluginsInfo(fileProvider);

        services.AddSingleton<INopFileProvider>(fileProvider);
        services.AddSingleton(pluginsInfo);
        services.AddHttpContextAccessor();
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        // The open generic registration gives each entity type one singleton repository, shared by
        // all requests.
        services.AddSingleton(typeof(IRepository<>), typeof(JsonRepository<>));
        services.AddSingleton<IEncryptionService, EncryptionService>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IThumbService, ThumbService>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<AdminMenu>();

        //settings classes, loaded per request as nopCommerce does
        AddSettings<WidgetSettings>(services);
        AddSettings<MediaSettings>(services);
        AddSettings<ProxySettings>(services);

        // Runtime compilation lets the plug-in's Razor views compile while the site runs, which is
        // why the plug-in assembly's location is added to the reference paths below.
        var mvc = services.AddControllersWithViews().AddRazorRuntimeCompilation();

        //the plug-in
        var descriptor = LoadPlugin(fileProvider.MapPath("~/" + PluginFolder));
        pluginsInfo.AddPluginDescriptor(descriptor);
        var assembly = descriptor.ReferencedAssembly;

        mvc.ConfigureApplicationPartManager(manager =>
        {
            // The assembly is added as a part only when MVC has not already found it, so it is
            // never listed twice.
            if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly))
                manager.ApplicationParts.Add(new AssemblyPart(assembly));
        });
        services.Configure<MvcRazorRuntimeCompilationOptions>(options => options.AdditionalReferencePaths.Add(assembly.Location));

        // Every concrete INopStartup in the plug-in is created through its parameterless
        // constructor and sorted by Order. The same list is returned so that UseNopHostAsync calls
        // Configure in that order.
        var startups = assembly.GetTypes()
            .Where(type => typeof(INopStartup).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false })
            .Select(type => (INopStartup)Activator.CreateInstance(type))
            .OrderBy(startup => startup.Order)
            .ToList();
        foreach (var startup in startups)
            startup.ConfigureServices(services, configuration);

        // Each concrete class is registered as scoped once for every IConsumer<T> it implements.
        // For example, a class handling two event types gets two registrations.
        foreach (var type in assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
        {
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }

        //the plug-in's provider APIs are answered by the in-process stand-ins
        var standInOptions = configuration.GetSection("ProviderStandIns").Get<ProviderStandInOptions>() ?? new ProviderStandInOptions();
        // Requests made through the plug-in's named client are handed to ProviderStandInHandler as
        // the primary handler instead of the default socket handler.
        services.AddHttpClient(PluginApiHttpClientName)
            .ConfigurePrimaryHttpMessageHandler(_ => new ProviderStandInHandler(standInOptions));

        // The caller must pass these start-ups to UseNopHostAsync after the app is built.
        return startups;
    }

    private static void AddSettings<TSettings>(IServiceCollection services) where TSettings : class, ISettings, new()
    {
        // Resolved once per scope. The asynchronous load is waited for synchronously because the
        // factory delegate returns the settings object directly.
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Reads plugin.json and loads the assembly it names (the one already loaded, when the application references it)
    /// </summary>
    private static PluginDescriptor LoadPlugin(string pluginPath)
    {
        var descriptorPath = Path.Combine(pluginPath, "plugin.json");
        // Starting without the built plug-in fails here, at start-up, and the exception names the
        // expected file path.
        if (!File.Exists(descriptorPath))
            throw new FileNotFoundException("The plug-in is not built: build src/ first.", descriptorPath);

        // Property names in plugin.json match case-insensitively, and FileName then names the
        // assembly file in the same folder.
        var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(descriptorPath),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var assemblyPath = Path.Combine(pluginPath, descriptor.FileName);
        var assemblyName = AssemblyName.GetAssemblyName(assemblyPath);

        Assembly assembly;
        // Loading by name first returns the assembly the application already has when it
        // references the plug-in, so both sides share the same types. Only when no assembly of
        // that name can be found is it loaded from the plug-in folder.
        try
        {
            assembly = Assembly.Load(assemblyName.Name!);
        }
        catch (FileNotFoundException)
        {
            assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
        }

        descriptor.ReferencedAssembly = assembly;
        // Single requires exactly one concrete IPlugin type in the assembly, so zero or several
        // such types throw at start-up.
        descriptor.PluginType = assembly.GetTypes()
            .Single(type => typeof(IPlugin).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false });

        return descriptor;
    }

    /// <summary>
    /// Creates the plug-in class through DI, with its descriptor set
    /// </summary>
    public static IPlugin CreatePlugin(IServiceProvider services, PluginDescriptor descriptor)
    {
        // ActivatorUtilities fills the constructor from the given provider, so a request's
        // provider supplies that request's scoped services. Each call builds a new plug-in
        // instance.
        var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;

        return plugin;
    }

    #endregion

    #region Application

    /// <summary>
    /// Sets up the engine, seeds an empty store, updates an installed plug-in to a newer version and maps the routes
    /// </summary>
    public static async Task UseNopHostAsync(this WebApplication app, IList<INopStartup> startups)
    {
        // The engine is created before seeding and updating because code that resolves services
        // through EngineContext, such as the plug-in's locale resources, runs during those steps.
        EngineContext.Create(app.Services);

        // Scoped services need a scope outside a request. This scope is disposed once seeding and
        // updating have finished.
        using (var scope = app.Services.CreateScope())
        {
            await SeedAsync(scope.ServiceProvider);
            await UpdatePluginsAsync(scope.ServiceProvider);
        }

        var fileProvider = app.Services.GetRequiredService<INopFileProvider>();
        // Picture files in the local images folder, located with default media settings, are
        // served under /images.
        var imagesPath = fileProvider.GetLocalImagesPath(new MediaSettings());
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(imagesPath), RequestPath = "/images" });
        app.UseRouting();

        // Plug-in start-ups add their middleware after routing and before the endpoints below, in
        // their Order.
        foreach (var startup in startups)
            startup.Configure(app);

        app.MapGet("/", () => Results.Redirect("/Admin"));
        // The area route is mapped before the default one, so a URL such as /Admin/Product/Edit/1
        // is matched to an area controller first.
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
    }

    private static async Task SeedAsync(IServiceProvider services)
    {
        var customerRepository = services.GetRequiredService<IRepository<Customer>>();
        // Seeding runs only when the table is empty, so restarts add no duplicates. The single
        // customer holds exactly the two permissions the admin controllers check.
        if (!customerRepository.Table.Any())
            await customerRepository.InsertAsync(new Customer
            {
                Email = "admin@example.local",
                Active = true,
                PermissionSystemNames = [StandardPermission.Catalog.PRODUCTS_CREATE_EDIT_DELETE, StandardPermission.Configuration.MANAGE_PLUGINS]
            });

        var productRepository = services.GetRequiredService<IRepository<Product>>();
        if (!productRepository.Table.Any())
        {
            await productRepository.InsertAsync(new Product { Name = "Oak dining table", Sku = "OAK-TABLE-01" });
            await productRepository.InsertAsync(new Product { Name = "Linen armchair", Sku = "LIN-CHAIR-02" });
            await productRepository.InsertAsync(new Product { Name = "Brass floor lamp", Sku = "BRS-LAMP-03" });
        }

        var localizationService = services.GetRequiredService<ILocalizationService>();
        const string savedKey = "Admin.Plugins.Saved";
        // A lookup that returns the key itself is taken to mean the resource is missing, so an
        // existing text is kept.
        if (await localizationService.GetResourceAsync(savedKey) == savedKey)
            await localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [savedKey] = "The plugin has been saved." });
    }

    private static async Task UpdatePluginsAsync(IServiceProvider services)
    {
        var pluginsInfo = services.GetRequiredService<PluginsInfo>();
        foreach (var descriptor in pluginsInfo.PluginDescriptors.Where(d => d.Installed))
        {
            // This is the version recorded at install, while the descriptor's Version comes from
            // plugin.json.
            var installedVersion = pluginsInfo.InstalledPlugins[descriptor.SystemName];
            if (!IsNewer(descriptor.Version, installedVersion))
                continue;

            // The plug-in updates from the recorded version to the new one, and then its state is
            // recorded again as installed.
            await CreatePlugin(services, descriptor).UpdateAsync(installedVersion, descriptor.Version);
            pluginsInfo.SetInstalled(descriptor, true);
        }
    }

    private static bool IsNewer(string version, string installedVersion)
    {
        // When both strings parse, they are compared numerically, so 1.10 is newer than 1.9. If
        // either fails to parse, any case-insensitive difference counts as newer, so 1.0-beta
        // against 1.0 triggers an update.
        return Version.TryParse(version, out var target) && Version.TryParse(installedVersion, out var installed)
            ? target > installed
            : !string.Equals(version, installedVersion, StringComparison.OrdinalIgnoreCase);
    }

    #endregion
}
