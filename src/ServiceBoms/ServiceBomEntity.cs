/*
 * The bill of materials of a service, for one branch or, with none, for every branch.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.ServiceBoms;

public class ServiceBomEntity : AggregateRoot<Guid>
{
    public Guid ServiceId { get; set; }
    public Guid? BranchId { get; set; }
    public List<BomLine> Lines { get; set; } = new();

    public ServiceBomEntity(Guid id) : base(id)
    {
    }
}

public class BomLine
{
    public Guid ConsumableId { get; set; }
    public decimal Quantity { get; set; }
}
