/*
 * Maps opening stock loads to the prefixed OpeningStockLoads table, caps the source file name and
 * the reversal reason, and indexes Status. A filtered unique index keeps at most one non-deleted
 * Status 0 load per branch.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.OpeningStock;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class OpeningStockLoadEntityConfiguration : IEntityTypeConfiguration<OpeningStockLoadEntity>
{
    public void Configure(EntityTypeBuilder<OpeningStockLoadEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "OpeningStockLoads", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.SourceFileName).HasMaxLength(256);
        builder.Property(x => x.ReversalReason).HasMaxLength(512);

        builder.HasIndex(x => x.Status);
        // Partial unique index on BranchId, limited to loads with Status = 0 that are not soft-deleted.
        builder.HasIndex(x => x.BranchId)
            .IsUnique()
            .HasFilter(@"""Status"" = 0 AND ""IsDeleted"" = false");

        builder.ConfigureByConvention();
    }
}
