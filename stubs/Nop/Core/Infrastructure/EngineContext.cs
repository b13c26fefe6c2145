// Stands in for nopCommerce's Nop.Core.Infrastructure.EngineContext (service location) and INopStartup.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>
/// Engine: resolves services
/// </summary>
public interface IEngine
{
    /// <summary>
    /// Resolve a service from the current request's services, or else from a new scope of the root services
    /// </summary>
    T Resolve<T>() where T : class;
}

/// <summary>
/// Engine over the host's service provider
/// </summary>
public class NopEngine(IServiceProvider rootServices) : IEngine
{
    private readonly IServiceProvider _rootServices = rootServices;

    public T Resolve<T>() where T : class
    {
        var services = _rootServices.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? _rootServices.CreateScope().ServiceProvider;

        return services.GetRequiredService<T>();
    }
}

/// <summary>
/// Provides access to the singleton instance of the engine
/// </summary>
public static class EngineContext
{
    /// <summary>
    /// Gets the engine (set by the host)
    /// </summary>
    public static IEngine Current { get; private set; }

    /// <summary>
    /// Creates the engine over the host's root service provider
    /// </summary>
    public static IEngine Create(IServiceProvider rootServices)
    {
        return Current = new NopEngine(rootServices);
    }
}

/// <summary>
/// Represents object for the configuring services and middleware on application startup
/// </summary>
public interface INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    void Configure(IApplicationBuilder application);

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    int Order { get; }
}
