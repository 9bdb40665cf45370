/*
 * Events of stock consumed or its consumption reversed, with the cost per consumable.
 */
using System;
using System.Collections.Generic;

namespace Melteria.Inventory.DistributedEvents;

/// <summary>
/// In the example's tests CogsAmount equals the sum of the Lines' amounts, e.g. 22 + 1.5 = 23.5.
/// ReferenceId starts empty.
/// </summary>
public abstract class StockConsumptionEtoBase
{
    public Guid? TenantId { get; set; }
    public Guid OrderId { get; set; }
    public Guid BranchId { get; set; }
    public decimal CogsAmount { get; set; }
    public List<InventoryGlLineEto> Lines { get; set; } = new();
    public string ReferenceId { get; set; } = string.Empty;
}

public class StockConsumedEto : StockConsumptionEtoBase
{
    public Guid OrderServiceId { get; set; }
    public DateTime ConsumptionDate { get; set; }
}

public class StockConsumptionReversedEto : StockConsumptionEtoBase
{
    /// <summary>
    /// Null when a whole order is reversed and not one order service; the example's printer tells
    /// the two apart this way.
    /// </summary>
    public Guid? OrderServiceId { get; set; }
    public string? OriginalReferenceId { get; set; }
    public DateTime ReversalDate { get; set; }
}

public class InventoryGlLineEto
{
    public Guid ConsumableId { get; set; }
    /// <summary>
    /// Null for a consumable without a category.
    /// </summary>
    public Guid? CategoryId { get; set; }
    public decimal Amount { get; set; }
}
