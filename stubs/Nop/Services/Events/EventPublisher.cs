// Stand-in for nopCommerce (Nop.Services.Events): event consumers and the publisher that calls them.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Events;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public partial interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>
/// Calls every IConsumer&lt;TEvent&gt; of the current scope in turn; a consumer that throws is logged and the
/// others still run
/// </summary>
public partial class EventPublisher : IEventPublisher
{
    private readonly IServiceProvider _serviceProvider;

    public EventPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public virtual async Task PublishAsync<TEvent>(TEvent eventMessage)
    {
        foreach (var consumer in _serviceProvider.GetServices<IConsumer<TEvent>>().ToList())
        {
            try
            {
                await consumer.HandleEventAsync(eventMessage);
            }
            catch (Exception exception)
            {
                try
                {
                    await _serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
                }
                catch
                {
                    //logging must not stop the other consumers
                }
            }
        }
    }
}
