/*
 * A movement of stock in or out of a branch, from a lot or, for a shortfall, from none.
 */
using System;
using Melteria.Inventory.Args.StockMovements;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.StockMovements;

/// <summary>
/// Every property has a private setter, so outside code changes a movement only through Create and
/// MarkReversed.
/// </summary>
public class StockMovementEntity : AggregateRoot<Guid>
{
    public Guid ConsumableId { get; private set; }
    /// <summary>
    /// Null when the movement took stock that no lot had; the tests expect such a movement still to
    /// carry a unit cost, e.g. U3's gauze at 3.
    /// </summary>
    public Guid? LotId { get; private set; }
    public Guid BranchId { get; private set; }
    public StockMovementType Type { get; private set; }
    public decimal Qty { get; private set; }
    public string? Reason { get; private set; }
    public Guid? OrderServiceId { get; private set; }
    public Guid? OrderId { get; private set; }
    public Guid? TransferGroupId { get; private set; }
    public Guid? OpeningLoadId { get; private set; }
    public bool IsAutoDecrement { get; private set; }
    public StockMovementStatus Status { get; private set; }
    public decimal? UnitCost { get; private set; }
    public decimal? CostValue { get; private set; }
    public Guid? ReversedByMovementId { get; private set; }

    /// <summary>
    /// Nothing here checks the values, so a zero or negative Qty is stored as given.
    /// </summary>
    public static StockMovementEntity Create(CreateStockMovementArgs args)
    {
        return new StockMovementEntity
        {
            Id = args.Id,
            ConsumableId = args.ConsumableId,
            LotId = args.LotId,
            BranchId = args.BranchId,
            Type = args.Type,
            Qty = args.Qty,
            Reason = args.Reason,
            OrderServiceId = args.OrderServiceId,
            OrderId = args.OrderId,
            IsAutoDecrement = args.IsAutoDecrement,
            Status = args.Status,
            UnitCost = args.UnitCost,
            CostValue = args.CostValue
        };
    }

    /// <summary>
    /// Does not look at the current status, so a second call overwrites the recorded reversing
    /// movement.
    /// </summary>
    public void MarkReversed(Guid reversalId)
    {
        Status = StockMovementStatus.Reversed;
        ReversedByMovementId = reversalId;
    }
}

public enum StockMovementType
{
    Out,
    AdjustmentIn
}

public enum StockMovementStatus
{
    Active,
    Reversed
}
