using Microsoft.EntityFrameworkCore;
using QualaTec.Core.Abstractions;
using QualaTec.Infrastructure.Db;

namespace QualaTec.Infrastructure.Ek5.Orders;

/// <summary>Пользователь, его ПВЗ и режим (работа/обучение): ключ локального кэша заказов и накладных.</summary>
internal sealed record OfficeScope(int UserId, string OfficeUuid, string? OfficeCode, bool IsTraining)
{
    /// <summary>Null, пока никто не вошёл или у пользователя нет ПВЗ.</summary>
    public static async Task<OfficeScope?> ResolveAsync(
        QualaTecDbContext db,
        IEk5AuthService auth,
        ITrainingModeContext trainingMode,
        CancellationToken ct)
    {
        if (auth.CurrentUserId is not int userId)
            return null;

        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId, ct);
        return user?.OfficeUuid is null ? null : new OfficeScope(userId, user.OfficeUuid, user.OfficeCode, trainingMode.IsTraining);
    }
}
