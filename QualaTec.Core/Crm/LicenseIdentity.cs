namespace QualaTec.Core.Crm;

/// <summary>
/// Контактные данные пользователя для проверки лицензии: ИНН, телефон и ФИО.
/// </summary>
public sealed record LicenseIdentity(string? Inn, string? Phone, string? Fio)
{
    /// <summary>Пустая личность для случаев, когда контакт неизвестен.</summary>
    public static LicenseIdentity Empty { get; } = new(null, null, null);
}

/// <summary>
/// Подсказки из сессии ЕК 5: ФИО, UUID записи сотрудника и UUID юрлица.
/// </summary>
public sealed record Ek5SessionHints(string? Fio, string? EmployeeUuid, string? LegalEntityUuid);
