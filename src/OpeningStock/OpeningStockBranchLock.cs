/*
 * Serializes concurrent opening stock loads for one branch, or for any text key, using PostgreSQL
 * transaction-scoped advisory locks. Both public methods get the database context through the
 * movement repository and require an open transaction. They then hash the text to a 64-bit lock
 * number and block until they hold it. The lock is released when that transaction commits or rolls
 * back.
 */
using System;
using System.Threading.Tasks;
using Melteria.Inventory.EntityFrameworkCore;
using Melteria.Inventory.StockMovements;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Inventory.OpeningStock;

public class OpeningStockBranchLock : IOpeningStockBranchLock, ITransientDependency
{
    private readonly IRepository<StockMovementEntity, Guid> _movementRepository;

    public OpeningStockBranchLock(IRepository<StockMovementEntity, Guid> movementRepository)
    {
        _movementRepository = movementRepository;
    }

    public async Task LockBranchAsync(Guid branchId)
    {
        var db = await _movementRepository.GetDbContextAsync();
        EnsureTransactional(db);
        // The id is hashed as its string form, so LockKeyAsync(id.ToString()) waits on the same
        // lock as LockBranchAsync(id).
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtextextended({0}, 0))", branchId.ToString());
    }

    public async Task LockKeyAsync(string key)
    {
        var db = await _movementRepository.GetDbContextAsync();
        EnsureTransactional(db);
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtextextended({0}, 0))", key);
    }

    /// <summary>
    /// Without a transaction each statement commits alone, so an xact lock would be released as
    /// soon as it was taken.
    /// </summary>
    private static void EnsureTransactional(DbContext db)
    {
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("An opening stock lock requires a transactional unit of work.");
    }
}
