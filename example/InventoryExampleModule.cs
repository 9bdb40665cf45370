/*
 * Plays the host program: an ABP module on Autofac that loads the inventory module, starts the
 * application, creates the schema, and writes or reads rows in a unit of work of their own.
 */
using System.Linq.Expressions;
using Melteria.Inventory.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Autofac;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Melteria.Inventory.Example;

[DependsOn(typeof(InventoryEntityFrameworkCoreModule), typeof(AbpAutofacModule))]
public class InventoryExampleModule : AbpModule
{
    // The "Inventory" connection string and the settings come from the environment.
    public static async Task<IAbpApplicationWithInternalServiceProvider> StartAsync()
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        var app = await AbpApplicationFactory.CreateAsync<InventoryExampleModule>(options => options.UseAutofac());
        await app.InitializeAsync();
        await InUnitOfWorkAsync(app.ServiceProvider, db => db.Database.EnsureCreatedAsync());
        return app;
    }

    public static Task InsertAsync(IServiceProvider services, params object[] rows) =>
        InUnitOfWorkAsync(services, db => db.AddRangeAsync(rows));

    public static async Task<List<T>> ListAsync<T>(IServiceProvider services, Expression<Func<T, bool>> filter)
        where T : class
    {
        var rows = new List<T>();
        await InUnitOfWorkAsync(services, async db => rows = await db.Set<T>().AsNoTracking().Where(filter).ToListAsync());
        return rows;
    }

    public static async Task InUnitOfWorkAsync(IServiceProvider services, Func<InventoryDbContext, Task> action)
    {
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        await action(await services.GetRequiredService<IDbContextProvider<InventoryDbContext>>().GetDbContextAsync());
        await uow.CompleteAsync();
    }
}
