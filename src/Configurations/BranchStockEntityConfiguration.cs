/*
 * Maps branch stock rows to the prefixed BranchStocks table, caps the branch name and indexes
 * BranchId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.BranchStock;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class BranchStockEntityConfiguration : IEntityTypeConfiguration<BranchStockEntity>
{
    public void Configure(EntityTypeBuilder<BranchStockEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "BranchStocks", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        // Configure BranchName as a mapped property (string(Max 256))
        builder.Property(x => x.BranchName)
            .HasMaxLength(256);

        // Configure simple Index for filtering by BranchId
        builder.HasIndex(x => x.BranchId);

        // ABP's convention pass maps the columns of any ABP base-class properties the entity
        // inherits. The table and key settings above stay as set.
        builder.ConfigureByConvention();
    }
}
