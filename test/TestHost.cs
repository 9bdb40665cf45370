/*
 * Starts the module once for all tests, as the example host starts it, with a handler that keeps
 * the consumption events for the tests to read. Each test works on data of its own.
 */
using System.Collections.Concurrent;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.Example;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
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

    public static StockLotEntity Lot(Guid branchId, Guid consumableId, int expiresInDays, decimal onHand, decimal unitCost) =>
        new(Guid.NewGuid())
        {
            BranchId = branchId, ConsumableId = consumableId, ExpiryDate = DateTime.Today.AddDays(expiresInDays),
            OnHandQuantity = onHand, UnitCost = unitCost
        };

    public static ServiceBomEntity Bom(Guid serviceId, Guid? branchId, params (Guid ConsumableId, decimal Quantity)[] lines) =>
        new(Guid.NewGuid())
        {
            ServiceId = serviceId, BranchId = branchId,
            Lines = lines.Select(l => new BomLine { ConsumableId = l.ConsumableId, Quantity = l.Quantity }).ToList()
        };

    public static Task<List<StockMovementEntity>> MovementsAsync(IServiceProvider services, Guid orderServiceId) =>
        InventoryExampleModule.ListAsync<StockMovementEntity>(services, m => m.OrderServiceId == orderServiceId);

    public static async Task<decimal[]> OnHandAsync(IServiceProvider services, params StockLotEntity[] lots)
    {
        var ids = lots.Select(l => l.Id).ToList();
        var stored = await InventoryExampleModule.ListAsync<StockLotEntity>(services, l => ids.Contains(l.Id));
        return lots.Select(l => stored.Single(x => x.Id == l.Id).OnHandQuantity).ToArray();
    }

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
