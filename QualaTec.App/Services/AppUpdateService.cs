using QualaTec.Core.Crm;

namespace QualaTec.App.Services;

/// <summary>
/// Проверка обновлений по последнему релизу в CRM: обновление есть, если версия релиза выше
/// установленной (<see cref="AppVersion.Display"/>).
/// </summary>
public sealed class AppUpdateService(CrmProductClient crm) : IAppUpdateService
{
    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var current = AppVersion.Display;
        try
        {
            var release = await crm.GetLatestReleaseAsync(ct);
            return new AppUpdateCheckResult
            {
                CurrentVersion = current,
                UpdateAvailable = Version.TryParse(release.Version, out var latest)
                    && Version.TryParse(current, out var installed)
                    && latest > installed,
                LatestVersion = release.Version,
                DownloadUrl = release.DownloadUrl,
                ReleaseNotes = release.ReleaseNotes,
            };
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Warning("Update check failed: " + ex.Message);
            return new AppUpdateCheckResult { CurrentVersion = current, ErrorMessage = ex.Message };
        }
    }
}
