/*
 * Runs the order view model's asynchronous setup once the control has loaded.
 */
using QualaTec.App.ViewModels;

using System.Windows;
using System.Windows.Controls;

namespace QualaTec.App.Views;

public partial class CreateOrderView : UserControl
{
    public CreateOrderView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Any other DataContext type, or none, skips initialization entirely.
        if (DataContext is CreateOrderViewModel vm)
            await vm.InitializeAsync();
    }
}
