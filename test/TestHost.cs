/*
 * Starts the module once for all tests, as the example host starts it, with a handler that keeps
 * the consumption events for the tests to read. Each test works on data of its own.
 */
using System.Collections.Concurrent;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.Example;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;

namespace Melteria.Inventory.Tests;

[DependsOn(typeof(InventoryExampleModule))]
public class InventoryTestModule : AbpModule
{
}

public static class TestHost
{
    private static readonly Lazy<Task<IAbpApplicationWithInternalServiceProvider>> App =
        new(() => InventoryExampleModule.StartAsync<InventoryTestModule>());

    public static async Task<IServiceProvider> ServicesAsync() => (await App.Value).ServiceProvider;

    public static async Task<T> ReloadAsync<T>(IServiceProvider services, T entity)
        where T : class, IEntity<Guid>
    {
        return (await InventoryExampleModule.ListAsync<T>(services, e => e.Id == entity.Id)).Single();
    }
}

public class EventRecorder :
    IDistributedEventHandler<StockConsumedEto>,
    IDistributedEventHandler<StockConsumptionReversedEto>,
    ITransientDependency
{
    public static readonly ConcurrentQueue<object> Received = new();

    public Task HandleEventAsync(StockConsumedEto eventData)
    {
        Received.Enqueue(eventData);
        return Task.CompletedTask;
    }

    public Task HandleEventAsync(StockConsumptionReversedEto eventData)
    {
        Received.Enqueue(eventData);
        return Task.CompletedTask;
    }
}
