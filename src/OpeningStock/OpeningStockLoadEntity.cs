/*
 * Header of an opening stock load at one branch. Status 0 is an open load.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.OpeningStock;

public class OpeningStockLoadEntity : AggregateRoot<Guid>, ISoftDelete
{
    public Guid BranchId { get; set; }
    public int Status { get; set; }
    public string? SourceFileName { get; set; }
    public string? ReversalReason { get; set; }
    public bool IsDeleted { get; set; }

    public OpeningStockLoadEntity(Guid id) : base(id)
    {
    }
}
