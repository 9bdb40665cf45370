/*
 * Job 6: the opening stock lock needs a transaction, and holds a second transaction on the same
 * branch until the first ends.
 */
using Melteria.Inventory.OpeningStock;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Uow;
using Xunit;

namespace Melteria.Inventory.Tests;

public class OpeningStockLockTests
{
    [Fact]
    public async Task Lock_throws_without_a_transaction_and_serializes_two_on_one_branch()
    {
        var s = await TestHost.ServicesAsync();
        var branchLock = s.GetRequiredService<IOpeningStockBranchLock>();
        var uows = s.GetRequiredService<IUnitOfWorkManager>();
        var branch = Guid.NewGuid();
        using (uows.Begin(new AbpUnitOfWorkOptions(isTransactional: false), requiresNew: true))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => branchLock.LockBranchAsync(branch));
        }

        using var first = uows.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        await branchLock.LockBranchAsync(branch);
        var second = Task.Run(async () =>
        {
            using var uow = uows.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
            await branchLock.LockKeyAsync(branch.ToString());
            await uow.CompleteAsync();
        });
        await Task.Delay(500);
        Assert.False(second.IsCompleted);

        await first.CompleteAsync();
        await second.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
