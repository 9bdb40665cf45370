/*
 * The values StockMovementEntity.Create builds a movement from.
 */
using System;
using Melteria.Inventory.StockMovements;

namespace Melteria.Inventory.Args.StockMovements;

/// <summary>
/// Carries every value Create copies onto a movement; the transfer group, opening load and
/// reversing movement have no field here, so a created movement starts with those null. Id is taken
/// as given, not generated.
/// </summary>
public class CreateStockMovementArgs
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public Guid? LotId { get; set; }
    public Guid BranchId { get; set; }
    public StockMovementType Type { get; set; }
    public decimal Qty { get; set; }
    public string? Reason { get; set; }
    public Guid? OrderServiceId { get; set; }
    public Guid? OrderId { get; set; }
    public bool IsAutoDecrement { get; set; }
    public StockMovementStatus Status { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? CostValue { get; set; }
}
