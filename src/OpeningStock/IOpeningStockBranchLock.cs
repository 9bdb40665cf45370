/*
 * Serializes transactions on one branch, or on any text key, until the holder's transaction ends.
 */
using System;
using System.Threading.Tasks;

namespace Melteria.Inventory.OpeningStock;

public interface IOpeningStockBranchLock
{
    Task LockBranchAsync(Guid branchId);

    Task LockKeyAsync(string key);
}
