// Stands in for nopCommerce's Nop.Services.Events IConsumer<T>, IEventPublisher and EventPublisher.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.Events;

/// <summary>
/// Consumer interface
/// </summary>
public interface IConsumer<T>
{
    /// <summary>
    /// Handle event
    /// </summary>
    Task HandleEventAsync(T eventMessage);
}

/// <summary>
/// Represents an event publisher
/// </summary>
public interface IEventPublisher
{
    /// <summary>
    /// Publish event to consumers
    /// </summary>
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>
/// Calls every registered consumer of the event, skipping those of plug-ins that are not installed
/// </summary>
public class EventPublisher(IServiceProvider serviceProvider, PluginsInfo pluginsInfo, ILogger<EventPublisher> logger) : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    private readonly PluginsInfo _pluginsInfo = pluginsInfo;
    private readonly ILogger<EventPublisher> _logger = logger;

    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            var plugin = _pluginsInfo.FindPluginByTypeInAssembly(consumer.GetType());
            if (plugin is { Installed: false })
                continue;

            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                //a failing consumer does not stop the others
                _logger.LogError(exception, "Consumer {Consumer} failed on {Event}", consumer.GetType().FullName, typeof(TEvent).Name);
            }
        }
    }
}
