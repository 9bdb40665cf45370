/*
 * A purchase order from a supplier, with its lines, files and approvals.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Entities;

namespace Melteria.Inventory.PurchaseOrders;

/// <summary>
/// Lines, attachments and approvals start as empty lists, and the store test saves one of each and
/// expects the order to read back equal.
/// </summary>
public class PurchaseOrderEntity : AggregateRoot<Guid>
{
    public Guid BranchId { get; set; }
    public Guid SupplierId { get; set; }
    public int Status { get; set; }
    public string? Notes { get; set; }
    public string? LastRejectionReason { get; set; }
    public List<PurchaseOrderLine> Lines { get; set; } = new();
    public List<PurchaseOrderAttachedFileValueObject> Attachments { get; set; } = new();
    public List<PurchaseOrderApprovalValueObject> Approvals { get; set; } = new();

    public PurchaseOrderEntity(Guid id) : base(id)
    {
    }
}

public class PurchaseOrderLine
{
    public Guid Id { get; set; }
    public Guid ConsumableId { get; set; }
    public decimal OrderedQty { get; set; }
    /// <summary>
    /// Received quantity is kept apart from the ordered quantity and starts at 0.
    /// </summary>
    public decimal ReceivedQty { get; set; }
    /// <summary>
    /// A decimal cost per unit, e.g. 1.2 in the store test.
    /// </summary>
    public decimal UnitCost { get; set; }
}

public class PurchaseOrderAttachedFileValueObject
{
    /// <summary>
    /// A file reference by id with an optional name; the supplier's attachment class has the same
    /// shape.
    /// </summary>
    public Guid FileId { get; set; }
    public string? FileName { get; set; }
}

public class PurchaseOrderApprovalValueObject
{
    public Guid ApproverUserId { get; set; }
    public DateTime ApprovedAtUtc { get; set; }
}
