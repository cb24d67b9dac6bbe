/*
 * Keeps a database list of orders placed on fitting, scoped to the current user's office and to
 * training mode. Each row is either an ordinary inspection fitting or one waiting for
 * cash-on-delivery payment (PendingCodPayment). Every public method first resolves the office
 * through ResolveContextAsync, then opens its own short-lived context from the factory and finds
 * rows by order number, office UUID and training flag. Pending-payment rows are spared the rule-
 * and status-driven removals in AddAsync, UpdateMetadataAsync and GetAllAsync, and RemoveAsync
 * skips them unless the caller opts in. Every removal is logged as remove_from_fitting.
 */
namespace QualaTec.Infrastructure.Db.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

public sealed class FittingOrderService : IFittingOrderService
{
    /// <summary>
    /// Each operation creates and disposes its own context, so no tracked entities carry over
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<QualaTecDbContext> _dbContextFactory;
    private readonly IEk5AuthService _auth;
    private readonly IActionLogService _actionLog;
    /// <summary>
    /// IsTraining is part of every lookup and filter, so training rows and real rows never see each
    /// other.
    /// </summary>
    private readonly ITrainingModeContext _trainingMode;

    public FittingOrderService(
        IDbContextFactory<QualaTecDbContext> dbContextFactory,
        IEk5AuthService auth,
        IActionLogService actionLog,
        ITrainingModeContext trainingMode)
    {
        _dbContextFactory = dbContextFactory;
        _auth = auth;
        _actionLog = actionLog;
        _trainingMode = trainingMode;
    }

    /// <summary>
    /// Unlike the other public methods, this one throws when no office context can be resolved
    /// instead of returning quietly. Re-adding an order already in the table refreshes its data and
    /// returns AlreadyOnFitting without writing a log entry.
    /// </summary>
    public async Task<AddFittingResult> AddAsync(OrderSummary order, CancellationToken ct = default)
    {
        OfficeContext? context = await ResolveContextAsync(ct);
        if (context == null) { throw new InvalidOperationException("Не удалось определить ПВЗ"); }

        // When the rules refuse the order, any existing row that is not pending payment is deleted
        // as well.
        if (!FittingOrderRules.CanAdd(order, context.OfficeCode))
            return await RejectUnavailableForFittingAsync(order, context, ct);

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        FittingOrderEntity? existing = await db.FittingOrders.FirstOrDefaultAsync(
            x => x.OrderNumber == order.OrderNumber && x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining, ct);

        if (existing != null)
        {
            ApplyOrderMetadata(existing, order);
            // Clearing the flag turns a pending-payment row into an inspection fitting, so
            // MapFromEntity then reports it with the on-fitting status.
            if (existing.PendingCodPayment) { existing.PendingCodPayment = false; }
            _ = await db.SaveChangesAsync(ct);
            return new AddFittingResult { Order = MapFromEntity(existing), AlreadyOnFitting = true };
        }

        FittingOrderEntity entity = new FittingOrderEntity
        {
            OrderNumber = order.OrderNumber,
            Barcode = order.Barcode,
            Ek5Status = order.Status,
            RecipientMasked = order.RecipientMasked,
            AmountDue = order.AmountDue,
            PlacesCount = Math.Max(1, order.PlacesCount),
            Shelf = order.Shelf,
            OfficeUuid = context.OfficeUuid,
            UserId = context.UserId,
            AddedAt = DateTime.UtcNow,
            IsTraining = _trainingMode.IsTraining,
            PendingCodPayment = false
        };

        db.FittingOrders.Add(entity);
        _ = await db.SaveChangesAsync(ct);

        await _actionLog.LogAsync(context.UserId, "add_to_fitting", true, order.OrderNumber, ct: ct);

        return new AddFittingResult { Order = MapFromEntity(entity), AlreadyOnFitting = false };
    }

