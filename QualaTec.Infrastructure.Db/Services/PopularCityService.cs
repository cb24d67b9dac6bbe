/*
 * Keeps per-office usage counts for cities in the database and returns the most-used ones as
 * suggestions. Each public method first resolves the current user's office from the Users table.
 * With no signed-in user or a blank office, reads return an empty list and writes do nothing. Rows
 * are matched by city uuid, office uuid and the current training flag, so the three operations
 * only ever see rows of the active mode. Every operation creates and disposes its own context from
 * the factory, so no tracked entities carry over between calls.
 */
using System.Linq.Expressions;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Orders;
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db.Services;

/// <summary>
/// Хранит и читает «часто используемые города» отделения в БД (таблица <see cref="PopularCityEntity"/>).
/// Учебные города помечаются <see cref="PopularCityEntity.IsTraining"/>; чтение фильтруется по текущему
/// режиму тренинга, чтобы учебные данные не смешивались с реальной историей отделения.
/// </summary>
public sealed class PopularCityService : IPopularCityService
{
    /// <summary>
    /// Used to create a fresh context for each operation, including the separate office lookup.
    /// </summary>
    private readonly IDbContextFactory<QualaTecDbContext> _dbContextFactory;
    private readonly IEk5AuthService _auth;
    private readonly ITrainingModeContext _trainingMode;

    public PopularCityService(
        IDbContextFactory<QualaTecDbContext> dbContextFactory,
        IEk5AuthService auth,
        ITrainingModeContext trainingMode)
    {
        _dbContextFactory = dbContextFactory;
        _auth = auth;
        _trainingMode = trainingMode;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LocalityCitySuggestion>> GetTopAsync(int limit = 8, CancellationToken ct = default)
    {
        // A zero or negative limit returns an empty list before any database access.
        if (limit <= 0)
            return Array.Empty<LocalityCitySuggestion>();

        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid is null)
            return Array.Empty<LocalityCitySuggestion>();

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // Ties on usage count go to the most recently used city: of two cities used 5 times each,
        // the later one comes first.
        var entities = await db.PopularCities
            .AsNoTracking()
            .Where(x => x.OfficeUuid == officeUuid && x.IsTraining == _trainingMode.IsTraining)
            .OrderByDescending(x => x.UsageCount)
            .ThenByDescending(x => x.LastUsedAt)
            .Take(limit)
            .ToListAsync(ct);

        return entities.Select(Map).ToList();
    }

    /// <inheritdoc />
    public async Task RecordUsageAsync(LocalityCitySuggestion city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        if (string.IsNullOrWhiteSpace(city.Uuid) || string.IsNullOrWhiteSpace(city.Name))
            return;

        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid is null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        // Trimming makes " abc " and "abc" hit the same row, and the same trimmed value is stored
        // on insert.
        var cityUuid = city.Uuid.Trim();
        var existing = await db.PopularCities.FirstOrDefaultAsync(
            x => x.CityUuid == cityUuid && x.OfficeUuid == officeUuid && x.IsTraining == _trainingMode.IsTraining,
            ct);

        var now = DateTime.UtcNow;
        // A first use creates a row with count 1. Its short name comes from the input or, when
        // that is blank, is derived from the full name.
        if (existing is null)
        {
            db.PopularCities.Add(new PopularCityEntity
            {
                CityUuid = cityUuid,
                CityName = city.Name.Trim(),
                ShortName = string.IsNullOrWhiteSpace(city.ShortName)
                    ? LocalityCitySuggestion.ExtractShortName(city.Name)
                    : city.ShortName.Trim(),
                UsageCount = 1,
                LastUsedAt = now,
                OfficeUuid = officeUuid,
                IsTraining = _trainingMode.IsTraining,
            });
        }
        else
        {
            // A repeat use bumps the count, refreshes the timestamp and overwrites the name with
            // the latest input.
            existing.UsageCount += 1;
            existing.LastUsedAt = now;
            existing.CityName = city.Name.Trim();
            // A blank incoming short name never clears a stored one. It only fills the field from
            // the full name when nothing is stored yet.
            if (!string.IsNullOrWhiteSpace(city.ShortName))
                existing.ShortName = city.ShortName.Trim();
            else if (string.IsNullOrWhiteSpace(existing.ShortName))
                existing.ShortName = LocalityCitySuggestion.ExtractShortName(city.Name);
        }

        await db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public async Task RemoveAsync(LocalityCitySuggestion city, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(city);
        // Removal needs only the uuid; the name is ignored.
        if (string.IsNullOrWhiteSpace(city.Uuid))
            return;

        var officeUuid = await ResolveOfficeUuidAsync(ct);
        if (officeUuid is null)
            return;

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var cityUuid = city.Uuid.Trim();
        var existing = await db.PopularCities.FirstOrDefaultAsync(
            x => x.CityUuid == cityUuid && x.OfficeUuid == officeUuid && x.IsTraining == _trainingMode.IsTraining,
            ct);

        // A missing row is a no-op, so removing the same city twice does nothing the second time.
        if (existing is null)
            return;

        db.PopularCities.Remove(existing);
        await db.SaveChangesAsync(ct);
    }

    private async Task<string?> ResolveOfficeUuidAsync(CancellationToken ct)
    {
        // No current user id yields null, which makes every caller return early.
        if (_auth.CurrentUserId is not { } userId)
            return null;

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId, ct);
        // A user with a blank office is treated the same as having no office.
        return string.IsNullOrWhiteSpace(user?.OfficeUuid) ? null : user.OfficeUuid;
    }

    /// <summary>
    /// Only uuid, name and short name are copied; the usage count and timestamp stay in the
    /// database.
    /// </summary>
    private static LocalityCitySuggestion Map(PopularCityEntity entity) => new()
    {
        Uuid = entity.CityUuid,
        Name = entity.CityName,
        ShortName = entity.ShortName,
    };
}
