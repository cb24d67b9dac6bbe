/*
 * Moves keyboard focus inside an order card as its view model changes state. Focus goes to the
 * verification code box when the issue flow opens and the code is not yet verified, and to the
 * cash box when the payment wizard asks for a cash amount. The current OrderCardViewModel is
 * tracked so the PropertyChanged handler follows DataContext changes. Focus is deferred through
 * the dispatcher, and the conditions are checked again when the deferred work runs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace QualaTec.App.Views;

public partial class OrderCardView : WpfUserControl
{
    private ViewModels.OrderCardViewModel? _viewModel;

    public OrderCardView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            // Unsubscribing the old view model stops its changes from moving focus in this view.
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = e.NewValue as ViewModels.OrderCardViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ViewModels.OrderCardViewModel.ShowIssueFlow)
            or nameof(ViewModels.OrderCardViewModel.IsCodeVerified))
        {
            TryFocusVerificationCode();
        }

        if (e.PropertyName is nameof(ViewModels.OrderCardViewModel.ShowPaymentWizardCashAmount)
            or nameof(ViewModels.OrderCardViewModel.PaymentWizardPhase))
        {
            TryFocusCashTendered();
        }
    }

    private void TryFocusVerificationCode()
    {
        var vm = _viewModel;
        if (vm is null || !vm.ShowIssueFlow || vm.IsCodeVerified)
            return;

        // Loaded priority runs after pending data binding and rendering, so visibility bound to
        // these flags is applied before Focus is tried. The check repeats because the view model
        // or its flags may change before then.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            vm = _viewModel;
            if (vm is null || !vm.ShowIssueFlow || vm.IsCodeVerified)
                return;

            VerificationCodeBox.Focus();
            Keyboard.Focus(VerificationCodeBox);
        });
    }

    private void TryFocusCashTendered()
    {
        var vm = _viewModel;
        if (vm is null || !vm.ShowPaymentWizardCashAmount)
            return;

        // Input priority runs later still. SelectAll marks the existing amount so typing replaces
        // it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            vm = _viewModel;
            if (vm is null || !vm.ShowPaymentWizardCashAmount)
                return;

            CashTenderedBox.Focus();
            Keyboard.Focus(CashTenderedBox);
            CashTenderedBox.SelectAll();
        });
    }
}
