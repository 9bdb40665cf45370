/*
 * Job 7: the module starts on PostgreSQL, creates its schema, and stores every set with its owned
 * rows; the filtered unique indexes refuse a second open load or a second live supplier code.
 */
using System.Text;
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.BranchStock;
using Melteria.Inventory.ConsumableCategories;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.Example;
using Melteria.Inventory.OpeningStock;
using Melteria.Inventory.PurchaseOrders;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Melteria.Inventory.Suppliers;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;
using Volo.Abp.EventBus.Distributed;
using Xunit;

namespace Melteria.Inventory.Tests;

public class ModuleTests
{
    [Fact]
    public async Task Stores_and_loads_every_set_with_its_owned_rows()
    {
        var s = await TestHost.ServicesAsync();
        var now = new DateTime(2026, 12, 1, 8, 0, 0);
        var category = new ConsumableCategoryEntity(Guid.NewGuid()) { Code = "DRS", Name = "Dressings" };
        var consumable = new ConsumableEntity(Guid.NewGuid())
        {
            Sku = "GAUZE", Name = "Gauze", UoM = "box", DispensingUnit = "piece", UnitsPerPurchaseUnit = 100, CategoryId = category.Id
        };
        var branchStock = new BranchStockEntity(Guid.NewGuid()) { BranchId = Guid.NewGuid(), BranchName = "North" };
        var branchConsumable = new BranchConsumableEntity(Guid.NewGuid()) { BranchId = branchStock.BranchId, ConsumableId = consumable.Id };
        var lot = new StockLotEntity(Guid.NewGuid()) { BranchId = branchStock.BranchId, ConsumableId = consumable.Id, ExpiryDate = now, OnHandQuantity = 4.5m, UnitCost = 1.25m };
        var movement = StockMovementEntity.Create(new Args.StockMovements.CreateStockMovementArgs
        {
            Id = Guid.NewGuid(), ConsumableId = consumable.Id, LotId = lot.Id, BranchId = lot.BranchId,
            Type = StockMovementType.Out, Qty = 2, Reason = "r", OrderServiceId = Guid.NewGuid(), UnitCost = 1.25m, CostValue = 2.5m
        });
        var load = new OpeningStockLoadEntity(Guid.NewGuid()) { BranchId = lot.BranchId, SourceFileName = "opening.csv" };
        var bom = new ServiceBomEntity(Guid.NewGuid())
        {
            ServiceId = Guid.NewGuid(), Lines = { new BomLine { ConsumableId = consumable.Id, Quantity = 3 } }
        };
        var supplier = new SupplierEntity(Guid.NewGuid())
        {
            Code = $"S{Guid.NewGuid():N}"[..20], Name = "Medline", WhtPercent = 7.5m, PreferredPaymentMethod = PaymentMethod.BankTransfer,
            Attachments = { new SupplierAttachedFileValueObject { FileId = Guid.NewGuid(), FileName = "terms.pdf" } }
        };
        var order = new PurchaseOrderEntity(Guid.NewGuid())
        {
            BranchId = lot.BranchId, SupplierId = supplier.Id,
            Lines = { new PurchaseOrderLine { Id = Guid.NewGuid(), ConsumableId = consumable.Id, OrderedQty = 10, UnitCost = 1.2m } },
            Attachments = { new PurchaseOrderAttachedFileValueObject { FileId = Guid.NewGuid(), FileName = "po.pdf" } },
            Approvals = { new PurchaseOrderApprovalValueObject { ApproverUserId = Guid.NewGuid(), ApprovedAtUtc = now } }
        };
        var count = new StockCountEntity(Guid.NewGuid())
        {
            BranchId = lot.BranchId,
            Lines = { new StockCountLine { Id = Guid.NewGuid(), ConsumableId = consumable.Id, SystemQtySnapshot = 4.5m, CountedQty = 4 } }
        };
        var outgoing = new OutgoingEventRecord(new OutgoingEventInfo(Guid.NewGuid(), "inventory.out", Encoding.UTF8.GetBytes("{}"), now));
        var incoming = new IncomingEventRecord(new IncomingEventInfo(Guid.NewGuid(), Guid.NewGuid().ToString(), "inventory.in", Encoding.UTF8.GetBytes("{}"), now));

        await InventoryExampleModule.InsertAsync(s, category, consumable, branchStock, branchConsumable, lot, movement, load,
            bom, supplier, order, count, outgoing, incoming);

        Assert.Equal("Dressings", (await TestHost.ReloadAsync(s, category)).Name);
        Assert.Equal(category.Id, (await TestHost.ReloadAsync(s, consumable)).CategoryId);
        Assert.Equal("North", (await TestHost.ReloadAsync(s, branchStock)).BranchName);
        Assert.Equal(consumable.Id, (await TestHost.ReloadAsync(s, branchConsumable)).ConsumableId);
        Assert.Equal(4.5m, (await TestHost.ReloadAsync(s, lot)).OnHandQuantity);
        Assert.Equal(2.5m, (await TestHost.ReloadAsync(s, movement)).CostValue);
        Assert.Equal("opening.csv", (await TestHost.ReloadAsync(s, load)).SourceFileName);
        Assert.Equal(3, (await TestHost.ReloadAsync(s, bom)).Lines.Single().Quantity);
        var storedSupplier = await TestHost.ReloadAsync(s, supplier);
        Assert.Equal((7.5m, PaymentMethod.BankTransfer, "terms.pdf"),
            (storedSupplier.WhtPercent!.Value, storedSupplier.PreferredPaymentMethod!.Value, storedSupplier.Attachments.Single().FileName!));
        var storedOrder = await TestHost.ReloadAsync(s, order);
        Assert.Equal((10m, "po.pdf", now), (storedOrder.Lines.Single().OrderedQty, storedOrder.Attachments.Single().FileName!, storedOrder.Approvals.Single().ApprovedAtUtc));
        Assert.Equal(4m, (await TestHost.ReloadAsync(s, count)).Lines.Single().CountedQty);
        Assert.Equal("inventory.out", (await TestHost.ReloadAsync(s, outgoing)).EventName);
        Assert.Equal("inventory.in", (await TestHost.ReloadAsync(s, incoming)).EventName);
    }

    [Fact]
    public async Task Filtered_unique_indexes_refuse_a_second_open_load_or_live_supplier_code()
    {
        var s = await TestHost.ServicesAsync();
        var branch = Guid.NewGuid();
        OpeningStockLoadEntity Load(int status = 0, bool deleted = false) =>
            new(Guid.NewGuid()) { BranchId = branch, Status = status, IsDeleted = deleted };
        await InventoryExampleModule.InsertAsync(s, Load(), Load(status: 1), Load(deleted: true));
        await Assert.ThrowsAnyAsync<DbUpdateException>(() => InventoryExampleModule.InsertAsync(s, Load()));

        // One code, first in a tenant and then for the host: each scope refuses its own second live
        // row only.
        var code = $"S{Guid.NewGuid():N}"[..20];
        foreach (var tenant in new Guid?[] { Guid.NewGuid(), null })
        {
            SupplierEntity Supplier(bool deleted = false) =>
                new(Guid.NewGuid()) { TenantId = tenant, Code = code, Name = "Supplier", IsDeleted = deleted };
            await InventoryExampleModule.InsertAsync(s, Supplier(), Supplier(deleted: true));
            await Assert.ThrowsAnyAsync<DbUpdateException>(() => InventoryExampleModule.InsertAsync(s, Supplier()));
        }
    }
}
