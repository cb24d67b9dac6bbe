namespace QualaTec.Core.Crm;

/// <summary>
/// Результат проверки лицензии: разрешено ли работать с продуктом и почему.
/// </summary>
public sealed record LicenseDecision(
    bool Allowed,
    bool TransportFailure,
    string Message,
    bool CreatedContact = false,
    bool CreatedClient = false)
{
    /// <summary>Разрешение работать с продуктом.</summary>
    public static LicenseDecision Allow(
        string message,
        bool createdContact = false,
        bool createdClient = false) =>
        new(true, false, message, createdContact, createdClient);

    /// <summary>CRM ответила, что доступа нет.</summary>
    public static LicenseDecision Deny(string message) => new(false, false, message);

    /// <summary>CRM недоступна или её ответ не удалось прочитать.</summary>
    public static LicenseDecision Unreachable(string message) => new(false, true, message);
}
