/*
 * Defines the seven-step checklist for issuing an order against the recipient's passport, and the
 * rule for when each step's confirm button may be used. GetStep maps a 1-based step number onto
 * the Steps list by position. CanConfirmStep combines a step's flags with whether the waybill has
 * been printed. Steps hold only text and flags; the caller tracks the current step and the print
 * state.
 */
namespace QualaTec.Core.Orders;

/// <summary>Один шаг мастера выдачи 252-ФЗ.</summary>
public sealed class PassportIssueStep
{
    /// <summary>
    /// This is 1-based; GetStep indexes by position and never reads this value.
    /// </summary>
    public required int Number { get; init; }
    public required string Title { get; init; }
    public required string Instruction { get; init; }
    /// <summary>Вопрос кнопки подтверждения шага.</summary>
    public required string ConfirmationQuestion { get; init; }
    /// <summary>Шаг 2 — 2 экз. накладной; пока печать не подтверждена, кнопка шага недоступна.</summary>
    public bool RequiresPrint { get; init; }
    /// <summary>Шаг 1 — выбор «предложил / не предложил» без подтверждения мастера.</summary>
    public bool RequiresAppInstallChoice { get; init; }
    /// <summary>
    /// In the shown list, this flag is set only on step 7.
    /// </summary>
    public bool IsFinalStep { get; init; }
}

/// <summary>
/// Мастер выдачи. Навигация только через кнопку подтверждения шага.
/// </summary>
public static class PassportIssueWizard
{
    public const int AppInstallStepNumber = 1;
    public const int PrintStepNumber = 2;
    /// <summary>
    /// This constant must equal the number of entries in Steps, because GetStep validates against
    /// it. A shorter list would throw from the indexer, and extra entries would be unreachable.
    /// </summary>
    public const int TotalSteps = 7;

    public static PassportIssueStep GetStep(int stepNumber)
    {
        // Numbers outside 1..7, such as 0 or 8, throw instead of returning a step.
        if (stepNumber is < 1 or > TotalSteps)
            throw new ArgumentOutOfRangeException(nameof(stepNumber));

        return Steps[stepNumber - 1];
    }

    /// <summary>Шаг 2 — только после подтверждения факта печати.</summary>
    public static bool CanConfirmStep(int stepNumber, bool waybillPrinted)
    {
        var step = GetStep(stepNumber);
        // The app-install step always returns false here, because it is settled by the install
        // choice rather than by the confirm button.
        if (step.RequiresAppInstallChoice)
            return false;

        // Steps without the print flag are always confirmable, while step 2 needs waybillPrinted.
        // For example, CanConfirmStep(2, false) is false and CanConfirmStep(3, false) is true.
        return !step.RequiresPrint || waybillPrinted;
    }

    /// <summary>
    /// Entries must stay in ascending Number order with no gaps, because GetStep returns Steps[n -
    /// 1].
    /// </summary>
    public static IReadOnlyList<PassportIssueStep> Steps { get; } =
    [
        new()
        {
            // This uses the shared constant, so callers comparing against AppInstallStepNumber
            // find this step.
            Number = AppInstallStepNumber,
            Title = "Установите приложение TORRIREL",
            Instruction =
                "Предложите получателю установить приложение TORRIREL на телефон — так выдача и оплата проходят быстрее. " +
                "Покажите QR или листовку из комплекта ПВЗ.",
            ConfirmationQuestion = string.Empty,
            RequiresAppInstallChoice = true
        },
        new()
        {
            Number = PrintStepNumber,
            Title = "Распечатайте 2 накладные",
            Instruction =
                "Распечатайте 2 экземпляра накладной. Кнопка «Печать 2 копии» откроет форму для печати — " +
                "сначала распечатайте, затем подтвердите шаг.",
            ConfirmationQuestion = "Вы распечатали 2 экземпляра накладной?",
            RequiresPrint = true
        },
        new()
        {
            Number = 3,
            Title = "Спросите паспорт и заполните данные",
            Instruction =
                "Попросите получателя предъявить паспорт. На одном экземпляре накладной запишите паспортные данные. " +
                "Проверьте: ФИО в документе совпадает с заказом?",
            ConfirmationQuestion = "Вы попросили паспорт и заполнили паспортные данные на накладной?"
        },
        new()
        {
            Number = 4,
            Title = "Подпись получателя",
            Instruction =
                "Попросите получателя расписаться на накладной в отведённом месте.",
            ConfirmationQuestion = "Получатель поставил подпись на накладной?"
        },
        new()
        {
            Number = 5,
            Title = "Экземпляр в архив ПВЗ",
            Instruction =
                "Экземпляр с подписью и паспортными данными оставьте у себя в архиве ПВЗ. " +
                "Не отдавайте этот экземпляр клиенту.",
            ConfirmationQuestion = "Экземпляр с подписью оставлен в архиве ПВЗ?"
        },
        new()
        {
            Number = 6,
            Title = "Экземпляр клиенту",
            Instruction =
                "На втором экземпляре поставьте свою подпись и передайте его клиенту. " +
                "Если требуется оплата — вместе с чеком об оплате.",
            ConfirmationQuestion = "Второй экземпляр подписан и передан клиенту?"
        },
        new()
        {
            Number = 7,
            Title = "Финальная проверка",
            Instruction =
                "Убедитесь, что все шаги инструкции выполнены. После подтверждения можно выдать заказ.",
            ConfirmationQuestion = "Всё сделано по инструкции? Вы уверены?",
            IsFinalStep = true
        }
    ];
}
