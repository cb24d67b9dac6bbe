namespace QualaTec.Core.Orders;

/// <summary>Ответ /get_contacts_to_confirm_by_code: можно ли выдать заказ по TORRIREL-коду и кому его отправить.</summary>
public sealed class TorrirelCodeConfirmInfo
{
    public required string OrderNumber { get; init; }

    public string? TorrirelCodeType { get; init; }

    public string? TorrirelIdUser { get; init; }

    public IReadOnlyList<TorrirelCodeContact> Contacts { get; init; } = [];

    public IReadOnlyList<TorrirelCodeMessage> Messages { get; init; } = [];

    /// <summary>Есть контакт с телефоном, тип кода и нет блокирующего сообщения.</summary>
    public bool CanConfirmByCode { get; init; }

    public string? HintMessage { get; init; }
}

/// <summary>Контакт получателя, на который можно отправить код.</summary>
public sealed class TorrirelCodeContact
{
    public string? FullName { get; init; }

    public string? PhoneNumber { get; init; }
}

/// <summary>Сообщение API к выдаче по коду (DANGER/ERROR блокирует, если это не info).</summary>
public sealed class TorrirelCodeMessage
{
    public string? Code { get; init; }

    public string? Message { get; init; }

    public string? Type { get; init; }

    public bool Info { get; init; }
}
