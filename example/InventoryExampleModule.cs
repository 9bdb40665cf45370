/*
 * Plays the host program's part: an ABP application module on Autofac that loads the inventory module, with
 * what a host does around it: start the application, create the schema, and write or read rows in
 * a unit of work of their own.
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
    /// <summary>
    /// Starts the application of the given host module; the "Inventory" connection string and the
    /// settings come from the environment. Creates the schema when the database has none.
    /// </summary>
    public static async Task<IAbpApplicationWithInternalServiceProvider> StartAsync<TModule>()
        where TModule : IAbpModule
    {
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        var app = await AbpApplicationFactory.CreateAsync<TModule>(options => options.UseAutofac());
        await app.InitializeAsync();
        await InUnitOfWorkAsync(app.ServiceProvider, db => db.Database.EnsureCreatedAsync());
        return app;
    }

    public static Task InsertAsync(IServiceProvider services, params object[] entities)
    {
        return InUnitOfWorkAsync(services, db => db.AddRangeAsync(entities));
    }

    public static async Task<List<T>> ListAsync<T>(IServiceProvider services, Expression<Func<T, bool>> filter)
        where T : class
    {
        var rows = new List<T>();
        await InUnitOfWorkAsync(services, async db => rows = await db.Set<T>().AsNoTracking().Where(filter).ToListAsync());
        return rows;
    }

    private static async Task InUnitOfWorkAsync(IServiceProvider services, Func<InventoryDbContext, Task> action)
    {
        using var uow = services.GetRequiredService<IUnitOfWorkManager>().Begin(requiresNew: true);
        await action(await services.GetRequiredService<IDbContextProvider<InventoryDbContext>>().GetDbContextAsync());
        await uow.CompleteAsync();
    }
}
