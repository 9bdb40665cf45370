/*
 * Maps stock lots to the prefixed StockLots table, with lot numbers of up to 128 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.StockLots;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class StockLotEntityConfiguration : IEntityTypeConfiguration<StockLotEntity>
{
    public void Configure(EntityTypeBuilder<StockLotEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "StockLots", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.LotNumber).HasMaxLength(128);

        // The index ends in ExpiryDate, so one branch's lots of one consumable are kept in expiry
        // order. A query sorted by expiry can then read them in index order.
        builder.HasIndex(x => new { x.BranchId, x.ConsumableId, x.ExpiryDate });

        builder.ConfigureByConvention();
    }
}
