/*
 * Keeps a per-office, per-training-mode count of package descriptions and returns the most used
 * ones, topped up with built-in defaults. Each public method first looks up the current user's
 * office in its own short-lived context. It then opens a second context from the factory for the
 * query or the write. Rows are matched on the key that NormalizeKey produces. When no office can
 * be resolved, reading yields only defaults and writing does nothing.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db.Services;

public sealed class PopularPackageDescriptionService(
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    IEk5AuthService auth,
    ITrainingModeContext trainingMode) : IPopularPackageDescriptionService
{
    public async Task<IReadOnlyList<PopularPackageDescription>> GetTopAsync(int limit = 10, CancellationToken ct = default)
    {
        // A zero or negative limit returns an empty list before any user lookup or database
        // access.
        if (limit <= 0)
            return [];

        var result = new List<PopularPackageDescription>(limit);
        // Shared by both loops, so a stored key appears once and a default whose key matches a
        // stored entry is skipped.
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid != null)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(ct);
            // Take(limit) runs before the key filtering below, so skipped rows can leave fewer
            // than limit entries; the defaults loop then fills the gap.
            var popular = await db.PopularPackageDescriptions
                .AsNoTracking()
                .Where(x =>
                    x.OfficeUuid == officeUuid
                    && x.IsTraining == trainingMode.IsTraining)
                .OrderByDescending(x => x.UsageCount)
                .ThenByDescending(x => x.LastUsedAt)
                .Take(limit)
                .ToListAsync(ct);

            foreach (var item in popular)
            {
                var key = PopularPackageDescriptionDefaults.NormalizeKey(item.DescriptionKey);
                if (string.IsNullOrEmpty(key) || !keys.Add(key))
                    continue;

                // Stored entries are marked removable, unlike defaults.
                result.Add(new PopularPackageDescription
                {
                    Description = item.Description.Trim(),
                    CanRemove = true
                });
            }
        }

        // Defaults fill the remaining slots in their listed order; for example, limit 10 with 7
        // stored entries adds at most 3 defaults.
        foreach (var defaultDescription in PopularPackageDescriptionDefaults.Values)
        {
            if (result.Count >= limit)
                break;

            var key = PopularPackageDescriptionDefaults.NormalizeKey(defaultDescription);
            if (string.IsNullOrEmpty(key) || !keys.Add(key))
                continue;

            result.Add(new PopularPackageDescription
            {
                Description = defaultDescription,
                CanRemove = false
            });
        }

        return result;
    }

    public async Task RecordUsageAsync(string description, CancellationToken ct = default)
    {
        // Null becomes empty, which gives an empty key and an early return unless NormalizeKey
        // maps it otherwise.
        var normalized = description?.Trim() ?? string.Empty;
        var key = PopularPackageDescriptionDefaults.NormalizeKey(normalized);
        if (string.IsNullOrEmpty(key))
            return;

        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid == null)
            return;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        // Queried with tracking, so the changes made below are written by SaveChangesAsync.
        var entity = await db.PopularPackageDescriptions
            .FirstOrDefaultAsync(x =>
                x.DescriptionKey == key
                && x.OfficeUuid == officeUuid
                && x.IsTraining == trainingMode.IsTraining, ct);

        var now = DateTime.UtcNow;
        if (entity == null)
        {
            db.PopularPackageDescriptions.Add(new PopularPackageDescriptionEntity
            {
                DescriptionKey = key,
                Description = normalized,
                UsageCount = 1,
                LastUsedAt = now,
                OfficeUuid = officeUuid,
                IsTraining = trainingMode.IsTraining
            });
        }
        else
        {
            entity.UsageCount++;
            entity.LastUsedAt = now;
            // The shown text follows the most recent spelling used for the same key.
            entity.Description = normalized;
        }

        await db.SaveChangesAsync(ct);
    }

    public async Task RemoveAsync(string description, CancellationToken ct = default)
    {
        var key = PopularPackageDescriptionDefaults.NormalizeKey(description);
        if (string.IsNullOrEmpty(key))
            return;

        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid == null)
            return;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var entity = await db.PopularPackageDescriptions
            .FirstOrDefaultAsync(x =>
                x.DescriptionKey == key
                && x.OfficeUuid == officeUuid
                && x.IsTraining == trainingMode.IsTraining, ct);

        if (entity == null)
            return;

        // Only stored rows can be deleted; a default has no row, so this method returns before
        // reaching here.
        db.PopularPackageDescriptions.Remove(entity);
        await db.SaveChangesAsync(ct);
    }

    private async Task<string?> ResolveOfficeUuidAsync(CancellationToken ct)
    {
        // Without a signed-in user there is no office, and callers treat null as "skip storage".
        if (auth.CurrentUserId is not { } userId)
            return null;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var user = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userId, ct);

        // A blank or whitespace office id counts as no office.
        return string.IsNullOrWhiteSpace(user?.OfficeUuid) ? null : user.OfficeUuid;
    }
}
