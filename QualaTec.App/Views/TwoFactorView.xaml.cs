/*
 * Gives the code box keyboard focus with its text selected once the view has loaded, and routes
 * Enter to the view model's confirm command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualaTec.App.ViewModels;

namespace QualaTec.App.Views;

/// <summary>
/// Code-behind экрана кода 2FA: фокус в поле, Enter — подтверждение.
/// </summary>
public partial class TwoFactorView : UserControl
{
    public TwoFactorView()
    {
        InitializeComponent();
    }

    private void TwoFactorView_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Deferred at Loaded priority, so focus is set once layout has finished.
        Dispatcher.BeginInvoke(() =>
        {
            CodeBox.Focus();
            Keyboard.Focus(CodeBox);
            // Selecting existing text lets typing replace a leftover code.
            CodeBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CodeBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter ||
            DataContext is not TwoFactorViewModel vm)
            return;

        if (!vm.ConfirmCommand.CanExecute(null))
            return;

        vm.ConfirmCommand.Execute(null);
        // Marked handled only when the command ran; otherwise Enter keeps routing.
        e.Handled = true;
    }
}
