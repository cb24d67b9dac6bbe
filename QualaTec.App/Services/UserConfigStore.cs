namespace QualaTec.App.Services;

/// <summary>
/// Папка настроек пользователя (%LOCALAPPDATA%\QualaTec): база, логи, сохранённые входы.
/// Без DI и без AppLog — её читает уже инициализатор модуля.
/// </summary>
public static class UserConfigStore
{
    public static string ConfigDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "QualaTec");
}
