/*
 * Holds the inventory model setup that contexts call while building their model.
 * ConfigureInventory marks the value types as owned, then applies every entity configuration class
 * found in the InventoryDbContext assembly.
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
using Volo.Abp;


namespace Melteria.Inventory.EntityFrameworkCore;

public static class InventoryDbContextModelCreatingExtensions
{

    public static void ConfigureInventory(this ModelBuilder builder)
    {
        Check.NotNull(builder, nameof(builder));
        builder.PreDeclareInventoryOwnedTypes();
        // Any IEntityTypeConfiguration in this assembly is applied, so a new configuration class
        // takes effect without being registered here.
        builder.ApplyConfigurationsFromAssembly(
            typeof(InventoryDbContext).Assembly
        );
    }

    public static void PreDeclareInventoryOwnedTypes(this ModelBuilder builder)
    {
        Check.NotNull(builder, nameof(builder));

        // Owned types are stored as part of their owner, with no key or set of their own, so
        // lines, attached files and approvals load only through their parent.
        builder.Owned<BomLine>();
        builder.Owned<StockCountLine>();
        builder.Owned<PurchaseOrderLine>();
        builder.Owned<SupplierAttachedFileValueObject>();
        builder.Owned<PurchaseOrderAttachedFileValueObject>();
        builder.Owned<PurchaseOrderApprovalValueObject>();
    }

}
