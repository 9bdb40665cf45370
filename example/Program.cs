/*
 * Plays the host program: runs every job and prints what each step returns, publishes and changes.
 */
using Melteria.Inventory.ConsumableCategories;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Consumption;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.EntityFrameworkCore;
using Melteria.Inventory.OpeningStock;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Autofac;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

// StartAsync also creates the database if it does not exist, so the inserts below find their
// tables; the using declaration disposes the application after the last step.
using var app = await InventoryExampleModule.StartAsync();
var services = app.ServiceProvider;
var consumption = services.GetRequiredService<IStockConsumptionService>();
var movementRepository = services.GetRequiredService<IRepository<StockMovementEntity, Guid>>();
var lotRepository = services.GetRequiredService<IRepository<StockLotEntity, Guid>>();
// Fresh ids each run keep this run's rows apart from rows an earlier run left in the same
// database; every step shares the one order and service.
Guid branch = Guid.NewGuid(), otherBranch = Guid.NewGuid(), service = Guid.NewGuid(), order = Guid.NewGuid();
Guid unit1 = Guid.NewGuid(), unit2 = Guid.NewGuid(), unit3 = Guid.NewGuid();
// Labels for the three order-service units; the row printer indexes this map, so a movement of the
// order under any other unit would throw.
var units = new Dictionary<Guid, string> { [unit1] = "U1", [unit2] = "U2", [unit3] = "U3" };
var category = new ConsumableCategoryEntity(Guid.NewGuid()) { Code = "DRS", Name = "Dressings" };
// Only gauze has a category, which is why event lines for gauze print "in category" and those for
// saline do not.
var gauze = new ConsumableEntity(Guid.NewGuid()) { Sku = "G", Name = "Gauze", CategoryId = category.Id, UoM = "box" };
var saline = new ConsumableEntity(Guid.NewGuid()) { Sku = "S", Name = "Saline", UoM = "case" };
// Expiry is counted from today, so G-EARLY (30 days) expires before G-LATE (90 days) at the same
// branch.
StockLotEntity Lot(Guid lotBranch, ConsumableEntity c, string number, int days, decimal qty, decimal cost) => new(Guid.NewGuid())
{
    BranchId = lotBranch, ConsumableId = c.Id, LotNumber = number, ExpiryDate = DateTime.Today.AddDays(days), OnHandQuantity = qty, UnitCost = cost
};
// Every BOM is for the one service; a null branch makes it the BOM that U3 draws from at
// otherBranch, which has none of its own.
ServiceBomEntity Bom(Guid? bomBranch, params (ConsumableEntity C, decimal Qty)[] lines) => new(Guid.NewGuid())
{
    ServiceId = service, BranchId = bomBranch, Lines = lines.Select(l => new BomLine { ConsumableId = l.C.Id, Quantity = l.Qty }).ToList()
};
// One unit of work seeds it all: at branch, gauze 5 @2 and 5 @4 plus saline 3 @1.5; at
// otherBranch, gauze 1 @3; the branch BOM asks 8 gauze and 1 saline, the branchless one 2 gauze.
await InventoryExampleModule.InsertAsync(services, category, gauze, saline, Lot(branch, gauze, "G-LATE", 90, 5, 4m),
    Lot(branch, gauze, "G-EARLY", 30, 5, 2m), Lot(branch, saline, "S-1", 60, 3, 1.5m), Lot(otherBranch, gauze, "G-OTHER", 30, 1, 3m),
    Bom(branch, (gauze, 8), (saline, 1)), Bom(null, (gauze, 2)));

