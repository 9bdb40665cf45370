/*
 * Wires the inventory context into dependency injection once the shared EF Core module and the
 * domain module are loaded.
 */
using Melteria.Shared.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using Volo.Abp.Modularity;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Inventory.EntityFrameworkCore;

[DependsOn(
    typeof(sharedEntityFrameworkCoreModule),
     typeof(InventoryDomainModule),
    typeof(AbpEntityFrameworkCoreModule)
)]
public class InventoryEntityFrameworkCoreModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        base.PreConfigureServices(context);

        // This process-wide switch must be set before Npgsql is first used. It brings back the
        // older Npgsql DateTime handling, which does not reject non-UTC values for timestamp
        // columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<InventoryDbContext>(options =>
        {
            // Default repositories are also made for entities that are not aggregate roots.
            options.AddDefaultRepositories(includeAllEntities: true);
        });
    }
}