    /// <summary>
    /// Records an order as handed over and awaiting cash-on-delivery payment. FittingOrderRules is
    /// not consulted here, so orders the rules would refuse are still stored.
    /// </summary>
    public async Task MarkCodPaymentPendingAsync(OrderSummary order, CancellationToken ct = default)
    {
        OfficeContext? context = await ResolveContextAsync(ct);
        if (context == null) { return; }

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        FittingOrderEntity? existing = await db.FittingOrders.FirstOrDefaultAsync(
            x => x.OrderNumber == order.OrderNumber && x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining, ct);

        if (existing != null)
        {
            ApplyOrderMetadata(existing, order);
            // This overrides the raw status that ApplyOrderMetadata just copied. A blank or
            // whitespace status is replaced by a fixed fallback status string, and the same
            // fallback is used for new rows below.
            existing.Ek5Status = string.IsNullOrWhiteSpace(order.Status) ? "Вручен" : order.Status;
            existing.PendingCodPayment = true;
            _ = await db.SaveChangesAsync(ct);
        }
        else
        {
            db.FittingOrders.Add(new FittingOrderEntity
            {
                OrderNumber = order.OrderNumber,
                Barcode = order.Barcode,
                Ek5Status = string.IsNullOrWhiteSpace(order.Status) ? "Вручен" : order.Status,
                RecipientMasked = order.RecipientMasked,
                AmountDue = order.AmountDue,
                PlacesCount = Math.Max(1, order.PlacesCount),
                Shelf = order.Shelf,
                OfficeUuid = context.OfficeUuid,
                UserId = context.UserId,
                AddedAt = DateTime.UtcNow,
                IsTraining = _trainingMode.IsTraining,
                PendingCodPayment = true
            });
            _ = await db.SaveChangesAsync(ct);
            // Only newly created pending rows are logged. Flagging an existing row is not logged.
            await _actionLog.LogAsync(context.UserId, "add_to_fitting", true, order.OrderNumber, "pending_cod_payment", ct: ct);
        }
    }

    /// <summary>
    /// Returns true only when a matching row was actually deleted. It returns false for a blank
    /// number, when there is no office context, when no row matches, or for a pending-payment row
    /// without allowPendingCodPayment.
    /// </summary>
    public async Task<bool> RemoveAsync(string orderNumber, bool allowPendingCodPayment = false, CancellationToken ct = default)
    {
        // The trimmed number is used for both the lookup and the log entry, so " 123 " matches a
        // row stored as "123".
        string normalized = orderNumber.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) { return false; }

        OfficeContext? context = await ResolveContextAsync(ct);
        if (context == null) { return false; }

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        FittingOrderEntity? entity = await db.FittingOrders.FirstOrDefaultAsync(
            x => x.OrderNumber == normalized && x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining, ct);

        if (entity == null) { return false; }
        if (entity.PendingCodPayment && !allowPendingCodPayment) { return false; }

