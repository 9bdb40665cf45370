/*
 * Maps consumable categories to the prefixed ConsumableCategories table, with a required code of
 * up to 64 characters and a required name of up to 256.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.ConsumableCategories;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class ConsumableCategoryEntityConfiguration : IEntityTypeConfiguration<ConsumableCategoryEntity>
{
    public void Configure(EntityTypeBuilder<ConsumableCategoryEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "ConsumableCategories", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        builder.Property(x => x.Code).IsRequired().HasMaxLength(64);
        builder.Property(x => x.Name).IsRequired().HasMaxLength(256);

        // TenantId comes before Code, so the index serves lookups of a code within one tenant. It
        // is not unique, so two categories in one tenant can share a code.
        builder.HasIndex(x => new { x.TenantId, x.Code });

        builder.ConfigureByConvention();
    }
}
