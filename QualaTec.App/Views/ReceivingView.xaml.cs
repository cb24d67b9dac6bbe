/*
 * Code-behind for a scan entry screen. It focuses the scan box on load and runs ProcessScanCommand
 * on Enter. It also reports the box's focus state to ReceivingViewModel through
 * IsScanFieldFocused, and it clears the view model's wedge buffer on Unloaded.
 */
using QualaTec.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QualaTec.App.Views;

public partial class ReceivingView : UserControl
{
    public ReceivingView()
    {
        InitializeComponent();
        Loaded += ReceivingView_OnLoaded;
        Unloaded += (_, _) =>
        {
            if (DataContext is ReceivingViewModel vm)
                vm.ClearWedgeBuffer();
        };
    }

    private void ReceivingView_OnLoaded(object sender, RoutedEventArgs e) => ScanQueryBox.Focus();

    private void ScanBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not ReceivingViewModel vm)
            return;

        if (vm.ProcessScanCommand.CanExecute(null))
            vm.ProcessScanCommand.Execute(null);

        // Enter is marked handled even when the command cannot execute, so once a
        // ReceivingViewModel is present the key goes no further.
        e.Handled = true;
    }

    private void ScanBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ReceivingViewModel vm)
            vm.IsScanFieldFocused = true;
    }

    private void ScanBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ReceivingViewModel vm)
            vm.IsScanFieldFocused = false;
    }

    /// <summary>
    /// Puts focus back in the scan box after the clear button is clicked, so the next scan lands
    /// there.
    /// </summary>
    private void ClearScanButton_OnClick(object sender, RoutedEventArgs e) => ScanQueryBox.Focus();
}
