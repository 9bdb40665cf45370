/*
 * Jobs 6 and 7: the module starts on PostgreSQL, creates its schema, and stores every set with its
 * owned rows; the filtered unique indexes refuse a second open load or live supplier code; the
 * opening stock lock needs a transaction and holds a second one on the same branch.
 */
using System.Text;
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.BranchStock;
using Melteria.Inventory.Example;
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

namespace Melteria.Inventory.Tests;

// The example's steps store categories, consumables, lots, BOMs and movements.
public class ModuleTests
{
    [Fact]
    public async Task Stores_and_loads_the_other_sets_with_their_owned_rows()
    {
        using var app = await InventoryExampleModule.StartAsync();
        var now = new DateTime(2026, 12, 1, 8, 0, 0);
        object[] rows =
        {
            new BranchStockEntity(Guid.NewGuid()) { BranchId = Guid.NewGuid(), BranchName = "North" },
            new BranchConsumableEntity(Guid.NewGuid()) { BranchId = Guid.NewGuid(), ConsumableId = Guid.NewGuid() },
            new OpeningStockLoadEntity(Guid.NewGuid()) { BranchId = Guid.NewGuid(), Status = 1, SourceFileName = "opening.csv" },
            new SupplierEntity(Guid.NewGuid()) { Name = "S", WhtPercent = 7.5m, PreferredPaymentMethod = PaymentMethod.Cheque,
                Attachments = { new SupplierAttachedFileValueObject { FileId = Guid.NewGuid(), FileName = "terms.pdf" } } },
            new PurchaseOrderEntity(Guid.NewGuid())
            {
                Lines = { new PurchaseOrderLine { Id = Guid.NewGuid(), OrderedQty = 10, UnitCost = 1.2m } },
                Attachments = { new PurchaseOrderAttachedFileValueObject { FileId = Guid.NewGuid(), FileName = "po.pdf" } },
                Approvals = { new PurchaseOrderApprovalValueObject { ApproverUserId = Guid.NewGuid(), ApprovedAtUtc = now } }
            },
            new StockCountEntity(Guid.NewGuid()) { Lines = { new StockCountLine { Id = Guid.NewGuid(), SystemQtySnapshot = 4.5m, CountedQty = 4 } } },
            new OutgoingEventRecord(new OutgoingEventInfo(Guid.NewGuid(), "inventory.out", Encoding.UTF8.GetBytes("{}"), now)),
            new IncomingEventRecord(new IncomingEventInfo(Guid.NewGuid(), "m1", "inventory.in", Encoding.UTF8.GetBytes("{}"), now))
        };
        await InventoryExampleModule.InsertAsync(app.ServiceProvider, rows);

        foreach (var row in rows)
        {
            await InventoryExampleModule.InUnitOfWorkAsync(app.ServiceProvider,
                async db => Assert.Equivalent(row, await db.FindAsync(row.GetType(), ((IEntity<Guid>)row).Id)));
        }
    }

    [Fact]
    public async Task Filtered_unique_indexes_refuse_a_second_open_load_or_live_supplier_code()
    {
        using var app = await InventoryExampleModule.StartAsync();
        Task Insert(object row) => InventoryExampleModule.InsertAsync(app.ServiceProvider, row);
        var branch = Guid.NewGuid();
        OpeningStockLoadEntity Load(int status = 0, bool deleted = false) => new(Guid.NewGuid()) { BranchId = branch, Status = status, IsDeleted = deleted };
        await InventoryExampleModule.InsertAsync(app.ServiceProvider, Load(), Load(status: 1), Load(deleted: true));
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => Insert(Load()));

        // One code in a tenant and for the host: each scope refuses its own second live row only.
        var code = $"S{Guid.NewGuid():N}"[..20];
        foreach (var tenant in new Guid?[] { Guid.NewGuid(), null })
        {
            SupplierEntity Supplier(bool deleted = false) => new(Guid.NewGuid()) { TenantId = tenant, Code = code, Name = "S", IsDeleted = deleted };
            await InventoryExampleModule.InsertAsync(app.ServiceProvider, Supplier(), Supplier(deleted: true));
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => Insert(Supplier()));
        }
    }

    [Fact]
    public async Task Lock_throws_without_a_transaction_and_serializes_two_on_one_branch()
    {
        using var app = await InventoryExampleModule.StartAsync();
        var branchLock = app.ServiceProvider.GetRequiredService<IOpeningStockBranchLock>();
        var uows = app.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
        var branch = Guid.NewGuid();
        using (uows.Begin(new AbpUnitOfWorkOptions(isTransactional: false), requiresNew: true))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => branchLock.LockBranchAsync(branch));
        }

        using var first = uows.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        await branchLock.LockBranchAsync(branch);
        var second = Task.Run(async () =>
        {
            using var uow = uows.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
            await branchLock.LockKeyAsync(branch.ToString());
            await uow.CompleteAsync();
        });
        await Task.Delay(500);
        Assert.False(second.IsCompleted);

        await first.CompleteAsync();
        await second.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