        db.FittingOrders.Remove(entity);
        _ = await db.SaveChangesAsync(ct);
        await _actionLog.LogAsync(context.UserId, "remove_from_fitting", true, normalized, ct: ct);
        return true;
    }

    /// <summary>
    /// Refreshes a stored order with fresh data and does nothing when the order is not in the
    /// table. Pending-payment rows are only updated. Other rows are either updated or removed,
    /// depending on FittingOrderRules.
    /// </summary>
    public async Task UpdateMetadataAsync(OrderSummary order, CancellationToken ct = default)
    {
        OfficeContext? context = await ResolveContextAsync(ct);
        if (context == null) { return; }

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        FittingOrderEntity? entity = await db.FittingOrders.FirstOrDefaultAsync(
            x => x.OrderNumber == order.OrderNumber && x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining, ct);

        if (entity == null) { return; }

        if (entity.PendingCodPayment)
        {
            ApplyOrderMetadata(entity, order);
            if (!string.IsNullOrWhiteSpace(order.Status))
            {
                entity.Ek5Status = order.Status;
            }
            _ = await db.SaveChangesAsync(ct);
            return;
        }

        // An ordinary fitting row whose order no longer passes the rules is deleted rather than
        // updated.
        if (!FittingOrderRules.CanAdd(order, context.OfficeCode))
        {
            db.FittingOrders.Remove(entity);
            _ = await db.SaveChangesAsync(ct);
            await _actionLog.LogAsync(context.UserId, "remove_from_fitting", true, order.OrderNumber, ct: ct);
            return;
        }

        ApplyOrderMetadata(entity, order);
        _ = await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the office's rows newest first, after pruning rows that are no longer valid.
    /// </summary>
    public async Task<IReadOnlyList<OrderSummary>> GetAllAsync(CancellationToken ct = default)
    {
        OfficeContext? context = await ResolveContextAsync(ct);
        if (context == null) { return Array.Empty<OrderSummary>(); }

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        List<FittingOrderEntity> entities = await db.FittingOrders
            .Where(x => x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining)
            .OrderByDescending(x => x.AddedAt)
            .ToListAsync(ct);

        // A row is obsolete when it is not pending payment and its stored status is either final
        // or not issuable. For example, an inspection row whose status counts as final is pruned,
        // but a pending row with the same status stays.
        List<FittingOrderEntity> obsolete = entities
            .Where(x => !x.PendingCodPayment && (OrderTerminalStatuses.IsFinal(x.Ek5Status) || !WarehouseOrderStatusRules.IsIssuableStatus(x.Ek5Status)))
            .ToList();
        if (obsolete.Count > 0)
        {
            db.FittingOrders.RemoveRange(obsolete);
            // All deletions are saved in one call before the log entries are written one per
            // order.
            _ = await db.SaveChangesAsync(ct);
            foreach (FittingOrderEntity entity in obsolete)
            {
                await _actionLog.LogAsync(context.UserId, "remove_from_fitting", true, entity.OrderNumber, ct: ct);
            }
            // Except keeps the source order, so the remaining rows stay sorted newest first.
            entities = entities.Except(obsolete).ToList();
        }

        return entities .Select(MapFromEntity).ToList();
    }

    /// <summary>
    /// A pending-payment row is kept and returned as AlreadyOnFitting with no reason. A missing or
    /// ordinary row yields Rejected with the reason from FittingOrderRules. In that case the
    /// caller's own order is echoed back, and an ordinary row is also deleted.
    /// </summary>
    private async Task<AddFittingResult> RejectUnavailableForFittingAsync(OrderSummary order, OfficeContext context, CancellationToken ct)
    {
        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        FittingOrderEntity? existing = await db.FittingOrders.FirstOrDefaultAsync(
            x => x.OrderNumber == order.OrderNumber && x.OfficeUuid == context.OfficeUuid && x.IsTraining == _trainingMode.IsTraining, ct);
        if (existing != null && !existing.PendingCodPayment)
        {
            db.FittingOrders.Remove(existing);
            _ = await db.SaveChangesAsync(ct);
            await _actionLog.LogAsync(context.UserId, "remove_from_fitting", true, order.OrderNumber, ct: ct);
        }

        return new AddFittingResult
        {
            Order = existing?.PendingCodPayment == true ? MapFromEntity(existing) : order,
            AlreadyOnFitting = existing?.PendingCodPayment == true,
            Rejected = existing?.PendingCodPayment != true,
            RejectReason = existing?.PendingCodPayment == true
                ? null
                : FittingOrderRules.GetRejectReason(order, context.OfficeCode)
        };
    }

    /// <summary>
    /// Returns null when no user is signed in, when the user row is missing, or when it has no
    /// office UUID. The user is read without tracking from a separate context.
    /// </summary>
    private async Task<OfficeContext?> ResolveContextAsync(CancellationToken ct)
    {
        if (_auth.CurrentUserId is not int userId) { return null; }

        await using QualaTecDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        UserEntity? user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId, ct);
        if (user?.OfficeUuid == null) { return null; }

        return new OfficeContext(userId, user.OfficeUuid, user.OfficeCode);
    }

    /// <summary>
    /// Copies only the descriptive fields. The order number, office, user, AddedAt, training flag
    /// and pending flag stay as they are.
    /// </summary>
    private static void ApplyOrderMetadata(FittingOrderEntity entity, OrderSummary order)
    {
        entity.Barcode = order.Barcode;
        entity.Ek5Status = order.Status;
        entity.RecipientMasked = order.RecipientMasked;
        entity.AmountDue = order.AmountDue;
        entity.PlacesCount = Math.Max(1, order.PlacesCount);
        entity.Shelf = order.Shelf;
    }

    /// <summary>
    /// Presents stored rows to callers. Ordinary rows always show the local on-fitting status,
    /// whatever status is stored. Pending rows show their stored status, or the fixed fallback when
    /// it is blank. FetchedAt carries the time the row was added.
    /// </summary>
    private static OrderSummary MapFromEntity(FittingOrderEntity entity)
    {
        return new OrderSummary
        {
            OrderNumber = entity.OrderNumber,
            Barcode = entity.Barcode,
            Status = entity.PendingCodPayment ? string.IsNullOrWhiteSpace(entity.Ek5Status) ? "Вручен" : entity.Ek5Status : LocalOrderStatus.OnFitting,
            RecipientMasked = entity.RecipientMasked,
            AmountDue = entity.AmountDue,
            PlacesCount = entity.PlacesCount,
            Shelf = entity.Shelf,
            FittingKind = entity.PendingCodPayment ? FittingOrderKind.CodPaymentPending : FittingOrderKind.Inspection,
            IsReady = true,
            FetchedAt = entity.AddedAt
        };
    }

    /// <summary>
    /// Holds the identity of the signed-in user and their office, which scope every query and log
    /// entry.
    /// </summary>
    private sealed record OfficeContext(int UserId, string OfficeUuid, string OfficeCode);
}
