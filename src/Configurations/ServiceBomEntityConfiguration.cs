/*
 * Maps ServiceBom records to the prefixed ServiceBoms table, indexed by service and then branch.
 * Their lines go to an owned ServiceBomLines table, and each line names a required consumable and
 * a required quantity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Melteria.Inventory.ServiceBoms;
using Volo.Abp.EntityFrameworkCore.Modeling;

namespace Melteria.Inventory.Configurations;

internal class ServiceBomEntityConfiguration : IEntityTypeConfiguration<ServiceBomEntity>
{
    public void Configure(EntityTypeBuilder<ServiceBomEntity> builder)
    {
        builder.ToTable(InventoryDbProperties.DbTablePrefix + "ServiceBoms", InventoryDbProperties.DbSchema);

        builder.HasKey(x => x.Id);

        // The index is not unique, so a service may have more than one record for the same branch.
        builder.HasIndex(x => new { x.ServiceId, x.BranchId });

        builder.OwnsMany(x => x.Lines, lb =>
        {
            lb.ToTable(InventoryDbProperties.DbTablePrefix + "ServiceBomLines", InventoryDbProperties.DbSchema);
            lb.WithOwner().HasForeignKey("ServiceBomId");
            // Lines carry no key property, so a shadow int Id generated on insert keys them. The
            // shadow ServiceBomId column ties each line to its owner, and lines are added or
            // removed only through the owning record.
            lb.Property<int>("Id").ValueGeneratedOnAdd();
            lb.HasKey("Id");
            lb.Property(l => l.ConsumableId).IsRequired();
            lb.Property(l => l.Quantity).IsRequired();
        });

        builder.ConfigureByConvention();
    }
}
