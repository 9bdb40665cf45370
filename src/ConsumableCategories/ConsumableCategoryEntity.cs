/*
 * A tenant's category of consumables.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Inventory.ConsumableCategories;

/// <summary>
/// As IMultiTenant, ABP's tenant filter shows each tenant only its own categories, and a null
/// TenantId belongs to the host. Code and Name start as empty strings.
/// </summary>
public class ConsumableCategoryEntity : AggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public ConsumableCategoryEntity(Guid id) : base(id)
    {
    }
}
