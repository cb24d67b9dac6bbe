/*
 * Carries the result of checking how much the sender owes for a multi-order. It is built through
 * three factory methods that fix Status and supply a default Russian message when none is given.
 */
namespace QualaTec.Core.Orders;

/// <summary>Долг отправителя перед мастером мультизаказа (расчётник /status). Не путать с платежом получателю.</summary>
public sealed class PaymentDebtResult
{
    public required PaymentInfoStatus Status { get; init; }
    public decimal ForPayment { get; init; }
    public bool IsRequiredPaymentBySender { get; init; }
    public string? Currency { get; init; }
    public string? PrimaryMessage { get; init; }

    /// <summary>
    /// Paid always clears IsRequiredPaymentBySender, whatever amount is passed.
    /// </summary>
    public static PaymentDebtResult Paid(decimal forPayment = 0m, string? message = null) =>
        new()
        {
            Status = PaymentInfoStatus.Paid,
            ForPayment = forPayment,
            IsRequiredPaymentBySender = false,
            PrimaryMessage = message ?? "С отправителя к оплате 0 ₽"
        };

    /// <summary>
    /// The default message formats forPayment with N2 in the current culture, so the thousands and
    /// decimal separators depend on that culture.
    /// </summary>
    public static PaymentDebtResult PaymentRequired(
        decimal forPayment,
        bool isRequiredPaymentBySender = true,
        string? currency = null,
        string? message = null) =>
        new()
        {
            Status = PaymentInfoStatus.PaymentRequired,
            ForPayment = forPayment,
            IsRequiredPaymentBySender = isRequiredPaymentBySender,
            Currency = currency,
            PrimaryMessage = message ?? $"К оплате с отправителя {forPayment:N2} ₽"
        };

    /// <summary>
    /// ForPayment stays 0 and Currency null, so check Status before reading the amount.
    /// </summary>
    public static PaymentDebtResult Unavailable(string? message = null) =>
        new()
        {
            Status = PaymentInfoStatus.Unavailable,
            PrimaryMessage = message ?? "Не удалось проверить долг отправителя"
        };
}
