/*
 * Runs every job of the inventory module as the host program would, against the PostgreSQL
 * database named by ConnectionStrings__Inventory, and prints what comes back.
 */
using Melteria.Inventory.ConsumableCategories;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Consumption;
using Melteria.Inventory.Example;
using Melteria.Inventory.OpeningStock;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Uow;

using var app = await InventoryExampleModule.StartAsync<InventoryExampleModule>();
var services = app.ServiceProvider;
var consumption = services.GetRequiredService<IStockConsumptionService>();
Guid branch = Guid.NewGuid(), otherBranch = Guid.NewGuid(), service = Guid.NewGuid(), order = Guid.NewGuid();
Guid unit1 = Guid.NewGuid(), unit2 = Guid.NewGuid(), unit3 = Guid.NewGuid();

var category = new ConsumableCategoryEntity(Guid.NewGuid()) { Code = "DRS", Name = "Dressings" };
var gauze = new ConsumableEntity(Guid.NewGuid())
{
    Sku = "GAUZE", Name = "Gauze", Category = "Dressings", CategoryId = category.Id,
    UoM = "box", DispensingUnit = "piece", UnitsPerPurchaseUnit = 100
};
var saline = new ConsumableEntity(Guid.NewGuid())
{
    Sku = "SALINE", Name = "Saline", UoM = "case", DispensingUnit = "bottle", UnitsPerPurchaseUnit = 12
};
var names = new Dictionary<Guid, string>
{
    [gauze.Id] = "Gauze", [saline.Id] = "Saline", [unit1] = "unit 1", [unit2] = "unit 2", [unit3] = "unit 3"
};
StockLotEntity Lot(ConsumableEntity c, string number, int days, decimal qty, decimal cost) =>
    new(Guid.NewGuid())
    {
        BranchId = branch, ConsumableId = c.Id, LotNumber = number,
        ExpiryDate = DateTime.Today.AddDays(days), OnHandQuantity = qty, UnitCost = cost
    };
ServiceBomEntity Bom(Guid? bomBranch, params BomLine[] lines) =>
    new(Guid.NewGuid()) { ServiceId = service, BranchId = bomBranch, Lines = lines.ToList() };
await InventoryExampleModule.InsertAsync(services, category, gauze, saline,
    Lot(gauze, "G-LATE", 90, 10, 4m), Lot(gauze, "G-EARLY", 30, 5, 2m), Lot(saline, "S-1", 60, 3, 1.5m),
    Bom(branch, new BomLine { ConsumableId = gauze.Id, Quantity = 7 }, new BomLine { ConsumableId = saline.Id, Quantity = 1 }),
    Bom(null, new BomLine { ConsumableId = gauze.Id, Quantity = 2 }));

async Task PrintAsync()
{
    var movements = await InventoryExampleModule.ListAsync<StockMovementEntity>(services, m => m.OrderId == order);
    foreach (var m in movements.OrderBy(m => names[m.OrderServiceId!.Value]).ThenBy(m => m.Type).ThenBy(m => names[m.ConsumableId]))
    {
        Console.WriteLine($"  {names[m.OrderServiceId!.Value]} {m.Type} {names[m.ConsumableId]} qty {m.Qty} lot {(m.LotId is null ? "none" : m.LotId.Value.ToString("N")[..8])} " +
                          $"cost {m.UnitCost} value {m.CostValue} auto {m.IsAutoDecrement} {m.Status} ({m.Reason})");
    }
    var lots = await InventoryExampleModule.ListAsync<StockLotEntity>(services, l => l.BranchId == branch);
    foreach (var l in lots.OrderBy(l => l.LotNumber))
    {
        Console.WriteLine($"  lot {l.LotNumber} ({l.Id.ToString("N")[..8]}) on hand {l.OnHandQuantity}");
    }
}

Console.WriteLine("-- seeded; branch BOM gauze 7 + saline 1, no-branch BOM gauze 2");
await PrintAsync();
Console.WriteLine("-- DecrementAsync twice for unit 1: one set of movements");
await consumption.DecrementAsync(unit1, order, service, branch);
await consumption.DecrementAsync(unit1, order, service, branch);
await PrintAsync();

StockIssueLine[] issue = { new(gauze.Id, 1), new(gauze.Id, 1), new(saline.Id, 1) };
var attempts = new (string Label, StockIssueLine[] Lines, bool Allowed)[]
{
    ("gauze 1 + gauze 1 + saline 1", issue, true), ("the same, blocked", issue, false), ("gauze 50", new StockIssueLine[] { new(gauze.Id, 50) }, true)
};
foreach (var (label, lines, allowed) in attempts)
{
    Console.WriteLine($"-- IssueForOrderServiceAsync for unit 2: {label}");
    var result = await consumption.IssueForOrderServiceAsync(unit2, order, branch, lines, () => Task.FromResult(allowed));
    Console.WriteLine($"  {result.Outcome}");
    foreach (var s in result.Shortfalls)
    {
        Console.WriteLine($"  shortfall {names[s.ConsumableId]}: requested {s.Requested}, available {s.Available}");
    }
}
Console.WriteLine("-- after the manual issue for unit 2");
await PrintAsync();

var manual = (await InventoryExampleModule.ListAsync<StockMovementEntity>(services, m => m.OrderServiceId == unit2 && m.ConsumableId == saline.Id)).Single();
Console.WriteLine("-- ReverseManualMovementAsync for unit 2's saline movement, then for it again");
Console.WriteLine($"  {await consumption.ReverseManualMovementAsync(unit2, manual.Id)}");
Console.WriteLine($"  {await consumption.ReverseManualMovementAsync(unit2, manual.Id)}");
Console.WriteLine("-- ReverseByOrderServiceAsync(unit 1)");
await consumption.ReverseByOrderServiceAsync(unit1);
await PrintAsync();

Console.WriteLine("-- DecrementAsync unit 1 again, and unit 3 at a branch with no BOM and no lots");
await consumption.DecrementAsync(unit1, order, service, branch);
await consumption.DecrementAsync(unit3, order, service, otherBranch);
await PrintAsync();

Console.WriteLine("-- ReverseByOrderAsync(order)");
await consumption.ReverseByOrderAsync(order);
await PrintAsync();

var branchLock = services.GetRequiredService<IOpeningStockBranchLock>();
var uowManager = services.GetRequiredService<IUnitOfWorkManager>();
using (var uow = uowManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true))
{
    await branchLock.LockBranchAsync(branch);
    await branchLock.LockKeyAsync($"opening-stock-{branch:N}");
    Console.WriteLine("-- LockBranchAsync and LockKeyAsync in a transactional unit of work: locked");
    await uow.CompleteAsync();
}
using (uowManager.Begin(new AbpUnitOfWorkOptions(isTransactional: false), requiresNew: true))
{
    try
    {
        await branchLock.LockBranchAsync(branch);
    }
    catch (InvalidOperationException ex)
    {
        Console.WriteLine($"-- LockBranchAsync without a transaction: {ex.GetType().Name}: {ex.Message}");
    }
}
await app.ShutdownAsync();
