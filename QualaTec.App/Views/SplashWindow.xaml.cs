/*
 * Startup window that shows the app version and a status line the caller updates through
 * SetStatus.
 */
using System.Windows;
using QualaTec.App.Services;

namespace QualaTec.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        VersionText.Text = AppVersion.TitleSuffix;
        Title = AppVersion.WindowTitle;
    }

    public void SetStatus(string status)
    {
        StatusText.Text = status;
    }
}
