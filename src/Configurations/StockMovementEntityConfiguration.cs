/*
 * Maps stock movements to the prefixed StockMovements table and caps the reason at 512 characters.
 * It adds separate indexes so movements can be found by order service, order, transfer group or
 * opening load.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.StockMovements;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class StockMovementEntityConfiguration : IEntityTypeConfiguration<StockMovementEntity>
{
    public void Configure(EntityTypeBuilder<StockMovementEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "StockMovements", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Reason).HasMaxLength(512);

        // Each index covers a single column and is not unique, so many movements may share the
        // same reference.
        builder.HasIndex(x => x.OrderServiceId);
        builder.HasIndex(x => x.OrderId);
        builder.HasIndex(x => x.TransferGroupId);
        builder.HasIndex(x => x.OpeningLoadId);

        builder.ConfigureByConvention();
    }
}
