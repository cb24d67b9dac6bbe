/*
 * Opens the about window modally with the optional update service and picks where it appears
 * before blocking in ShowDialog until it closes.
 */
using QualaTec.App.Views;
using QualaTec.App.ViewModels;
using QualaTec.Core.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Windows;

namespace QualaTec.App.Services;

public static class AboutDialog
{
    public static void Show(Window? owner = null, IAppUpdateService? updates = null)
    {
        var window = new AboutWindow(updates);
        var ownerWindow = owner ?? Application.Current.MainWindow;
        // The owner is set only when it is loaded and visible; otherwise, including when there is
        // no main window, the dialog centres on the screen.
        if (ownerWindow is not null && ownerWindow.IsLoaded && ownerWindow.IsVisible)
        {
            window.Owner = ownerWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
    }
}
