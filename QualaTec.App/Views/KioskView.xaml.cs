/*
 * Relays events from two on-screen keypads, one for search and one for a verification code, to the
 * matching KioskViewModel methods and commands. Every handler does nothing when the DataContext is
 * not a KioskViewModel. On Unloaded the view asks the view model to clear its wedge buffer.
 */
using QualaTec.App.Controls;
using QualaTec.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace QualaTec.App.Views;

public partial class KioskView : UserControl
{
    public KioskView()
    {
        InitializeComponent();
        Unloaded += (_, _) =>
        {
            if (DataContext is KioskViewModel vm)
                vm.ClearWedgeBuffer();
        };
    }

    private void SearchKeypad_OnDigitPressed(object sender, DigitPressedRoutedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.AppendSearchDigit(e.Digit);
    }

    private void SearchKeypad_OnBackspacePressed(object sender, RoutedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.BackspaceSearchDigit();
    }

    private void SearchKeypad_OnSubmitPressed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KioskViewModel vm)
            return;

        // CanExecute is checked first, so a keypad submit does nothing while the search command is
        // disabled.
        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);
    }

    private void VerificationKeypad_OnDigitPressed(object sender, DigitPressedRoutedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.AppendVerificationDigit(e.Digit);
    }

    private void VerificationKeypad_OnBackspacePressed(object sender, RoutedEventArgs e)
    {
        if (DataContext is KioskViewModel vm)
            vm.BackspaceVerificationDigit();
    }

    private void VerificationKeypad_OnSubmitPressed(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KioskViewModel vm)
            return;

        // The verification submit follows the same rule: it does nothing unless the command
        // reports it can execute.
        if (vm.VerifyCodeCommand.CanExecute(null))
            vm.VerifyCodeCommand.Execute(null);
    }
}
