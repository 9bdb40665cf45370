/*
 * A consumable item of stock.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.Consumables;

public class ConsumableEntity : AggregateRoot<Guid>
{
    public string Sku { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    /// <summary>
    /// The link to ConsumableCategoryEntity by id; the example sets it on gauze only.
    /// UnitsPerPurchaseUnit below is 0 unless set.
    /// </summary>
    public Guid? CategoryId { get; set; }
    public string UoM { get; set; } = string.Empty;
    public string DispensingUnit { get; set; } = string.Empty;
    public decimal UnitsPerPurchaseUnit { get; set; }

    public ConsumableEntity(Guid id) : base(id)
    {
    }
}
