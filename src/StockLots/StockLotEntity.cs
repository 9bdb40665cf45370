/*
 * A lot of one consumable at one branch.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.StockLots;

public class StockLotEntity : AggregateRoot<Guid>
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    /// <summary>
    /// Quantity left in this lot; the example's tests see it fall as stock is consumed and come
    /// back on reversal, e.g. G-EARLY back to 5.
    /// </summary>
    public decimal OnHandQuantity { get; set; }
    public decimal UnitCost { get; set; }

    public StockLotEntity(Guid id) : base(id)
    {
    }
}
