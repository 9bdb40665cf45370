/*
 * A consumable in one branch's catalog.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.BranchConsumables;

/// <summary>
/// Pairs a branch id with a consumable id and holds nothing else, not even a quantity.
/// </summary>
public class BranchConsumableEntity : AggregateRoot<Guid>
{
    public Guid BranchId { get; set; }
    public Guid ConsumableId { get; set; }

    public BranchConsumableEntity(Guid id) : base(id)
    {
    }
}
