/*
 * Asks the update service whether a newer release exists and turns the result into dialogs.
 * CheckAndOfferAsync decides which outcome to show: errors and "up to date" messages appear only
 * when notifyWhenUpToDate is true, while an available update always goes to OfferDownload.
 * OfferDownload asks for confirmation, opens the download address through the shell and shuts the
 * application down only after that succeeds.
 */
using System.Diagnostics;
using System.Windows;
using QualaTec.App.UI;

namespace QualaTec.App.Services;

public static class AppUpdatePrompt
{
    public static void OfferDownload(Window? owner, AppUpdateCheckResult result)
    {
        // Returns silently when the result lacks the update flag, the version or the address, so
        // callers may pass any result.
        if (!result.UpdateAvailable || string.IsNullOrWhiteSpace(result.LatestVersion) || string.IsNullOrWhiteSpace(result.DownloadUrl))
            return;

        var notes = string.IsNullOrWhiteSpace(result.ReleaseNotes)
            ? string.Empty
            : "\n\n" + Truncate(result.ReleaseNotes.Trim(), 360);

        // When Confirm returns false the user chose to wait, and nothing else happens.
        if (!TorrirelDialog.Confirm(
                owner,
                "Доступна новая версия",
                $"Установлена v{result.CurrentVersion}. Доступна v{result.LatestVersion}.{notes}\n\nПриложение закроется, чтобы можно было установить обновление.",
                "Скачать и закрыть",
                "Позже"))
        {
            return;
        }

        // The app stays open when the download address cannot be opened, and shows it instead.
        if (!OpenUri(result.DownloadUrl))
        {
            TorrirelDialog.ShowError(owner, "Обновления", "Не удалось открыть ссылку для скачивания:\n" + result.DownloadUrl, "Закрыть");
            return;
        }

        // Reached only after the address was handed to the shell, so the app never closes without
        // starting the download.
        Application.Current.Shutdown();
    }

    public static async Task CheckAndOfferAsync(
        IAppUpdateService updates,
        Window? owner,
        bool notifyWhenUpToDate,
        CancellationToken ct = default)
    {
        // Exceptions from CheckAsync, including cancellation, are not caught here and reach the
        // caller.
        var result = await updates.CheckAsync(ct);
        if (result.ErrorMessage is not null)
        {
            // With notifyWhenUpToDate false, as in a background check, a failed check stays
            // silent.
            if (notifyWhenUpToDate)
            {
                TorrirelDialog.ShowError(
                    owner,
                    "Проверка обновлений",
                    "Не удалось проверить обновления.\n" + result.ErrorMessage,
                    "Закрыть");
            }

            return;
        }

        if (result.UpdateAvailable)
        {
            OfferDownload(owner, result);
            return;
        }

        if (notifyWhenUpToDate)
        {
            TorrirelDialog.ShowInfo(
                owner,
                "Обновления",
                $"Установлена актуальная версия v{result.CurrentVersion}.",
                "ОК");
        }
    }

    /// <summary>
    /// Keeps the result at most maxLength characters: a 400-character text with limit 360 becomes
    /// its first 359 characters, trailing whitespace trimmed, plus "…".
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (text.Length <= maxLength)
            return text;

        return text[..(maxLength - 1)].TrimEnd() + "…";
    }

    private static bool OpenUri(string uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warning("Failed to open download URI '" + uri + "': " + ex.Message);
            return false;
        }
    }
}
