/*
 * A branch that holds stock.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.BranchStock;

/// <summary>
/// Holds only the branch id and an optional display name; quantities are held on lots.
/// </summary>
public class BranchStockEntity : AggregateRoot<Guid>
{
    public Guid BranchId { get; set; }
    public string? BranchName { get; set; }

    public BranchStockEntity(Guid id) : base(id)
    {
    }
}
