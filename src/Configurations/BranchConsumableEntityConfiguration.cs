/*
 * Maps BranchConsumable records to their prefixed table in the module schema, with a lookup index
 * on the branch and consumable pair.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.BranchConsumables;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class BranchConsumableEntityConfiguration : IEntityTypeConfiguration<BranchConsumableEntity>
{
    public void Configure(EntityTypeBuilder<BranchConsumableEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "BranchConsumables", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        // The index is not unique, so the same pair may be stored twice. Because BranchId comes
        // first, the index also serves lookups by BranchId alone.
        builder.HasIndex(x => new { x.BranchId, x.ConsumableId });

        builder.ConfigureByConvention();
    }
}
