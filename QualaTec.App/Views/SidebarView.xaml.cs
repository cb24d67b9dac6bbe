/*
 * Opens the card of an order picked from the sidebar list through the view model.
 */
using System.Windows.Controls;
using QualaTec.Core.Orders;
namespace QualaTec.App.Views;

public partial class SidebarView : UserControl
{
	public SidebarView()
	{
		InitializeComponent();
	}

	private async void FittingOrdersList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (sender is not ListBox listBox ||
		    listBox.SelectedItem is not OrderSummary row ||
		    DataContext is not ViewModels.SidebarViewModel vm)
			return;

		// Clearing lets the same row be picked again; the SelectionChanged this raises returns at
		// the guard.
		listBox.SelectedItem = null;
		await vm.OpenOrderCardAsync(row);
	}
}
