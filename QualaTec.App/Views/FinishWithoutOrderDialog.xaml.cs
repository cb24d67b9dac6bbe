using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.Views;

/// <summary>Причина без сдачи — диалоговое окно (не MessageBox Yes/No в UI-потоке из диалогов стола).</summary>
public sealed record FinishWithoutOrderDialogResult(string Reason, string ContactName, string ContactPhone);

/// <summary>
/// «Завершить без отправки»: обязательная причина и, если их ещё не называли, ФИО и телефон.
/// Result остаётся null при отмене.
/// </summary>
public partial class FinishWithoutOrderDialog : Window
{
    public FinishWithoutOrderDialog(string title, string prompt, string reason, bool needName, string? name, bool needPhone, string? phone)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ReasonBox.Text = reason;
        NameBox.Text = name ?? string.Empty;
        PhoneBox.Text = phone ?? string.Empty;
        NamePanel.Visibility = needName ? Visibility.Visible : Visibility.Collapsed;
        PhonePanel.Visibility = needPhone ? Visibility.Visible : Visibility.Collapsed;
        OkButton.IsEnabled = !string.IsNullOrWhiteSpace(reason);
        Loaded += (_, _) => ReasonBox.Focus();
    }

    public FinishWithoutOrderDialogResult? Result { get; private set; }

    private void ReasonBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        OkButton.IsEnabled = !string.IsNullOrWhiteSpace(ReasonBox.Text);

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        Result = new FinishWithoutOrderDialogResult(ReasonBox.Text.Trim(), NameBox.Text.Trim(), PhoneBox.Text.Trim());
        DialogResult = true;
    }
}
