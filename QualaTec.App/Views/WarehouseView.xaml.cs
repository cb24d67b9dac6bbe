/*
 * Focuses the search box on load and starts initialization whenever a WarehouseViewModel becomes
 * the DataContext. Orders picked in the list are opened through the view model's OpenOrderCommand.
 */
using System.Windows;
using System.Windows.Controls;
using QualaTec.App.ViewModels;
using QualaTec.Core.Orders;
namespace QualaTec.App.Views
{
public partial class WarehouseView : UserControl
{
    public WarehouseView()
    {
        InitializeComponent();
        Loaded += WarehouseView_OnLoaded;
        DataContextChanged += WarehouseView_OnDataContextChanged;
    }

    private void WarehouseView_OnLoaded(object sender, RoutedEventArgs e)
    {
        SearchQueryBox.Focus();
    }

    private void WarehouseView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The call is not awaited, so the handler returns before initialization ends; it runs
        // again for each new view model.
        if (e.NewValue is WarehouseViewModel vm)
            vm.InitializeAsync();
    }

    private void ClearSearchButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Puts focus back into the search box after the button is clicked.
        SearchQueryBox.Focus();
    }

    private async void OrdersList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ListBox listBox || listBox.SelectedItem is null)
            return;

        if (DataContext is not WarehouseViewModel vm)
            return;

        if (listBox.SelectedItem is not OrderSummary row)
            return;

        // Clearing lets the same order be opened again; the resulting SelectionChanged returns at
        // the first check.
        listBox.SelectedItem = null;
        await vm.OpenOrderCommand.ExecuteAsync(row);
    }
}
}
