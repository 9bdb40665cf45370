/*
 * Declares the entity sets that inventory repositories reach through the database context, and
 * ABP's ConnectionStringName attribute binds it to the connection string named "Inventory". Every
 * set is getter-only, so callers query and track entities through them but cannot replace them.
 */
namespace Melteria.Inventory.EntityFrameworkCore;

using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;

/// <summary>
/// DbContext interface exposing the inventory aggregates to repositories.
/// </summary>
[ConnectionStringName("Inventory")]
public interface IInventoryDbContext : IEfCoreDbContext
{
    /// <summary>
    /// Outbox and inbox records for ABP distributed events, kept in this database so outgoing
    /// events can be saved in the same transaction as the changes that raise them.
    /// </summary>
    DbSet<OutgoingEventRecord> OutgoingEvents { get; }
    DbSet<IncomingEventRecord> IncomingEvents { get; }

    // ConsumableCategory aggregate.
    DbSet<Melteria.Inventory.ConsumableCategories.ConsumableCategoryEntity> ConsumableCategories { get; }

    DbSet<Melteria.Inventory.Consumables.ConsumableEntity> Consumables { get; }
    DbSet<Melteria.Inventory.BranchStock.BranchStockEntity> BranchStocks { get; }

    // Branch Consumables aggregate (branch-owned catalog).
    DbSet<Melteria.Inventory.BranchConsumables.BranchConsumableEntity> BranchConsumables { get; }

    /// <summary>
    /// Lot records, with the movement history of stock held beside them.
    /// </summary>
    DbSet<Melteria.Inventory.StockLots.StockLotEntity> StockLots { get; }
    DbSet<Melteria.Inventory.StockMovements.StockMovementEntity> StockMovements { get; }

    // Open Stock load — header aggregate that records who ran an
    // opening-stock batch and when.
    DbSet<Melteria.Inventory.OpeningStock.OpeningStockLoadEntity> OpeningStockLoads { get; }

    // Service procurement / consumption template.
    DbSet<Melteria.Inventory.ServiceBoms.ServiceBomEntity> ServiceBoms { get; }

    // Supplier master data.
    DbSet<Melteria.Inventory.Suppliers.SupplierEntity> Suppliers { get; }

    // Purchase order ledger.
    DbSet<Melteria.Inventory.PurchaseOrders.PurchaseOrderEntity> PurchaseOrders { get; }

    // Stock Counts aggregate.
    DbSet<Melteria.Inventory.StockCounts.StockCountEntity> StockCounts { get; }
}
