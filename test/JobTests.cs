/*
 * The jobs as the example runs them, read from its steps; then the schema and lock.
 */
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.BranchStock;
using Melteria.Inventory.OpeningStock;
using Melteria.Inventory.PurchaseOrders;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.Suppliers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melteria.Inventory.Tests;

/// <summary>
/// Runs the example program in-process and checks its console output; parallel tests are off for
/// the assembly because the console and the costing environment variable are process-wide.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Output of one run with no costing method, made on first use and shared by every AssertStep
    /// test.
    /// </summary>
    private static readonly Lazy<string> PerLot = new(() => Run(null));

    /// <summary>
    /// Sets, or for null removes, the setting's environment variable, which ABP reads as
    /// configuration under Settings; the console is swapped for a buffer while the entry point runs
    /// to its end.
    /// </summary>
    private static string Run(string? costingMethod)
    {
        var (console, output) = (Console.Out, new StringWriter());
        Environment.SetEnvironmentVariable("Settings__GeneralLedger.InventoryCostingMethod", costingMethod);
        Console.SetOut(output);
        typeof(InventoryExampleModule).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]);
        Console.SetOut(console);
        return output.ToString();
    }

    private static void AssertStep(string step, int count, params string[] expected)
    {
        // Cuts the output at each "-- " header and takes the one section whose header starts with
        // step; dropping the first and last pieces removes the header and the empty piece after
        // the final newline.
        var lines = PerLot.Value.Split("-- ").Single(s => s.StartsWith(step)).Split('\n', StringSplitOptions.TrimEntries)[1..^1];
        // count pins every line of the step, while the expected lines need only be among them.
        Assert.Equal(count, lines.Length);
        Assert.Subset(lines.ToHashSet(), expected.ToHashSet());
    }

    [Fact]
    public void Decrement_takes_the_branch_BOM_from_the_earliest_lots_once() => AssertStep("DecrementAsync twice", 8,
        "event consumed 23.5: 22 in category, 1.5", "lot G-LATE 2", "U1 Out Gauze 5 @2 lot G-EARLY auto Active");

    [Fact]
    public void Decrement_costs_at_the_weighted_average_when_the_setting_says_so() =>
        Assert.Contains("event consumed 25.5: 24 in category, 1.5", Run("WeightedAverage"));

    [Fact]
    public void Decrement_again_after_a_reversal_and_from_the_no_branch_BOM_with_a_shortfall() =>
        AssertStep("DecrementAsync for U1 again", 11, "event consumed 6: 6 in category", "U3 Out Gauze 1 @3 lot - auto Active");

    [Fact]
    public void Manual_issue_adds_duplicate_lines_and_is_all_or_nothing() => AssertStep("IssueForOrderServiceAsync", 8,
        "Blocked", "InsufficientStock, short 50, has 0", "lot S-1 1", "U2 Out Gauze 2 @4 lot G-LATE manual Active");

    [Fact]
    public void Manual_reversal_reverses_one_live_manual_movement_only() =>
        AssertStep("ReverseManualMovementAsync", 7, "True", "False", "lot S-1 2");

    [Fact]
    public void Reverse_by_order_service_returns_the_lots_once() =>
        AssertStep("ReverseByOrderServiceAsync", 10, "event reversed 23.5: 22 in category, 1.5", "lot G-EARLY 5");

    [Fact]
    public void Reverse_by_order_reverses_the_live_auto_movements_of_every_unit() => AssertStep("ReverseByOrderAsync", 15,
        "event order reversed 29.5: 28 in category, 1.5", "lot G-OTHER 1", "U3 Out Gauze 1 @3 lot - auto Reversed");

    [Fact]
    public void Lock_needs_a_transaction() => AssertStep("LockBranchAsync", 2, "locked", "InvalidOperationException");

    [Fact]
    public async Task Stores_the_sets_the_example_does_not_write_and_keeps_the_filtered_unique_indexes()
    {
        using var app = await InventoryExampleModule.StartAsync();
        var now = DateTime.Today;
        object[] rows =
        {
            new BranchStockEntity(Guid.NewGuid()) { BranchName = "North" },
            new BranchConsumableEntity(Guid.NewGuid()) { ConsumableId = Guid.NewGuid() },
            new SupplierEntity(Guid.NewGuid()) { WhtPercent = 7.5m, PreferredPaymentMethod = PaymentMethod.Cheque,
                Attachments = { new SupplierAttachedFileValueObject { FileName = "terms.pdf" } } },
            new PurchaseOrderEntity(Guid.NewGuid())
            {
                Lines = { new PurchaseOrderLine { Id = Guid.NewGuid(), OrderedQty = 10, UnitCost = 1.2m } },
                Attachments = { new PurchaseOrderAttachedFileValueObject { FileName = "po.pdf" } },
                Approvals = { new PurchaseOrderApprovalValueObject { ApprovedAtUtc = now } }
            },
            new StockCountEntity(Guid.NewGuid()) { Lines = { new StockCountLine { Id = Guid.NewGuid(), SystemQtySnapshot = 4.5m, CountedQty = 4 } } },
            new OutgoingEventRecord(new OutgoingEventInfo(Guid.NewGuid(), "out", "{}"u8.ToArray(), now)),
            new IncomingEventRecord(new IncomingEventInfo(Guid.NewGuid(), "m1", "in", "{}"u8.ToArray(), now))
        };
        await Insert(rows);

        foreach (var row in rows)
        {
            // Each row is read back in a new unit of work, so FindAsync goes to the database and
            // does not return the inserted instance.
            await InventoryExampleModule.InUnitOfWorkAsync(app.ServiceProvider,
                async db => Assert.Equivalent(row, await db.FindAsync(row.GetType(), ((IEntity<Guid>)row).Id)));
        }

        // One open load a branch; one live supplier code per tenant and for the host.
        Task Insert(params object[] rows) => InventoryExampleModule.InsertAsync(app.ServiceProvider, rows);
        var branch = Guid.NewGuid();
        OpeningStockLoadEntity Load(int status = 0, bool deleted = false) => new(Guid.NewGuid()) { BranchId = branch, Status = status, IsDeleted = deleted };
        // An open load, a closed one and a deleted open one coexist; only a second live open load
        // for the branch fails, at save.
        await Insert(Load(), Load(status: 1), Load(deleted: true));
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => Insert(Load()));

        // A fresh 20-character code keeps rows from earlier runs out of the uniqueness check.
        var code = $"S{Guid.NewGuid():N}"[..20];
        // The same code is used for a tenant and then for the host, so the host's first insert
        // succeeds despite the tenant's supplier.
        foreach (var tenant in new Guid?[] { Guid.NewGuid(), null })
        {
            SupplierEntity Supplier(bool deleted = false) => new(Guid.NewGuid()) { TenantId = tenant, Code = code, Name = "S", IsDeleted = deleted };
            await Insert(Supplier(), Supplier(deleted: true));
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => Insert(Supplier()));
        }
    }

    [Fact]
    public async Task Lock_holds_a_second_transaction_on_the_branch_until_the_first_ends()
    {
        using var app = await InventoryExampleModule.StartAsync();
        var branchLock = app.ServiceProvider.GetRequiredService<IOpeningStockBranchLock>();
        var uows = app.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        var branch = Guid.NewGuid();
        using var first = uows.Begin(new AbpUnitOfWorkOptions(true), requiresNew: true);
        await branchLock.LockBranchAsync(branch);
        var second = Task.Run(async () =>
        {
            // requiresNew gives the second transaction a unit of work of its own, apart from the
            // first.
            using var uow = uows.Begin(new AbpUnitOfWorkOptions(true), requiresNew: true);
            await branchLock.LockBranchAsync(branch);
            await uow.CompleteAsync();
        });
        // After half a second the second transaction is still waiting for the lock.
        await Task.Delay(500);
        Assert.False(second.IsCompleted);

        // Completing the first releases the lock; WaitAsync throws if the second has not finished
        // within 10 seconds.
        await first.CompleteAsync();
        await second.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
