/*
 * Records one action-log row per call by opening its own database context, adding a single entry
 * stamped with the current UTC time and the training-mode flag, and saving it before returning.
 */
using QualaTec.Core.Abstractions;
using QualaTec.Infrastructure.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace QualaTec.Infrastructure.Db.Services;

public sealed class ActionLogService(IDbContextFactory<QualaTecDbContext> dbContextFactory, ITrainingModeContext trainingMode) : IActionLogService
{
    public async Task LogAsync(
        int userId,
        string action,
        bool success,
        string? orderNumber = null,
        string? message = null,
        int? httpStatus = null,
        string? detailsJson = null,
        CancellationToken ct = default)
    {
        // A new context per call means the save below commits only this entry, not changes pending
        // in other contexts.
        await using var db = await dbContextFactory.CreateDbContextAsync(ct);

        // Optional arguments left out are stored as null, and IsTraining is read at call time.
        db.ActionLogs.Add(new ActionLogEntity
        {
            UserId = userId,
            Action = action,
            Success = success,
            OrderNumber = orderNumber,
            Message = message,
            HttpStatus = httpStatus,
            DetailsJson = detailsJson,
            CreatedAt = DateTime.UtcNow,
            IsTraining = trainingMode.IsTraining
        });

        // The entry is persisted only here, so if the save fails or ct is cancelled, nothing is
        // written and the exception reaches the caller.
        await db.SaveChangesAsync(ct);
    }
}
