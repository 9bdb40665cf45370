/*
 * The host's distributed event handler: prints each consumption and reversal event it receives.
 */
using Melteria.Inventory.DistributedEvents;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;

namespace Melteria.Inventory.Example;

public class StockEventPrinter :
    IDistributedEventHandler<StockConsumedEto>,
    IDistributedEventHandler<StockConsumptionReversedEto>,
    ITransientDependency
{
    public Task HandleEventAsync(StockConsumedEto e)
    {
        Print("StockConsumedEto", e.ReferenceId, e.CogsAmount, e.Lines);
        return Task.CompletedTask;
    }

    public Task HandleEventAsync(StockConsumptionReversedEto e)
    {
        Print("StockConsumptionReversedEto", $"{e.ReferenceId} (of {e.OriginalReferenceId ?? "-"})", e.CogsAmount, e.Lines);
        return Task.CompletedTask;
    }

    private static void Print(string name, string reference, decimal amount, List<InventoryGlLineEto> lines)
    {
        Console.WriteLine($"  event {name} {reference}: amount {amount}");
        foreach (var line in lines)
        {
            Console.WriteLine($"    line consumable {line.ConsumableId:N} category {line.CategoryId:N}: {line.Amount}");
        }
    }
}
