/*
 * Jobs 1 to 5 through IStockConsumptionService as the host resolves it: decrement, manual issue
 * and the three reversals, with the FEFO, costing, BOM and idempotency rules they rest on.
 */
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Consumption;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.Example;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Inventory.Tests.TestHost;

namespace Melteria.Inventory.Tests;

public class ConsumptionTests
{
    private readonly Guid _branch = Guid.NewGuid(), _service = Guid.NewGuid(), _order = Guid.NewGuid();
    private readonly Guid _gauze = Guid.NewGuid(), _saline = Guid.NewGuid();

    private static Func<Task<bool>> Allowed(bool allowed) => () => Task.FromResult(allowed);

    [Fact]
    public async Task Decrement_takes_the_branch_BOM_from_the_earliest_lot_once_and_publishes_its_cost()
    {
        var s = await ServicesAsync();
        var unit = Guid.NewGuid();
        var category = Guid.NewGuid();
        var gauze = new ConsumableEntity(_gauze) { Sku = "G", Name = "Gauze", UoM = "box", DispensingUnit = "piece", CategoryId = category };
        StockLotEntity late = Lot(_branch, _gauze, 90, 10, 4m), early = Lot(_branch, _gauze, 30, 5, 2m), saline = Lot(_branch, _saline, 60, 3, 1.5m);
        await InventoryExampleModule.InsertAsync(s, gauze, late, early, saline,
            Bom(_service, _branch, (_gauze, 7), (_saline, 1), (Guid.NewGuid(), 0)),
            Bom(_service, null, (_gauze, 1)));
        var consumption = s.GetRequiredService<IStockConsumptionService>();

        await consumption.DecrementAsync(unit, _order, _service, _branch);
        await consumption.DecrementAsync(unit, _order, _service, _branch);

        var movements = await MovementsAsync(s, unit);
        Assert.Equal(
            new[] { (early.Id, 5m, 2m, 10m), (late.Id, 2m, 4m, 8m), (saline.Id, 1m, 1.5m, 1.5m) }.OrderBy(x => x.Item1),
            movements.Select(m => (m.LotId!.Value, m.Qty, m.UnitCost!.Value, m.CostValue!.Value)).OrderBy(x => x.Item1));
        Assert.All(movements, m => Assert.True(m.Type == StockMovementType.Out && m.IsAutoDecrement && m.Status == StockMovementStatus.Active));
        Assert.Equal(new[] { 8m, 0m, 2m }, await OnHandAsync(s, late, early, saline));
        var consumed = Assert.Single(EventRecorder.Received.OfType<StockConsumedEto>(), e => e.OrderServiceId == unit);
        Assert.Equal((19.5m, _order, _branch), (consumed.CogsAmount, consumed.OrderId, consumed.BranchId));
        Assert.Equal(
            new[] { (_gauze, (Guid?)category, 18m), (_saline, null, 1.5m) }.OrderBy(x => x.Item3),
            consumed.Lines.Select(l => (l.ConsumableId, l.CategoryId, l.Amount)).OrderBy(x => x.Item3));
    }

    [Fact]
    public async Task Reverse_by_order_service_returns_the_lots_and_lets_the_unit_decrement_again()
    {
        var s = await ServicesAsync();
        var unit = Guid.NewGuid();
        StockLotEntity early = Lot(_branch, _gauze, 10, 2, 2m), late = Lot(_branch, _gauze, 20, 3, 4m);
        // No BOM for this branch: the one with no branch applies, and the branch lacks 3 units.
        await InventoryExampleModule.InsertAsync(s, early, late, Bom(_service, Guid.NewGuid(), (_gauze, 1)), Bom(_service, null, (_gauze, 8)));
        var consumption = s.GetRequiredService<IStockConsumptionService>();
        await consumption.DecrementAsync(unit, _order, _service, _branch);
        var shortfall = Assert.Single(await MovementsAsync(s, unit), m => m.LotId == null);
        Assert.Equal((3m, 2m, 6m), (shortfall.Qty, shortfall.UnitCost!.Value, shortfall.CostValue!.Value));

        await consumption.ReverseByOrderServiceAsync(unit);
        await consumption.ReverseByOrderServiceAsync(unit);
        await consumption.ReverseByOrderAsync(_order);

        var movements = await MovementsAsync(s, unit);
        Assert.Equal(6, movements.Count);
        Assert.All(movements.Where(m => m.Type == StockMovementType.Out), m => Assert.Equal(StockMovementStatus.Reversed, m.Status));
        var reversals = movements.Where(m => m.Type == StockMovementType.AdjustmentIn).ToList();
        Assert.Equal(new[] { (Guid?)null, early.Id, late.Id }.Order(), reversals.Select(m => m.LotId).Order());
        Assert.All(reversals, m => Assert.Equal(StockMovementStatus.Active, m.Status));
        Assert.Equal(new[] { 2m, 3m }, await OnHandAsync(s, early, late));
        var reversed = Assert.Single(EventRecorder.Received.OfType<StockConsumptionReversedEto>(), e => e.OrderServiceId == unit);
        Assert.Equal(4m + 12m + 6m, reversed.CogsAmount);

        await consumption.DecrementAsync(unit, _order, _service, _branch);
        Assert.Equal(9, (await MovementsAsync(s, unit)).Count);
        Assert.Equal(new[] { 0m, 0m }, await OnHandAsync(s, early, late));
    }

