/*
 * A stock count at one branch, with a line per consumable counted.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.StockCounts;

public class StockCountEntity : AggregateRoot<Guid>
{
    public Guid BranchId { get; set; }
    public int Status { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Lines start as an empty list.
    /// </summary>
    public List<StockCountLine> Lines { get; set; } = new();

    public StockCountEntity(Guid id) : base(id)
    {
    }
}

public class StockCountLine
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    /// <summary>
    /// Each line keeps the system quantity beside the counted one, e.g. 4.5 against 4 in the store
    /// test; both are decimals, so fractions are kept.
    /// </summary>
    public decimal SystemQtySnapshot { get; set; }
    public decimal CountedQty { get; set; }
}
