/*
 * Starts the WPF app by setting up logging, then creating, initializing and running App. Any
 * exception that escapes startup or the run loop is logged and shown in an error box that names
 * the log file.
 */
using System;
using System.Windows;
using QualaTec.App.Services;
using MessageBox = System.Windows.MessageBox;

namespace QualaTec.App;

public static class Program
{
    /// <summary>Только STA из [STAThread] на Main — иначе WpfTempApp и краш при старте.</summary>
    [STAThread]
    public static void Main()
    {
        try
        {
            // Initialized first so that failures while building App are logged too.
            AppLog.EnsureInitialized();
            AppLog.Info("Program.Main");
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception ex)
        {
            AppLog.Exception(ex, "Program.Main fatal");
            MessageBox.Show(
                "Не удалось запустить QualaTec.\n\n" + ex.Message + "\n\n" +
                "Подробности в логе:\n" + AppLog.LogFilePath,
                "QualaTec — ошибка запуска",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
