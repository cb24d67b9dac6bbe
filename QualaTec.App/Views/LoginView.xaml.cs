/*
 * Keeps a masked PasswordBox, a plain reveal TextBox and LoginViewModel.Password holding the same
 * text, because PasswordBox.Password cannot be data-bound. Edits in whichever box is shown are
 * pushed to the view model. Changes that the view model announces through
 * PasswordExternallyChanged are copied back into both boxes. The _syncingPassword flag is raised
 * around each programmatic write so the boxes' change handlers do not echo the value back. The
 * event subscription is dropped on Unloaded and on a DataContext change, and restored on Loaded or
 * for a new LoginViewModel.
 */
using QualaTec.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfPasswordBox = System.Windows.Controls.PasswordBox;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace QualaTec.App.Views;

public partial class LoginView : WpfUserControl
{
    private bool _isPasswordVisible;
    /// <summary>
    /// True only while code writes to the boxes; both change handlers check it and skip updating
    /// the view model.
    /// </summary>
    private bool _syncingPassword;
    /// <summary>
    /// Kept so the handler is detached from the same instance it was attached to, even after
    /// DataContext has moved on.
    /// </summary>
    private LoginViewModel? _subscribedVm;

    public LoginView()
    {
        InitializeComponent();
        DataContextChanged += LoginView_OnDataContextChanged;
    }

    private void LoginView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching first stops an earlier view model from keeping this view subscribed.
        if (_subscribedVm is not null)
        {
            _subscribedVm.PasswordExternallyChanged -= OnPasswordExternallyChanged;
            _subscribedVm = null;
        }

        if (e.NewValue is LoginViewModel vm)
        {
            _subscribedVm = vm;
            _subscribedVm.PasswordExternallyChanged += OnPasswordExternallyChanged;
            SyncPasswordBoxesFromViewModel();
        }
    }

    /// <summary>
    /// Loaded subscribes again because Unloaded drops the subscription, and syncs so a reloaded
    /// view does not show a stale password.
    /// </summary>
    private void LoginView_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is null && DataContext is LoginViewModel vm)
        {
            _subscribedVm = vm;
            _subscribedVm.PasswordExternallyChanged += OnPasswordExternallyChanged;
        }

        SyncPasswordBoxesFromViewModel();
    }

    private void LoginView_OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.PasswordExternallyChanged -= OnPasswordExternallyChanged;
            _subscribedVm = null;
        }
    }

    /// <summary>
    /// Invoke runs the sync on the view's UI thread, whichever thread raised the event, and waits
    /// for it to finish.
    /// </summary>
    private void OnPasswordExternallyChanged() => Dispatcher.Invoke(SyncPasswordBoxesFromViewModel);

    private void SyncPasswordBoxesFromViewModel()
    {
        if (DataContext is not LoginViewModel vm)
            return;

        // The try/finally lowers the flag even if a write throws, so later user edits still reach
        // the view model.
        _syncingPassword = true;
        try
        {
            PasswordBox.Password = vm.Password;
            PasswordRevealBox.Text = vm.Password;
        }
        finally
        {
            _syncingPassword = false;
        }
    }

    private void LoginComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not LoginViewModel vm)
            return;

        // Only string items are forwarded, and the command runs without a CanExecute check.
        if (LoginComboBox.SelectedItem is string selected)
            vm.SelectSavedLoginCommand.Execute(selected);
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingPassword)
            return;

        if (DataContext is LoginViewModel vm)
            vm.Password = ((WpfPasswordBox)sender).Password;
    }

    private void PasswordRevealBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPassword)
            return;

        if (DataContext is LoginViewModel vm)
            vm.Password = ((WpfTextBox)sender).Text;
    }

    private void TogglePasswordVisibilityButton_OnClick(object sender, RoutedEventArgs e)
    {
        _isPasswordVisible = !_isPasswordVisible;
        ApplyPasswordVisibility();
    }

    private void ApplyPasswordVisibility()
    {
        // The flag has already flipped, so the text is read from the box shown until now. Turning
        // reveal on copies from PasswordBox, and turning it off copies from the TextBox.
        var password = _isPasswordVisible
            ? PasswordBox.Password
            : PasswordRevealBox.Text;

        _syncingPassword = true;
        try
        {
            if (_isPasswordVisible)
            {
                PasswordRevealBox.Text = password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordRevealBox.Visibility = Visibility.Visible;
                EyeOpenIcon.Visibility = Visibility.Collapsed;
                EyeOffIcon.Visibility = Visibility.Visible;
                TogglePasswordVisibilityButton.ToolTip = "Скрыть пароль";
                PasswordRevealBox.Focus();
                // Moves the caret to the end so typing continues after the revealed text.
                PasswordRevealBox.CaretIndex = PasswordRevealBox.Text.Length;
                Keyboard.Focus(PasswordRevealBox);
            }
            else
            {
                PasswordBox.Password = password;
                PasswordRevealBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                EyeOpenIcon.Visibility = Visibility.Visible;
                EyeOffIcon.Visibility = Visibility.Collapsed;
                TogglePasswordVisibilityButton.ToolTip = "Показать пароль";
                PasswordBox.Focus();
                Keyboard.Focus(PasswordBox);
            }
        }
        finally
        {
            _syncingPassword = false;
        }

        // The view model is written once, after the guard is lowered, with the text both boxes now
        // hold.
        if (DataContext is LoginViewModel vm)
            vm.Password = password;
    }
}
