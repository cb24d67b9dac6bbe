using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualaTec.App.Services;
using QualaTec.App.ViewModels;

namespace QualaTec.App.Views;

/// <summary>
/// Главное окно (DataContext — <see cref="ShellViewModel"/>). Ввод сканера-клавиатуры вне полей
/// ввода передаётся экрану сканирования или приёмки по физическим клавишам, без учёта раскладки.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Title = AppVersion.WindowTitle;
    }

    private async void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is ShellViewModel { IsKioskMode: true } shell)
        {
            await HandleKioskKeyAsync(shell, e);
            return;
        }

        if (Keyboard.FocusedElement is TextBox or PasswordBox ||
            DataContext is not ShellViewModel { CurrentViewModel: IBarcodeWedgeInput page })
            return;

        if (e.Key == Key.Enter && page.HasWedgeInput)
        {
            e.Handled = true;
            await page.CommitWedgeInputAsync();
        }
        else if (e.Key == Key.Back)
        {
            page.RemoveLastWedgeChar();
        }
        else if (BarcodeWedgeKeyHelper.TryGetChar(e, out var ch))
        {
            e.Handled = true;
            page.AppendWedgeChar(ch);
        }
    }

    /// <summary>На стойке: Ctrl+Shift+F12 — выход по PIN сотрудника, сканер — поиск заказа.</summary>
    private async Task HandleKioskKeyAsync(ShellViewModel shell, KeyEventArgs e)
    {
        if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            if (KioskPinDialog.Prompt(this) is { } pin)
                shell.ExitKioskMode(pin);
        }
        else if (e.Key == Key.Enter)
        {
            // Под слоем стойки фокус остаётся на экране сотрудника (кнопка «Стойка», поле поиска).
            e.Handled = true;
            await shell.Kiosk.CommitWedgeInputAsync();
        }
        else if (BarcodeWedgeKeyHelper.TryGetChar(e, out var ch))
        {
            e.Handled = true;
            shell.Kiosk.AppendWedgeChar(ch);
        }
    }
}
