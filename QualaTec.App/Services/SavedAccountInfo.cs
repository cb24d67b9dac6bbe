namespace QualaTec.App.Services;

/// <summary>Сохранённый вход: логин, расшифрованный пароль (null — не запомнен или не читается).</summary>
public sealed class SavedAccountInfo
{
    public string Login { get; init; } = string.Empty;

    public string? Password { get; init; }

    public DateTime LastUsedAt { get; init; }
}
