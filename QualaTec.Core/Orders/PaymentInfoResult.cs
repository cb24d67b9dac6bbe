/*
 * Holds the answer of the order payment-info call as a status, amounts and messages, created
 * through Paid, PaymentRequired or Unavailable. RequiresHandOverBeforeDeskPayment is computed on
 * each read from three of the amounts, so it reflects whatever values the factory set.
 */
using System.Collections.Generic;

namespace QualaTec.Core.Orders;

/// <summary>Результат API /order/{uuid}/payment-info.</summary>
/// <remarks>
/// <see cref="Status"/> = <see cref="PaymentInfoStatus.Paid"/> означает только «платёж по PaymentInfo не обязателен».
/// </remarks>
public sealed class PaymentInfoResult
{
    public required PaymentInfoStatus Status { get; init; }
    public decimal TotalAtDelivery { get; init; }
    public decimal PaymentForGoods { get; init; }
    public decimal AddPaymentForDelivery { get; init; }
    public decimal TotalCashOnDelivery { get; init; }
    public string? OrderTypeCode { get; init; }
    public string? PrimaryMessage { get; init; }

    /// <summary>Нужна передача заказа до оплаты на стойке.</summary>
    public bool RequiresHandOverBeforeDeskPayment =>
        CashOnDeliveryRules.RequiresHandOverBeforeDeskPayment(
            PaymentForGoods,
            AddPaymentForDelivery,
            TotalCashOnDelivery);

    /// <summary>
    /// This defaults to an empty list, so callers can enumerate it without a null check; none of
    /// the factories fill it.
    /// </summary>
    public IReadOnlyList<string> Messages { get; init; } = [];

    /// <summary>
    /// Among the amounts, only TotalAtDelivery is set; the others stay 0, so
    /// RequiresHandOverBeforeDeskPayment sees zeros.
    /// </summary>
    public static PaymentInfoResult Paid(decimal totalAtDelivery = 0m, string? message = null) =>
        new()
        {
            Status = PaymentInfoStatus.Paid,
            TotalAtDelivery = totalAtDelivery,
            PrimaryMessage = message ?? "Оплачено / к оплате 0 ₽"
        };

    /// <summary>
    /// Unlike the other factories, this supplies no default text, so PrimaryMessage stays null when
    /// message is omitted. The breakdown amounts default to 0.
    /// </summary>
    public static PaymentInfoResult PaymentRequired(
        decimal totalAtDelivery,
        string? message = null,
        decimal paymentForGoods = 0m,
        decimal addPaymentForDelivery = 0m,
        decimal totalCashOnDelivery = 0m,
        string? orderTypeCode = null) =>
        new()
        {
            Status = PaymentInfoStatus.PaymentRequired,
            TotalAtDelivery = totalAtDelivery,
            PaymentForGoods = paymentForGoods,
            AddPaymentForDelivery = addPaymentForDelivery,
            TotalCashOnDelivery = totalCashOnDelivery,
            OrderTypeCode = orderTypeCode,
            PrimaryMessage = message
        };

    /// <summary>
    /// All amounts are 0 here, so Status must be checked before treating TotalAtDelivery as the
    /// amount due.
    /// </summary>
    public static PaymentInfoResult Unavailable(string? message = null) =>
        new()
        {
            Status = PaymentInfoStatus.Unavailable,
            PrimaryMessage = message ?? "Не удалось проверить оплату"
        };
}
