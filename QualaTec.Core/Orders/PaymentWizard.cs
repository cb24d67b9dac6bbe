/*
 * Supplies the texts and small calculations behind the payment wizard: a title per phase, and
 * instructions that change with the amount and with whether the sender or the recipient pays. It
 * also parses the cash amount typed in, calculates change and builds the confirmation texts. The
 * cash helpers chain as TryParseMoney, then TryCalculateChange, then FormatChange or
 * BuildPunchConfirmMessage. Amounts are formatted with N2 in the current culture.
 */
using System.Globalization;

namespace QualaTec.Core.Orders;

/// <summary>Подсказки мастера оплаты и валидация суммы с ККТ. Не вызывает ККТ и API.</summary>
public static class PaymentWizard
{
    /// <summary>
    /// Phases not listed fall back to the generic title.
    /// </summary>
    public static string GetTitle(PaymentWizardPhase phase) =>
        phase switch
        {
            PaymentWizardPhase.SelectMethod => "Способ оплаты",
            PaymentWizardPhase.CashAmount => "Оплата наличными",
            PaymentWizardPhase.TerminalConfirm => "Оплата картой",
            PaymentWizardPhase.Processing => "Ждём оплату",
            PaymentWizardPhase.Success => "Оплата принята",
            PaymentWizardPhase.Failed => "Оплата не прошла",
            _ => "Оплата"
        };

    public static string GetCashAmountInstruction(decimal amountDue, bool fromSender = false) =>
        fromSender
            ? "Введите сумму, которую дал отправитель."
            : "Введите сумму, которую дал получатель.";

    /// <summary>
    /// Only recipient payment gets the extra sentence recommending in-app payment.
    /// </summary>
    public static string GetSelectMethodInstruction(decimal amountDue, bool fromSender = false)
    {
        if (!fromSender)
        {
            return
                $"К оплате {amountDue:N2} ₽. Выберите способ оплаты на стойке. " +
                "Предпочтительнее — оплата в приложении TORRIREL.";
        }

        return $"К оплате с отправителя {amountDue:N2} ₽. Выберите способ оплаты на стойке.";
    }

    public static string GetTerminalConfirmInstruction(decimal amountDue) =>
        "После подтверждения приложите карту к терминалу и дождитесь чека на ККТ.";

    public static string DefaultProcessingMessage =>
        "Печатаем чек на кассе… Подождите, не закрывайте карточку.";

    public static string DefaultTerminalProcessingMessage =>
        "Ждём терминал: клиент прикладывает карту. Не закрывайте карточку и не запускайте оплату повторно.";

    /// <summary>
    /// The three-minute figure is only text; this class keeps no timer.
    /// </summary>
    public static string TerminalTimeoutMessage =>
        "Терминал не ответил за 3 минуты. Проверьте экран терминала и ККТ, затем «Повторить» или «Проверить оплату».";

    public static string TerminalRetryInstruction(decimal amountDue) =>
        $"Снова принять {amountDue:N2} ₽ на терминале? " +
        "Если клиент уже приложил карту — сначала нажмите «Проверить оплату».";

    /// <summary>
    /// Only cash and terminal are offered, and any other choice returns false.
    /// </summary>
    public static bool IsMethodAvailable(PaymentMethodChoice method) =>
        method == PaymentMethodChoice.Cash ||
        method == PaymentMethodChoice.Terminal;

    /// <summary>Сумма полученных средств: целое или с копейками (1500, 1500.50, 1 500,50).</summary>
    public static bool TryParseMoney(string? text, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Ordinary spaces are removed and a comma becomes the decimal point, so "1 500,50" becomes
        // "1500.50" and parses to 1500.50. Because every comma turns into a dot, "1,500.50"
        // becomes "1.500.50" and fails. Only U+0020 is stripped, not other space characters.
        var normalized = text.Trim()
            .Replace(" ", string.Empty)
            .Replace(',', '.');

        // NumberStyles.Number also accepts a leading sign, so "-5" parses to -5; nothing here
        // rejects negative amounts.
        return decimal.TryParse(
            normalized,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out amount);
    }

    /// <summary>Сдача при оплате наличными. false — долга нет или сумма меньше долга.</summary>
    public static bool TryCalculateChange(decimal amountDue, decimal tendered, out decimal change)
    {
        change = 0m;
        // This fails when nothing is owed or the cash is short. For example, due 1234.50 with 1000
        // tendered returns false with change 0.
        if (amountDue <= 0m || tendered < amountDue)
            return false;

        // Due 1234.50 with 1500 tendered gives 265.50. Rounding to two places away from zero only
        // matters when the inputs carry more than two decimals.
        change = decimal.Round(tendered - amountDue, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// An exact payment gets its own no-change wording instead of a 0.00 amount.
    /// </summary>
    public static string FormatChange(decimal change) =>
        change == 0m
            ? "Сдача: 0 ₽ (без сдачи)"
            : $"Сдача: {change:N2} ₽";

    /// <summary>Текст подтверждения перед печатью наличного чека в ККТ.</summary>
    public static string BuildPunchConfirmMessage(decimal amountDue, decimal tendered, decimal change) =>
        $"Пробить чек на {amountDue:N2} ₽ наличными?\n\n" +
        $"Получено: {tendered:N2} ₽\n" +
        FormatChange(change);

    /// <summary>Текст подтверждения оплаты картой на терминале.</summary>
    public static string BuildTerminalConfirmMessage(decimal amountDue) =>
        $"Принять оплату картой на {amountDue:N2} ₽ через терминал?\n\n" +
        "После подтверждения приложите карту к терминалу.";
}
