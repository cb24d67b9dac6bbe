/*
 * Code-behind for a search screen. It focuses the search box on load and runs SearchCommand on
 * Enter when the command allows it. It mirrors the box's focus state into
 * ScanViewModel.IsSearchFieldFocused and clears the view model's wedge buffer on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualaTec.App.ViewModels;

namespace QualaTec.App.Views;

public partial class ScanView : UserControl
{
    public ScanView()
    {
        InitializeComponent();
        Loaded += ScanView_OnLoaded;
        Unloaded += (_, _) =>
        {
            if (DataContext is ScanViewModel vm)
                vm.ClearWedgeBuffer();
        };
    }

    private void ScanView_OnLoaded(object sender, RoutedEventArgs e) => SearchQueryBox.Focus();

    private void SearchBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (DataContext is not ScanViewModel vm)
            return;

        if (vm.SearchCommand.CanExecute(null))
            vm.SearchCommand.Execute(null);

        // Enter is marked handled whether or not the search ran, as long as a ScanViewModel is
        // present.
        e.Handled = true;
    }

    private void SearchBox_OnGotFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanViewModel vm)
            vm.IsSearchFieldFocused = true;
    }

    private void SearchBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (DataContext is ScanViewModel vm)
            vm.IsSearchFieldFocused = false;
    }

    /// <summary>
    /// Returns focus to the search box after the clear button is clicked, so further typing or
    /// scanning lands there.
    /// </summary>
    private void ClearSearchButton_OnClick(object sender, RoutedEventArgs e) => SearchQueryBox.Focus();
}