// Last printed text per row id, so each step prints only lots and movements that are new or
// changed since an earlier step.
var shown = new Dictionary<Guid, string>();
// Runs the calls one after another, then prints the diff; event lines the handler writes during
// the calls come before the diff.
async Task StepAsync(string step, params Func<Task>[] calls)
{
    Console.WriteLine($"-- {step}");
    foreach (var call in calls)
    {
        await call();
    }
    var movements = await movementRepository.GetListAsync(m => m.OrderId == order);
    // Movements are read for this order only and lots for this run's two branches, so rows from
    // other runs never print.
    var lots = await lotRepository.GetListAsync(l => l.BranchId == branch || l.BranchId == otherBranch);
    // A movement names gauze or else saline, and a movement with no lot prints "-" for its lot.
    var rows = lots.Select(l => (l.Id, Line: $"lot {l.LotNumber} {l.OnHandQuantity:0.##}")).Concat(movements.Select(m => (m.Id,
        Line: $"{units[m.OrderServiceId!.Value]} {m.Type} {(m.ConsumableId == gauze.Id ? gauze : saline).Name} {m.Qty:0.##} @{m.UnitCost:0.##} " +
              $"lot {lots.FirstOrDefault(l => l.Id == m.LotId)?.LotNumber ?? "-"} {(m.IsAutoDecrement ? "auto" : "manual")} {m.Status}")));
    // Rows are sorted by their text, so output order does not depend on the order the database
    // returns them in.
    foreach (var (id, line) in rows.Where(r => shown.GetValueOrDefault(r.Id) != r.Line).OrderBy(r => r.Line))
    {
        Console.WriteLine($"  {line}");
        shown[id] = line;
    }
}
// Each issue goes to U2 at branch; canIssue just reports the given flag, so one call can play a
// blocked issue.
Func<Task> Issue(bool allowed, params (ConsumableEntity C, decimal Qty)[] lines) => async () =>
{
    var result = await consumption.IssueForOrderServiceAsync(unit2, order, branch,
        lines.Select(l => new StockIssueLine(l.C.Id, l.Qty)).ToList(), () => Task.FromResult(allowed));
    Console.WriteLine($"  {result.Outcome}{string.Concat(result.Shortfalls.Select(s => $", short {s.Requested:0.##}, has {s.Available:0.##}"))}");
};
Func<Task> ReverseManual(Guid unit, Guid consumableId) => async () =>
{
    // First throws if the unit has no movement of that consumable, and takes the first match when
    // there are several.
    var movement = (await movementRepository.GetListAsync(m => m.OrderServiceId == unit)).First(m => m.ConsumableId == consumableId);
    Console.WriteLine($"  {await consumption.ReverseManualMovementAsync(unit, movement.Id)}");
};
Func<Task> Decrement(Guid unit, Guid atBranch) => () => consumption.DecrementAsync(unit, order, service, atBranch);
// Opens its own unit of work, transactional or not, and prints either "locked" or the exception's
// type name; the unit of work is completed on both paths.
Func<Task> Lock(bool transactional) => async () =>
{
    var branchLock = services.GetRequiredService<IOpeningStockBranchLock>();
    using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(new AbpUnitOfWorkOptions(transactional), requiresNew: true);
    try
    {
        await branchLock.LockBranchAsync(branch);
        await branchLock.LockKeyAsync("opening-stock");
        Console.WriteLine("  locked");
    }
    catch (InvalidOperationException e)
    {
        Console.WriteLine($"  {e.GetType().Name}");
    }
    await uow.CompleteAsync();
};

// The second call for U1 is a repeat; the tests expect the step to show only one consumption.
await StepAsync("DecrementAsync twice for U1", Decrement(unit1, branch), Decrement(unit1, branch));
await StepAsync("IssueForOrderServiceAsync for U2: Gauze 1 + 1, Saline 1; Gauze 1 blocked; Gauze 50, Saline 1",
    Issue(true, (gauze, 1), (gauze, 1), (saline, 1)), Issue(false, (gauze, 1)), Issue(true, (gauze, 50), (saline, 1)));
// The last call picks U1's saline movement, which came from DecrementAsync and not from a manual
// issue.
await StepAsync("ReverseManualMovementAsync: U2's Saline twice, then an auto movement of U1",
    ReverseManual(unit2, saline.Id), ReverseManual(unit2, saline.Id), ReverseManual(unit1, saline.Id));
await StepAsync("ReverseByOrderServiceAsync twice for U1",
    () => consumption.ReverseByOrderServiceAsync(unit1), () => consumption.ReverseByOrderServiceAsync(unit1));
// U1 is decremented again after its reversal; U3's branch has only the branchless BOM and 1 gauze
// for its 2.
await StepAsync("DecrementAsync for U1 again, and for U3 at a branch with no BOM", Decrement(unit1, branch), Decrement(unit3, otherBranch));
await StepAsync("ReverseByOrderAsync", () => consumption.ReverseByOrderAsync(order));
// The first unit of work is transactional, the second is not.
await StepAsync("LockBranchAsync and LockKeyAsync in a transaction, then without one", Lock(true), Lock(false));

await app.ShutdownAsync();

// The host module.
[DependsOn(typeof(InventoryEntityFrameworkCoreModule), typeof(AbpAutofacModule))]
public class InventoryExampleModule : AbpModule
{
    /// <summary>
    /// Turns telemetry off through configuration before the application is created, then
    /// initializes it and creates the schema in a unit of work of its own.
    /// </summary>
    public static async Task<IAbpApplicationWithInternalServiceProvider> StartAsync()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        var app = await AbpApplicationFactory.CreateAsync<InventoryExampleModule>(options => options.UseAutofac());
        await app.InitializeAsync();
        await InUnitOfWorkAsync(app.ServiceProvider, db => db.Database.EnsureCreatedAsync());
        return app;
    }

    /// <summary>
    /// All rows go into one unit of work, so they are saved together when it completes.
    /// </summary>
    public static Task InsertAsync(IServiceProvider services, params object[] rows) =>
        InUnitOfWorkAsync(services, db => db.AddRangeAsync(rows));

    /// <summary>
    /// requiresNew keeps this from joining an ambient unit of work; changes are saved on
    /// CompleteAsync, so an action that throws leaves nothing written, and a save error surfaces
    /// from CompleteAsync.
    /// </summary>
    public static async Task InUnitOfWorkAsync(IServiceProvider services, Func<InventoryDbContext, Task> action)
    {
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        await action(await services.GetRequiredService<IDbContextProvider<InventoryDbContext>>().GetDbContextAsync());
        await uow.CompleteAsync();
    }
}

// The host's event handler: prints each event's amounts.
public class StockEventPrinter :
    IDistributedEventHandler<StockConsumedEto>, IDistributedEventHandler<StockConsumptionReversedEto>, ITransientDependency
{
    public Task HandleEventAsync(StockConsumedEto e) => Print("consumed", e.CogsAmount, e.Lines);

    /// <summary>
    /// A reversal event without an order service is printed as a whole-order reversal.
    /// </summary>
    public Task HandleEventAsync(StockConsumptionReversedEto e) => Print(e.OrderServiceId is null ? "order reversed" : "reversed", e.CogsAmount, e.Lines);

    private static Task Print(string name, decimal amount, List<InventoryGlLineEto> lines)
    {
        var amounts = lines.Select(l => $"{l.Amount:0.##}{(l.CategoryId is null ? "" : " in category")}");
        Console.WriteLine($"  event {name} {amount:0.##}: {string.Join(", ", amounts)}");
        return Task.CompletedTask;
    }
}