    [Fact]
    public async Task Reverse_by_order_reverses_every_unit_of_the_order_only()
    {
        var s = await ServicesAsync();
        Guid unit1 = Guid.NewGuid(), unit2 = Guid.NewGuid(), otherUnit = Guid.NewGuid();
        var lot = Lot(_branch, _gauze, 10, 10, 2m);
        await InventoryExampleModule.InsertAsync(s, lot, Bom(_service, _branch, (_gauze, 2)));
        var consumption = s.GetRequiredService<IStockConsumptionService>();
        await consumption.DecrementAsync(unit1, _order, _service, _branch);
        await consumption.DecrementAsync(unit2, _order, _service, _branch);
        await consumption.DecrementAsync(otherUnit, Guid.NewGuid(), _service, _branch);

        await consumption.ReverseByOrderAsync(_order);

        Assert.Equal(new[] { 8m }, await OnHandAsync(s, lot));
        foreach (var unit in new[] { unit1, unit2 })
        {
            Assert.Equal(new[] { StockMovementStatus.Active, StockMovementStatus.Reversed },
                (await MovementsAsync(s, unit)).Select(m => m.Status).Order());
        }
        Assert.Equal(StockMovementStatus.Active, Assert.Single(await MovementsAsync(s, otherUnit)).Status);
        var reversed = Assert.Single(EventRecorder.Received.OfType<StockConsumptionReversedEto>(), e => e.OrderId == _order);
        Assert.Equal((null, 8m), (reversed.OrderServiceId, reversed.CogsAmount));
    }

    [Fact]
    public async Task Manual_issue_adds_duplicate_lines_and_is_all_or_nothing()
    {
        var s = await ServicesAsync();
        var unit = Guid.NewGuid();
        StockLotEntity early = Lot(_branch, _gauze, 10, 3, 2m), late = Lot(_branch, _gauze, 20, 4, 5m), saline = Lot(_branch, _saline, 10, 1, 1m);
        await InventoryExampleModule.InsertAsync(s, early, late, saline);
        var consumption = s.GetRequiredService<IStockConsumptionService>();

        var issued = await consumption.IssueForOrderServiceAsync(unit, _order, _branch,
            new StockIssueLine[] { new(_gauze, 2), new(_gauze, 2), new(_saline, 1) }, Allowed(true));
        var blocked = await consumption.IssueForOrderServiceAsync(unit, _order, _branch,
            new StockIssueLine[] { new(_gauze, 1) }, Allowed(false));
        var insufficient = await consumption.IssueForOrderServiceAsync(unit, _order, _branch,
            new StockIssueLine[] { new(_gauze, 3), new(_saline, 1) }, Allowed(true));

        Assert.Equal((StockIssueOutcome.Success, StockIssueOutcome.Blocked), (issued.Outcome, blocked.Outcome));
        Assert.Empty(blocked.Shortfalls);
        Assert.Equal(StockIssueOutcome.InsufficientStock, insufficient.Outcome);
        Assert.Equal(new StockIssueShortfall(_saline, 1, 0), Assert.Single(insufficient.Shortfalls));
        var movements = await MovementsAsync(s, unit);
        Assert.Equal(new[] { 1m, 1m, 3m }, movements.Select(m => m.Qty).Order());
        Assert.All(movements, m => Assert.False(m.IsAutoDecrement));
        Assert.Equal(new[] { 0m, 3m, 0m }, await OnHandAsync(s, early, late, saline));
    }

    [Fact]
    public async Task Manual_reversal_reverses_one_live_manual_movement_only()
    {
        var s = await ServicesAsync();
        var unit = Guid.NewGuid();
        var lot = Lot(_branch, _gauze, 10, 5, 2m);
        await InventoryExampleModule.InsertAsync(s, lot, Bom(_service, _branch, (_gauze, 1)));
        var consumption = s.GetRequiredService<IStockConsumptionService>();
        await consumption.IssueForOrderServiceAsync(unit, _order, _branch, new StockIssueLine[] { new(_gauze, 2) }, Allowed(true));
        await consumption.DecrementAsync(unit, _order, _service, _branch);
        var movements = await MovementsAsync(s, unit);
        var manual = movements.Single(m => !m.IsAutoDecrement);

        Assert.True(await consumption.ReverseManualMovementAsync(unit, manual.Id));
        Assert.False(await consumption.ReverseManualMovementAsync(unit, manual.Id));
        Assert.False(await consumption.ReverseManualMovementAsync(unit, movements.Single(m => m.IsAutoDecrement).Id));

        Assert.Equal(new[] { 4m }, await OnHandAsync(s, lot));
        Assert.Equal(StockMovementStatus.Reversed, (await ReloadAsync(s, manual)).Status);
        Assert.Equal(3, (await MovementsAsync(s, unit)).Count);
    }

    [Fact]
    public async Task Weighted_average_costing_comes_from_the_setting()
    {
        var shared = await ServicesAsync();
        var unit = Guid.NewGuid();
        await InventoryExampleModule.InsertAsync(shared,
            Lot(_branch, _gauze, 10, 10, 2m), Lot(_branch, _gauze, 20, 30, 4m), Bom(_service, _branch, (_gauze, 20)));
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.InventoryCostingMethod", "WeightedAverage");
        using var app = await InventoryExampleModule.StartAsync<InventoryTestModule>();
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.InventoryCostingMethod", null);

        await app.ServiceProvider.GetRequiredService<IStockConsumptionService>().DecrementAsync(unit, _order, _service, _branch);
        await app.ShutdownAsync();

        Assert.Equal(new[] { (3.5m, 35m), (3.5m, 35m) }, (await MovementsAsync(shared, unit)).Select(m => (m.UnitCost!.Value, m.CostValue!.Value)));
    }
}
