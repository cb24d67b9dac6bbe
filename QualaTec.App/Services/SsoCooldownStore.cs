using QualaTec.Core.Auth;

namespace QualaTec.App.Services;

/// <summary>
/// Пауза входа после блокировки SSO (WAF/403/429), в файле папки настроек, чтобы она
/// пережила перезапуск программы. Длительность — <see cref="SsoBan.LoginCooldown"/>.
/// </summary>
public static class SsoCooldownStore
{
    private static readonly string StorePath = Path.Combine(UserConfigStore.ConfigDirectory, "sso-cooldown.txt");

    /// <summary>Начать паузу с текущего момента.</summary>
    public static void Arm()
    {
        try
        {
            Directory.CreateDirectory(UserConfigStore.ConfigDirectory);
            File.WriteAllText(StorePath, (DateTimeOffset.UtcNow + SsoBan.LoginCooldown).ToUnixTimeSeconds().ToString());
            AppLog.Warning("SSO cooldown armed");
        }
        catch (Exception ex)
        {
            AppLog.Warning("SSO cooldown not saved: " + ex.Message);
        }
    }

    /// <summary>Сколько ещё ждать; <see cref="TimeSpan.Zero"/>, если паузы нет.</summary>
    public static TimeSpan Remaining()
    {
        try
        {
            if (!File.Exists(StorePath) || !long.TryParse(File.ReadAllText(StorePath), out var until))
                return TimeSpan.Zero;
            var left = DateTimeOffset.FromUnixTimeSeconds(until) - DateTimeOffset.UtcNow;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
        catch (Exception ex)
        {
            AppLog.Warning("SSO cooldown not read: " + ex.Message);
            return TimeSpan.Zero;
        }
    }
}
