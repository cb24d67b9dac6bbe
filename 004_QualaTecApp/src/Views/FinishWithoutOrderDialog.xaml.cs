using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.Views;

/// <summary>Причина без сдачи — диалоговое окно (не MessageBox Yes/No в UI-потоке из диалогов стола).</summary>
public sealed record FinishWithoutOrderDialogResult(string Reason, string ContactName, string ContactPhone);
