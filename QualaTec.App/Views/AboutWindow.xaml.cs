using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using QualaTec.App.Services;

namespace QualaTec.App.Views;

/// <summary>О программе: версия, контакты поставщика, проверка обновлений, папка логов.</summary>
public partial class AboutWindow : Window
{
    private readonly IAppUpdateService? _updates;

    public AboutWindow(IAppUpdateService? updates)
    {
        InitializeComponent();
        _updates = updates;
        VersionText.Text = AppVersion.WindowTitle;
        // Without an update service the button stays disabled, and the null-forgiving use of
        // _updates depends on this.
        CheckUpdatesButton.IsEnabled = updates is not null;
    }

    private async void CheckUpdatesButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Disabled during the check so a second click cannot start a parallel check.
        CheckUpdatesButton.IsEnabled = false;
        try
        {
            await AppUpdatePrompt.CheckAndOfferAsync(_updates!, this, notifyWhenUpToDate: true);
        }
        finally
        {
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private void OpenLogsButton_OnClick(object sender, RoutedEventArgs e) => AppLog.TryOpenLogsFolder();

    private void Link_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute must be true for the link to open in the default browser.
            Process.Start(new ProcessStartInfo(e.Uri.OriginalString) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warning("Failed to open link: " + ex.Message);
        }

        // Marked handled whether or not the link could be opened.
        e.Handled = true;
    }
}
