namespace QualaTec.App.Services;

/// <summary>Итог проверки обновлений; ErrorMessage — проверка не удалась.</summary>
public sealed class AppUpdateCheckResult
{
    /// <summary>
    /// CurrentVersion is always filled. After a failed check, only ErrorMessage is set next to it.
    /// </summary>
    public required string CurrentVersion { get; init; }

    public bool UpdateAvailable { get; init; }

    public string? LatestVersion { get; init; }

    public string? DownloadUrl { get; init; }

    public string? ReleaseNotes { get; init; }

    public string? ErrorMessage { get; init; }
}
