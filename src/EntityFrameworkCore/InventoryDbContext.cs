/*
 * Maps the inventory entities and ABP's distributed event outbox and inbox to the database named
 * by the "Inventory" connection string. There is one set per inventory entity plus the outgoing
 * and incoming event tables, which the outbox and inbox interfaces require. Model building runs in
 * a fixed order: owned value types first, then ABP's base mapping, then every inventory entity
 * configuration, and the outbox and inbox tables last.
 */
using Melteria.Inventory.BranchConsumables;
using Melteria.Inventory.BranchStock;
using Melteria.Inventory.ConsumableCategories;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.OpeningStock;
using Melteria.Inventory.PurchaseOrders;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockCounts;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Melteria.Inventory.Suppliers;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore.DistributedEvents;



namespace Melteria.Inventory.EntityFrameworkCore;

[ConnectionStringName("Inventory")]
public class InventoryDbContext : AbpDbContext<InventoryDbContext>, IInventoryDbContext, IHasEventOutbox, IHasEventInbox
{
    /// <summary>
    /// Outgoing and incoming event records back the outbox and inbox interfaces the class declares.
    /// </summary>
    public DbSet<OutgoingEventRecord> OutgoingEvents { get; set; }
    public DbSet<IncomingEventRecord> IncomingEvents { get; set; }
    public DbSet<ConsumableCategoryEntity> ConsumableCategories { get; set; } = null!;
    public DbSet<ConsumableEntity> Consumables { get; set; } = null!;
    public DbSet<BranchStockEntity> BranchStocks { get; set; } = null!;
    public DbSet<BranchConsumableEntity> BranchConsumables { get; set; } = null!;
    public DbSet<StockLotEntity> StockLots { get; set; } = null!;
    public DbSet<StockMovementEntity> StockMovements { get; set; } = null!;
    public DbSet<OpeningStockLoadEntity> OpeningStockLoads { get; set; } = null!;
    public DbSet<ServiceBomEntity> ServiceBoms { get; set; } = null!;
    public DbSet<SupplierEntity> Suppliers { get; set; } = null!;
    public DbSet<PurchaseOrderEntity> PurchaseOrders { get; set; } = null!;
    public DbSet<StockCountEntity> StockCounts { get; set; } = null!;

    public InventoryDbContext(DbContextOptions<InventoryDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Owned types are declared before base.OnModelCreating so they already count as owned when the
    /// base mapping runs.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.PreDeclareInventoryOwnedTypes();
        base.OnModelCreating(builder);
        // ConfigureInventory repeats the owned declarations, so a context that calls only this
        // method still gets them.
        builder.ConfigureInventory();
        builder.ConfigureEventOutbox();
        builder.ConfigureEventInbox();
    }
}
