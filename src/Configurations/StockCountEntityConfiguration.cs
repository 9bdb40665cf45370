/*
 * Maps stock counts to the prefixed StockCounts table and their lines to an owned StockCountLines
 * table, keyed by each line's own Id. Each line requires a consumable, the system quantity
 * snapshot and the counted quantity. Lines load and save only through their count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.StockCounts;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class StockCountEntityConfiguration : IEntityTypeConfiguration<StockCountEntity>
{
    public void Configure(EntityTypeBuilder<StockCountEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "StockCounts", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        // Branch comes first and status second, so this index serves queries for counts in a given
        // status at one branch. Lookups by status alone cannot seek on it.
        builder.HasIndex(x => new { x.BranchId, x.Status });

        builder.Property(x => x.Notes).HasMaxLength(2048);

        builder.OwnsMany(x => x.Lines, lb =>
        {
            lb.ToTable(InventoryDbProperties.DbTablePrefix + "StockCountLines", InventoryDbProperties.DbSchema);
            lb.WithOwner().HasForeignKey("StockCountId");
            lb.HasKey(l => l.Id);
            lb.Property(l => l.ConsumableId).IsRequired();
            lb.Property(l => l.SystemQtySnapshot).IsRequired();
            lb.Property(l => l.CountedQty).IsRequired();
        });

        builder.ConfigureByConvention();
    }
}
