/*
 * Maps consumables to the prefixed Consumables table. Sku, Name, UoM, DispensingUnit and
 * UnitsPerPurchaseUnit are required, and the text columns have length caps.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.Consumables;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class ConsumableEntityConfiguration : IEntityTypeConfiguration<ConsumableEntity>
{
    public void Configure(EntityTypeBuilder<ConsumableEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "Consumables", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Sku).IsRequired().HasMaxLength(64);
        builder.Property(x => x.Name).IsRequired().HasMaxLength(256);
        // Category is an optional free-text column capped at 128 characters. Nothing configured
        // here ties it to the ConsumableCategories table.
        builder.Property(x => x.Category).HasMaxLength(128);
        builder.Property(x => x.UoM).IsRequired().HasMaxLength(32);
        builder.Property(x => x.DispensingUnit).IsRequired().HasMaxLength(32);
        builder.Property(x => x.UnitsPerPurchaseUnit).IsRequired();

        // The Sku index is not unique, so the database does not reject duplicate SKUs.
        builder.HasIndex(x => x.Sku);

        builder.ConfigureByConvention();
    }
}
