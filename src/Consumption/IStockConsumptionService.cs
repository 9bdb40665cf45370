/*
 * Turns a performed unit of service into stock consumption, issues stock by hand, and reverses.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Melteria.Inventory.Consumption;

public interface IStockConsumptionService
{
    /// <summary>
    /// The example's tests expect one call to take the service's BOM from the branch's lots, and a
    /// repeat for the same order service to take nothing more.
    /// </summary>
    Task DecrementAsync(Guid orderServiceId, Guid orderId, Guid serviceId, Guid branchId);

    /// <summary>
    /// The tests expect true for the first reversal of a manual movement and false on a repeat.
    /// </summary>
    Task<bool> ReverseManualMovementAsync(Guid orderServiceId, Guid movementId);

    Task ReverseByOrderServiceAsync(Guid orderServiceId);

    Task ReverseByOrderAsync(Guid orderId);

    /// <summary>
    /// canIssue is awaited as a gate, and false gives Blocked; on InsufficientStock the tests
    /// expect no line of the issue to be taken.
    /// </summary>
    Task<StockIssueResult> IssueForOrderServiceAsync(
        Guid orderServiceId, Guid orderId, Guid branchId, IReadOnlyList<StockIssueLine> lines, Func<Task<bool>> canIssue);
}

public record StockIssueLine(Guid ConsumableId, decimal Qty);

public record StockIssueShortfall(Guid ConsumableId, decimal Requested, decimal Available);

public record StockIssueResult(StockIssueOutcome Outcome, List<StockIssueShortfall> Shortfalls);

public enum StockIssueOutcome
{
    Success,
    Blocked,
    InsufficientStock
}
