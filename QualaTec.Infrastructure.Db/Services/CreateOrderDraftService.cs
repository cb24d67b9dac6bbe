/*
 * Stores and reads back one create-order wizard draft per signed-in user and training mode, kept
 * as camel-case JSON in the database. Reads and saves first resolve the current user and their
 * office from the Users table, and do nothing or return null without a user id or a non-blank
 * office. A stored draft is returned only if its office matches the user's current office. Saving
 * a state with no progress deletes the draft instead. Each method opens its own short-lived
 * DbContext from the factory.
 */
using System.Text.Json;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db.Services;

public sealed class CreateOrderDraftService(
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    IEk5AuthService auth,
    ITrainingModeContext trainingMode) : ICreateOrderDraftService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public async Task<CreateOrderWizardDraftState?> GetAsync(CancellationToken ct = default)
    {
        var ctx = await ResolveContextAsync(ct);
        if (ctx is null)
            return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var entity = await db.CreateOrderDrafts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.UserId == ctx.UserId && x.IsTraining == trainingMode.IsTraining, ct);
        if (entity is null || string.IsNullOrWhiteSpace(entity.StateJson))
            return null;
        // The office check ignores case, and a mismatched draft is hidden, not deleted; it stays
        // until a later save overwrites it or a clear removes it.
        if (!string.Equals(entity.OfficeUuid, ctx.OfficeUuid, StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            // Uses the same options as SaveAsync, so the camel-case property names written there
            // read back here.
            return JsonSerializer.Deserialize<CreateOrderWizardDraftState>(entity.StateJson, JsonOptions);
        }
        catch
        {
            // Any deserialization failure is treated as having no draft.
            return null;
        }
    }

    public async Task<bool> HasProgressAsync(CancellationToken ct = default)
    {
        var state = await GetAsync(ct);
        // A null state from GetAsync yields false.
        return state?.HasProgress == true;
    }

    public async Task SaveAsync(CreateOrderWizardDraftState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        var ctx = await ResolveContextAsync(ct);
        if (ctx is null)
            return;

        if (!state.HasProgress)
        {
            // A wizard with nothing entered removes the stored row, so a later HasProgressAsync
            // returns false.
            await ClearAsync(ct);
            return;
        }

        var json = JsonSerializer.Serialize(state, JsonOptions);
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Tracked, unlike the read in GetAsync, so the property changes below are written by
        // SaveChangesAsync.
        var entity = await db.CreateOrderDrafts.FirstOrDefaultAsync(
            x => x.UserId == ctx.UserId && x.IsTraining == trainingMode.IsTraining, ct);
        var now = DateTime.UtcNow;
        if (entity is null)
        {
            db.CreateOrderDrafts.Add(new CreateOrderDraftEntity
            {
                UserId = ctx.UserId,
                OfficeUuid = ctx.OfficeUuid,
                IsTraining = trainingMode.IsTraining,
                Phase = (int)state.Phase,
                UpdatedAt = now,
                StateJson = json,
            });
        }
        else
        {
            // Moves an existing draft to the user's current office, so GetAsync will return it
            // again.
            entity.OfficeUuid = ctx.OfficeUuid;
            entity.Phase = (int)state.Phase;
            entity.UpdatedAt = now;
            entity.StateJson = json;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Needs only the user id, so it still runs when no office can be resolved.
        if (auth.CurrentUserId is not { } userId)
            return;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Removes every matching row, not only the first.
        var entities = await db.CreateOrderDrafts
            .Where(x => x.UserId == userId && x.IsTraining == trainingMode.IsTraining)
            .ToListAsync(ct);
        if (entities.Count == 0)
            return;

        db.CreateOrderDrafts.RemoveRange(entities);
        await db.SaveChangesAsync(ct);
    }

    private async Task<UserOfficeContext?> ResolveContextAsync(CancellationToken ct)
    {
        if (auth.CurrentUserId is not { } userId)
            return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId, ct);
        if (user?.OfficeUuid is null || string.IsNullOrWhiteSpace(user.OfficeUuid))
            return null;

        return new UserOfficeContext(userId, user.OfficeUuid);
    }

    private sealed record UserOfficeContext(int UserId, string OfficeUuid);
}
