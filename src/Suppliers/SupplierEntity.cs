/*
 * A tenant's supplier, with its contact and tax details and attached files.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace Melteria.Inventory.Suppliers;

/// <summary>
/// As IMultiTenant and ISoftDelete, ABP filters out other tenants' and soft-deleted suppliers by
/// default, and a delete sets IsDeleted instead of removing the row; the store test expects a code
/// to be unique among live suppliers of one tenant, and separately among the host's.
/// </summary>
public class SupplierEntity : AggregateRoot<Guid>, IMultiTenant, ISoftDelete
{
    public Guid? TenantId { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? PaymentTerms { get; set; }
    public string? TaxId { get; set; }
    /// <summary>
    /// A nullable percentage, e.g. 7.5 in the store test.
    /// </summary>
    public decimal? WhtPercent { get; set; }
    public PaymentMethod? PreferredPaymentMethod { get; set; }
    public bool IsDeleted { get; set; }
    public List<SupplierAttachedFileValueObject> Attachments { get; set; } = new();

    public SupplierEntity(Guid id) : base(id)
    {
    }
}

/// <summary>
/// Backed by short, so Cash, BankTransfer and Cheque are stored as 0, 1 and 2.
/// </summary>
public enum PaymentMethod : short
{
    Cash,
    BankTransfer,
    Cheque
}

public class SupplierAttachedFileValueObject
{
    public Guid FileId { get; set; }
    public string? FileName { get; set; }
}
