/*
 * Serializes transactions on one branch or key.
 */
using System;
using System.Threading.Tasks;

namespace Melteria.Inventory.OpeningStock;

public interface IOpeningStockBranchLock
{
    Task LockBranchAsync(Guid branchId);

    Task LockKeyAsync(string key);
}
