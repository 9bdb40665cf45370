/*
 * Records and reverses stock movements for units of service through an EF Core context on
 * PostgreSQL. Every public method opens its own transactional unit of work and takes
 * transaction-scoped advisory locks on the order-service or order ids. It completes that unit of
 * work only on its success path. Decrements and manual issues both go through ConsumeFefoAsync,
 * which walks lots earliest-expiry first and lowers on-hand quantities with conditional SQL
 * updates, then adds Out movements and publishes a consumption event. Reversals mark Out movements
 * reversed, add AdjustmentIn movements and return quantity to the lots involved, then publish a
 * reversal event; both events carry per-consumable lines from BuildLinesAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Inventory.Consumables;
using Melteria.Inventory.DistributedEvents;
using Melteria.Inventory.ServiceBoms;
using Melteria.Inventory.StockLots;
using Melteria.Inventory.StockMovements;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Melteria.Inventory.Consumption;

/// <summary>
/// Writes the auto-decrement ledger when a unit of service is performed, and
/// compensating entries when it is revoked. Business lanes (EMR) call these
/// methods at the performed / revoked transition; the API is deliberately thin.
/// </summary>
public class StockConsumptionService : IStockConsumptionService, ITransientDependency
{
    /// <summary>
    /// Used only to reach the DbContext; every query below goes through db.Set on that context
    /// rather than through repository methods.
    /// </summary>
    private readonly IRepository<StockMovementEntity, Guid> _movementRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ISettingProvider _settingProvider;
    private readonly IDistributedEventBus _distributedEventBus;
    private readonly ICurrentTenant _currentTenant;
    private readonly IClock _clock;

    public StockConsumptionService(
        IRepository<StockMovementEntity, Guid> movementRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IGuidGenerator guidGenerator,
        ISettingProvider settingProvider,
        IDistributedEventBus distributedEventBus,
        ICurrentTenant currentTenant,
        IClock clock)
    {
        _movementRepository = movementRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _guidGenerator = guidGenerator;
        _settingProvider = settingProvider;
        _distributedEventBus = distributedEventBus;
        _currentTenant = currentTenant;
        _clock = clock;
    }

    public async Task DecrementAsync(Guid orderServiceId, Guid orderId, Guid serviceId, Guid branchId)
    {
        // requiresNew gives this call its own transaction, so it commits or rolls back apart from
        // any unit of work the caller has open, and the advisory lock taken next lives exactly as
        // long as this transaction.
        using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        var db = await _movementRepository.GetDbContextAsync();

        // Serialize concurrent decrements for the same unit of service:
        // the idempotency check and the lot decrement must run under one lock.
        await AdvisoryLockAsync(db, orderServiceId);

        // Idempotency: at most one live auto-decrement per unit of service.
        var alreadyDecremented = await db.Set<StockMovementEntity>()
            .AnyAsync(m => m.OrderServiceId == orderServiceId
                           && m.IsAutoDecrement
                           && m.Type == StockMovementType.Out
                           && m.Status == StockMovementStatus.Active);
        // An Active auto-decrement Out for this unit of service already exists, so a repeated call
        // writes nothing; once ReverseByOrderServiceAsync or ReverseByOrderAsync marks those
        // movements reversed, a later call decrements again.
        if (alreadyDecremented)
        {
            return;
        }

        var bom = await db.Set<ServiceBomEntity>().AsNoTracking()
            .FirstOrDefaultAsync(b => b.ServiceId == serviceId && b.BranchId == branchId);
        // Falls back to the BOM with no branch only when no branch-specific BOM exists; a branch
        // BOM with zero lines is still chosen and leads to an early return below.
        bom ??= await db.Set<ServiceBomEntity>().AsNoTracking()
            .FirstOrDefaultAsync(b => b.ServiceId == serviceId && b.BranchId == null);
        if (bom == null || bom.Lines.Count == 0)
        {
            return; // no BOM -> nothing to decrement
        }

        // The costing method is read once for the whole run; under Weighted-Average
        // each consumable is costed at the average across its lots.
        var costingMethodRaw = await _settingProvider.GetOrNullAsync("GeneralLedger.InventoryCostingMethod");
        // Any other setting value, including null, means each movement is costed at its own lot's
        // unit cost.
        var weightedAverage = string.Equals(costingMethodRaw, "WeightedAverage", StringComparison.OrdinalIgnoreCase);

        var movements = new List<StockMovementEntity>();
        // BOM lines are not merged by consumable, so two lines for the same consumable each run
        // their own FEFO pass against the lots left by the previous one.
        foreach (var line in bom.Lines)
        {
            if (line.Quantity <= 0)
            {
                continue; // tracking-only line
            }

            await ConsumeFefoAsync(
                db, movements, branchId, line.ConsumableId, line.Quantity, orderServiceId, orderId,
                weightedAverage: weightedAverage, isAutoDecrement: true,
                reason: "Auto-decrement on performed", shortfallReason: "Auto-decrement shortfall (no lot)");
        }

        // If every line was skipped or nothing could be built, no movement is added and no event
        // is published, but the unit of work still completes.
        await AddAndPublishConsumptionAsync(db, movements, orderServiceId, orderId, branchId);
        await uow.CompleteAsync();
    }

    /// <summary>
    /// Returns true only when the movement was found and reversed; the lock uses the order-service
    /// id, the same key DecrementAsync and IssueForOrderServiceAsync lock on.
    /// </summary>
    public async Task<bool> ReverseManualMovementAsync(Guid orderServiceId, Guid movementId)
    {
        using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        var db = await _movementRepository.GetDbContextAsync();
        await AdvisoryLockAsync(db, orderServiceId);

        // Narrow: only a live, manual (non auto-decrement) Out movement belonging to
        // this exact unit of service. Anything else returns false for the caller to guard against.
        var movement = await db.Set<StockMovementEntity>()
            .FirstOrDefaultAsync(m => m.Id == movementId
                                      && m.OrderServiceId == orderServiceId
                                      && !m.IsAutoDecrement
                                      && m.Type == StockMovementType.Out
                                      && m.Status == StockMovementStatus.Active);
        if (movement == null)
        {
            // Returns before CompleteAsync, so the transaction is not committed; nothing has been
            // written at this point.
            return false;
        }

        var actives = new List<StockMovementEntity> { movement };
        await ReverseMovementsAsync(db, actives);
        await PublishConsumptionReversedAsync(
            actives,
            orderServiceId,
            orderId: movement.OrderId ?? Guid.Empty,
            referenceId: $"INV-CONS-REV-{movement.Id:N}",
            originalReferenceId: null);
        await uow.CompleteAsync();
        return true;
    }

    /// <summary>
    /// Callers pass the movements built by ConsumeFefoAsync; they are added to the context here and
    /// saved when the caller's unit of work completes.
    /// </summary>
    private async Task AddAndPublishConsumptionAsync(
        DbContext db,
        List<StockMovementEntity> movements,
        Guid orderServiceId,
        Guid orderId,
        Guid branchId)
    {
        if (movements.Count == 0)
        {
            return;
        }

        await db.Set<StockMovementEntity>().AddRangeAsync(movements);
        // Movements without a cost value count as zero, e.g. costs 4.5, null and 1.25 give a
        // cost-of-goods amount of 5.75.
        var cogsAmount = movements.Sum(m => m.CostValue ?? 0m);
        var consumptionLines = await BuildLinesAsync(db, movements);
        await _distributedEventBus.PublishAsync(new StockConsumedEto
        {
            TenantId = _currentTenant.Id,
            OrderServiceId = orderServiceId,
            OrderId = orderId,
            BranchId = branchId,
            CogsAmount = cogsAmount,
            Lines = consumptionLines,
            ReferenceId = $"INV-CONS-{movements.Min(m => m.Id):N}",
            ConsumptionDate = _clock.Now
        });
    }

    public async Task ReverseByOrderServiceAsync(Guid orderServiceId)
    {
        using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        var db = await _movementRepository.GetDbContextAsync();
        await AdvisoryLockAsync(db, orderServiceId);

        // Queried with tracking, so the MarkReversed calls in ReverseMovementsAsync are saved when
        // the unit of work completes.
        var actives = await db.Set<StockMovementEntity>()
            .Where(m => m.OrderServiceId == orderServiceId
                        && m.IsAutoDecrement
                        && m.Type == StockMovementType.Out
                        && m.Status == StockMovementStatus.Active)
            .ToListAsync();

        if (actives.Count == 0)
        {
            return;
        }

        await ReverseMovementsAsync(db, actives);
        await PublishConsumptionReversedAsync(
            actives,
            orderServiceId,
            orderId: actives[0].OrderId ?? Guid.Empty,
            referenceId: $"INV-CONS-REV-{actives[0].Id:N}",
            originalReferenceId: $"INV-CONS-{actives.Min(m => m.Id):N}");
        await uow.CompleteAsync();
    }

    public async Task ReverseByOrderAsync(Guid orderId)
    {
        using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        var db = await _movementRepository.GetDbContextAsync();
        // This path locks on the order id, then on its auto movements' order-service ids,
        // and it matches movements by OrderId across all of the order's units of service.
        await AdvisoryLockAsync(db, orderId);
        foreach (var orderServiceId in await db.Set<StockMovementEntity>()
            .Where(m => m.OrderId == orderId && m.IsAutoDecrement)
            .Select(m => m.OrderServiceId!.Value).Distinct().ToListAsync())
        {
            await AdvisoryLockAsync(db, orderServiceId);
        }

        // Aggregate reversal: revoking the Order voids every per-service decrement
        // it produced, without enumerating its OrderServices (keeps the interface
        // free of OrderManagement types while still complete).
        var actives = await db.Set<StockMovementEntity>()
            .Where(m => m.OrderId == orderId
                        && m.IsAutoDecrement
                        && m.Type == StockMovementType.Out
                        && m.Status == StockMovementStatus.Active)
            .ToListAsync();

        if (actives.Count == 0)
        {
            return;
        }

        await ReverseMovementsAsync(db, actives);
        await PublishConsumptionReversedAsync(
            actives,
            orderServiceId: null,
            orderId: orderId,
            referenceId: $"INV-CONS-REV-{actives[0].Id:N}",
            originalReferenceId: null);
        await uow.CompleteAsync();
    }

    /// <summary>
    /// Every caller passes a non-empty list, so reading actives[0] for the branch is in range; the
    /// branch of the first movement stands for the whole event.
    /// </summary>
    private async Task PublishConsumptionReversedAsync(
        List<StockMovementEntity> actives,
        Guid? orderServiceId,
        Guid orderId,
        string referenceId,
        string? originalReferenceId)
    {
        var cogsAmount = actives.Sum(m => m.CostValue ?? 0m);
        // Fetches the DbContext again from the repository rather than taking it as a parameter
        // like the other helpers.
        var reversalLines = await BuildLinesAsync(await _movementRepository.GetDbContextAsync(), actives);
        await _distributedEventBus.PublishAsync(new StockConsumptionReversedEto
        {
            TenantId = _currentTenant.Id,
            OrderServiceId = orderServiceId,
            OrderId = orderId,
            BranchId = actives[0].BranchId,
            CogsAmount = cogsAmount,
            Lines = reversalLines,
            ReferenceId = referenceId,
            OriginalReferenceId = originalReferenceId,
            ReversalDate = _clock.Now
        });
    }

    /// <summary>
    /// Journal line shape for stock consumption.
    /// Amounts are aggregated by consumable together with its category;
    /// lines without an amount are dropped.
    /// </summary>
    private async Task<List<InventoryGlLineEto>> BuildLinesAsync(
        DbContext db,
        List<StockMovementEntity> movements)
    {
        // Category ids are loaded in one query for the distinct consumables; a consumable missing
        // from that table yields a line with a null CategoryId.
        var consumableIds = movements.Select(m => m.ConsumableId).Distinct().ToList();
        var categories = await db.Set<ConsumableEntity>()
            .Where(c => consumableIds.Contains(c.Id))
            .Select(c => new { c.Id, c.CategoryId })
            .ToListAsync();

        // Example: two movements for one consumable costing 2.5 and 1.5 become a single line of
        // 4.0, while a consumable whose costs sum to zero gets no line at all.
        return movements
            .GroupBy(m => m.ConsumableId)
            .Select(g => new InventoryGlLineEto
            {
                ConsumableId = g.Key,
                CategoryId = categories.FirstOrDefault(c => c.Id == g.Key)?.CategoryId,
                Amount = g.Sum(m => m.CostValue ?? 0m)
            })
            .Where(line => line.Amount > 0)
            .ToList();
    }

    /// <summary>
    /// Returns the quantity it could not take from any lot, or zero when it took all of it; when
    /// shortfallReason is given, that remainder is also written as a lot-less movement.
    /// </summary>
    private async Task<decimal> ConsumeFefoAsync(
        DbContext db,
        List<StockMovementEntity> movements,
        Guid branchId,
        Guid consumableId,
        decimal quantity,
        Guid orderServiceId,
        Guid orderId,
        bool weightedAverage,
        bool isAutoDecrement,
        string reason,
        string? shortfallReason)
    {
        var remaining = quantity;

        // The lot list is an untracked snapshot; its on-hand figures can be stale by the time each
        // lot is decremented, which TryConsumeLotAsync handles.
        var lots = await db.Set<StockLotEntity>().AsNoTracking()
            .Where(l => l.BranchId == branchId
                        && l.ConsumableId == consumableId
                        && l.OnHandQuantity > 0)
            .OrderBy(l => l.ExpiryDate)
            .ThenBy(l => l.Id)
            .Select(l => new { l.Id, l.OnHandQuantity, l.UnitCost })
            .ToListAsync();

        var totalOnHand = lots.Sum(l => l.OnHandQuantity);
        // Example: lots of 10 at cost 2 and 30 at cost 4 give (20 + 120) / 40 = 3.5 as the
        // weighted-average unit cost; with no lots it is zero.
        var avgCost = totalOnHand > 0 ? lots.Sum(l => l.OnHandQuantity * l.UnitCost) / totalOnHand : 0m;
        // The earliest-expiring lot's cost prices any shortfall under per-lot costing; zero when
        // the branch has no lots with stock.
        var fallbackLotCost = lots.Count > 0 ? lots[0].UnitCost : 0m;

        foreach (var lot in lots)
        {
            if (remaining <= 0)
            {
                break;
            }

            var take = Math.Min(remaining, lot.OnHandQuantity);
            // May take less than asked, or nothing, if another transaction lowered the lot since
            // the snapshot; a zero result moves on to the next lot.
            var consumed = await TryConsumeLotAsync(db, lot.Id, take);
            if (consumed <= 0)
            {
                continue;
            }

            remaining -= consumed;
            var unitCost = weightedAverage ? avgCost : lot.UnitCost;
            movements.Add(BuildMovement(
                StockMovementType.Out, consumableId, lot.Id, branchId, consumed, orderServiceId, orderId, reason,
                unitCost: unitCost, costValue: decimal.Round(consumed * unitCost, 5),
                isAutoDecrement: isAutoDecrement));
        }

        // The shortfall movement has no lot, so reversing it later returns nothing to any lot but
        // still reverses its cost.
        if (remaining > 0 && shortfallReason is not null)
        {
            var unitCost = weightedAverage ? avgCost : fallbackLotCost;
            movements.Add(BuildMovement(
                StockMovementType.Out, consumableId, null, branchId, remaining,
                orderServiceId, orderId, shortfallReason,
                unitCost: unitCost, costValue: decimal.Round(remaining * unitCost, 5),
                isAutoDecrement: isAutoDecrement));
        }

        return remaining > 0 ? remaining : 0m;
    }

    /// <summary>
    /// Issue units from the given consumables once the caller's policy check allows it.
    /// The issue is all-or-nothing: any shortfall returns InsufficientStock and no
    /// movement is written.
    /// </summary>
    public async Task<StockIssueResult> IssueForOrderServiceAsync(
        Guid orderServiceId,
        Guid orderId,
        Guid branchId,
        IReadOnlyList<StockIssueLine> lines,
        Func<Task<bool>> canIssue)
    {
        // The lock is held before canIssue runs, so the policy check and the issue see the same
        // state for this unit of service.
        using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(isTransactional: true), requiresNew: true);
        var db = await _movementRepository.GetDbContextAsync();
        await AdvisoryLockAsync(db, orderServiceId);

        // The caller resolves the branch policy (it owns the enum); proceed or fail fast.
        if (!await canIssue())
        {
            // Blocked carries an empty shortfall list and writes nothing.
            return new StockIssueResult(StockIssueOutcome.Blocked, new List<StockIssueShortfall>());
        }

        // Aggregate quantity per consumable (duplicate lines must not consume a lot twice).
        var requests = lines.Where(l => l.Qty > 0)
            .GroupBy(l => l.ConsumableId)
            .Select(g => new { ConsumableId = g.Key, Qty = g.Sum(l => l.Qty) })
            .ToList();

        var requestedIds = requests.Select(r => r.ConsumableId).ToList();
        var available = await db.Set<StockLotEntity>().AsNoTracking()
            .Where(l => l.BranchId == branchId && requestedIds.Contains(l.ConsumableId) && l.OnHandQuantity > 0)
            .GroupBy(l => l.ConsumableId)
            .Select(g => new { ConsumableId = g.Key, Qty = g.Sum(l => l.OnHandQuantity) })
            .ToListAsync();

        // Every requested consumable whose total on-hand in the branch is below the request is
        // listed, with zero available when it has no lots with stock.
        var shortfalls = requests
            .Select(r => new StockIssueShortfall(
                r.ConsumableId,
                r.Qty,
                available.FirstOrDefault(a => a.ConsumableId == r.ConsumableId)?.Qty ?? 0m))
            .Where(s => s.Requested > s.Available)
            .ToList();

        if (shortfalls.Count > 0)
        {
            return new StockIssueResult(StockIssueOutcome.InsufficientStock, shortfalls);
        }

        // Read with the same setting name and comparison as DecrementAsync, so both paths cost
        // alike.
        var costingMethodRaw = await _settingProvider.GetOrNullAsync("GeneralLedger.InventoryCostingMethod");
        var weightedAverage = string.Equals(costingMethodRaw, "WeightedAverage", StringComparison.OrdinalIgnoreCase);

        var movements = new List<StockMovementEntity>();
        foreach (var request in requests)
        {
            // With no shortfall reason, the returned value is the unfilled remainder and no
            // lot-less movement is written.
            var consumed = await ConsumeFefoAsync(
                db, movements, branchId, request.ConsumableId, request.Qty, orderServiceId, orderId,
                weightedAverage: weightedAverage, isAutoDecrement: false,
                reason: "Manual consumption on exam", shortfallReason: null);

            // A positive remainder means lots were drained by another transaction after the
            // availability check; the shortfall reports the quantity actually taken as available,
            // and returning before CompleteAsync leaves the lot decrements uncommitted.
            if (consumed > 0)
            {
                return new StockIssueResult(StockIssueOutcome.InsufficientStock, new List<StockIssueShortfall>
                {
                    new StockIssueShortfall(request.ConsumableId, request.Qty, request.Qty - consumed)
                });
            }
        }

        await AddAndPublishConsumptionAsync(db, movements, orderServiceId, orderId, branchId);
        await uow.CompleteAsync();
        return new StockIssueResult(StockIssueOutcome.Success, new List<StockIssueShortfall>());
    }

    /// <summary>
    /// Lot quantities are restored with direct SQL updates that run at once, while the new reversal
    /// movements and the reversed flags are saved only when the caller completes the unit of work.
    /// </summary>
    private async Task ReverseMovementsAsync(DbContext db, List<StockMovementEntity> actives)
    {
        var reversals = new List<StockMovementEntity>();

        foreach (var original in actives)
        {
            // Only movements tied to a lot put quantity back; lot-less shortfall movements just
            // get a reversal record.
            if (original.LotId is Guid lotId)
            {
                var qty = original.Qty;
                await db.Set<StockLotEntity>()
                    .IgnoreQueryFilters()
                    .Where(l => l.Id == lotId)
                    .ExecuteUpdateAsync(s => s.SetProperty(l => l.OnHandQuantity, l => l.OnHandQuantity + qty));
            }

            // The reversal copies quantity, cost and the auto-decrement flag; as an AdjustmentIn
            // it never matches the Out filters the reversal queries use, so it cannot itself be
            // reversed by them.
            var reversal = BuildMovement(
                StockMovementType.AdjustmentIn, original.ConsumableId, original.LotId,
                original.BranchId, original.Qty, original.OrderServiceId, original.OrderId,
                reason: "Auto-reversal",
                unitCost: original.UnitCost, costValue: original.CostValue,
                isAutoDecrement: original.IsAutoDecrement);
            reversals.Add(reversal);

            original.MarkReversed(reversal.Id);
        }

        await db.Set<StockMovementEntity>().AddRangeAsync(reversals);
    }

    /// <summary>
    /// The lock is released when the transaction commits or rolls back; GUIDs that hash to the same
    /// 64-bit value simply serialize with each other.
    /// </summary>
    private static async Task AdvisoryLockAsync(DbContext db, Guid key)
    {
        // Transaction-scoped advisory lock keyed by a stable 64-bit hash of the GUID.
        await db.Database.ExecuteSqlRawAsync(
            "SELECT pg_advisory_xact_lock(hashtextextended({0}, 0))", key.ToString());
    }

    /// <summary>
    /// Each movement gets a fresh GUID and starts Active; isAutoDecrement defaults to true when a
    /// caller leaves it out.
    /// </summary>
    private StockMovementEntity BuildMovement(
        StockMovementType type, Guid consumableId, Guid? lotId, Guid branchId, decimal qty,
        Guid? orderServiceId, Guid? orderId, string reason, decimal? unitCost = null, decimal? costValue = null,
        bool isAutoDecrement = true)
    {
        return StockMovementEntity.Create(new Args.StockMovements.CreateStockMovementArgs
        {
            Id = _guidGenerator.Create(),
            ConsumableId = consumableId,
            LotId = lotId,
            BranchId = branchId,
            Type = type,
            Qty = qty,
            Reason = reason,
            OrderServiceId = orderServiceId,
            OrderId = orderId,
            IsAutoDecrement = isAutoDecrement,
            Status = StockMovementStatus.Active,
            UnitCost = unitCost,
            CostValue = costValue
        });
    }

    private static async Task<decimal> TryConsumeLotAsync(DbContext db, Guid lotId, decimal want)
    {
        // At most two conditional updates: the first asks for the full amount and the second for
        // whatever the lot holds after a re-read.
        for (var attempt = 0; attempt < 2 && want > 0; attempt++)
        {
            var affected = await db.Set<StockLotEntity>()
                .Where(l => l.Id == lotId && l.OnHandQuantity >= want)
                .ExecuteUpdateAsync(s => s.SetProperty(l => l.OnHandQuantity, l => l.OnHandQuantity - want));

            if (affected > 0)
            {
                return want;
            }

            var onHand = await db.Set<StockLotEntity>()
                .Where(l => l.Id == lotId)
                .Select(l => l.OnHandQuantity)
                .FirstOrDefaultAsync();

            // A lot that is empty, or that no longer exists (the read returns the default zero),
            // yields nothing.
            if (onHand <= 0)
            {
                return 0m;
            }

            // Example: want 5 but the lot now holds 3, so the second attempt asks for 3 and
            // returns 3 if no one else took them first; if that update also fails, the method
            // returns zero.
            want = Math.Min(want, onHand);
        }

        return 0m;
    }
}
