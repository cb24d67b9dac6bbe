namespace QualaTec.Core.Orders;

public static class IssueMethodClassifier
{
    /// <summary>Сценарий выдачи по ответу API confirm (без just_verification).</summary>
    public static IssueMethod Classify(TorrirelCodeConfirmInfo? confirmInfo)
    {
        // No confirm data, or a code that cannot be confirmed, always falls back to the passport
        // scenario.
        if (confirmInfo is null || !confirmInfo.CanConfirmByCode)
            return IssueMethod.Passport;

        // Код есть в API; паспорт/длинный TORRIREL ID — только если СДЭК явно прислал id
        return HasTorrirelIdIndicators(confirmInfo)
            ? IssueMethod.TorrirelId
            : IssueMethod.SuperAppCode;
    }

    /// <summary>
    /// Both code-based methods share one badge; only the card title and the hints tell them apart.
    /// </summary>
    public static string? GetBadgeLabel(IssueMethod? method) => method switch
    {
        IssueMethod.TorrirelId or IssueMethod.SuperAppCode => "Код",
        IssueMethod.Passport => "Паспорт",
        _ => null
    };

    public static string? GetBadgeToolTip(IssueMethod? method) => method switch
    {
        IssueMethod.TorrirelId or IssueMethod.SuperAppCode => "Возможная выдача: код",
        IssueMethod.Passport => "Возможная выдача: паспорт",
        _ => null
    };

    /// <summary>
    /// Matching is case-sensitive and expects the enum name as the cache writes it. A number string
    /// also parses through Enum.TryParse, even one that is not a defined value.
    /// </summary>
    public static IssueMethod? TryParsePreview(string? preview)
        => Enum.TryParse<IssueMethod>(preview, ignoreCase: false, out var m) ? m : null;

    /// <summary>
    /// Throws for undefined enum values, so a value from TryParsePreview must be a defined member
    /// before it reaches here.
    /// </summary>
    public static IssueMethodPresentation GetPresentation(IssueMethod method) => method switch
    {
        IssueMethod.SuperAppCode => new IssueMethodPresentation
        {
            CardTitle = "Код из приложения TORRIREL"
        },
        IssueMethod.TorrirelId => new IssueMethodPresentation
        {
            CardTitle = "TORRIREL ID"
        },
        IssueMethod.Passport => new IssueMethodPresentation
        {
            CardTitle = "Выдача по документу",
            PassportNotice =
                "Выдача по документу — следуйте шагам. Попросите паспорт получателя, распечатайте 2 накладные и оформите по инструкции ПВЗ."
        },
        _ => throw new ArgumentOutOfRangeException(nameof(method))
    };

    /// <summary>
    /// Order matters: a verified code wins over a resent one, and the TorrirelId text is used only when
    /// the code is neither verified nor resent.
    /// </summary>
    public static string? GetCodeFlowHint(IssueMethod method, bool isCodeVerified, string? codeSendMessage)
    {
        if (method == IssueMethod.Passport)
            return null;

        if (isCodeVerified)
            return "Код подтверждён — можно выдавать заказ";

        if (!string.IsNullOrWhiteSpace(codeSendMessage))
            return "Код отправлен повторно — попросите клиента проверить приложение или SMS";

        if (method != IssueMethod.TorrirelId)
            return "Выдача по коду из приложения — документ не спрашиваем. " +
                   "Код в приложении TORRIREL под штрихкодом заказа. Попросите назвать цифры.";

        return "У получателя есть TORRIREL ID — паспорт и длинный сценарий не нужны: достаточно одного кода. " +
               "Код уже у клиента: в приложении TORRIREL на экране заказа или в SMS. Попросите назвать цифры и введите их ниже.";
    }

    /// <summary>Короткая подсказка над полем ввода кода (операторы часто путают TORRIREL ID, SMS и клиентский код).</summary>
    public static string GetCodeEntryHelper(IssueMethod method) => method switch
    {
        IssueMethod.SuperAppCode =>
            "Откуда код: приложение TORRIREL, обычно под штрихкодом заказа. Клиент называет цифры — вы вводите и жмёте «Проверить».",
        IssueMethod.TorrirelId =>
            "Откуда код: приложение TORRIREL (заказ → код получения) или SMS от СДЭК. " +
            "Паспорт и «показать» ФИО для подтверждения личности не требуются — только цифры.",
        _ => "Клиент уже получил код. Попросите назвать цифры."
    };

    /// <summary>
    /// Any one sign is enough: a TorrirelIdUser value, a code type containing TORRIREL_ID, or a message
    /// code containing torrirel_id (case-insensitive).
    /// </summary>
    private static bool HasTorrirelIdIndicators(TorrirelCodeConfirmInfo confirmInfo)
    {
        if (!string.IsNullOrWhiteSpace(confirmInfo.TorrirelIdUser))
            return true;

        if (confirmInfo.TorrirelCodeType?.Contains("TORRIREL_ID", StringComparison.OrdinalIgnoreCase) == true)
            return true;

        return confirmInfo.Messages.Any(message =>
            message.Code?.Contains("torrirel_id", StringComparison.OrdinalIgnoreCase) == true);
    }
}
