namespace QualaTec.Core.Orders;

/// <summary>Наложенный платёж: когда заказ передают до оплаты и что сказать получателю.</summary>
public static class CashOnDeliveryRules
{
    /// <summary>
    /// Оплата товара (наложенный платёж) принимается после передачи заказа: получатель сначала
    /// проверяет вложение. Одна доплата за доставку передачи не требует.
    /// </summary>
    public static bool RequiresHandOverBeforeDeskPayment(
        decimal paymentForGoods,
        decimal addPaymentForDelivery,
        decimal totalCashOnDelivery) =>
        paymentForGoods > 0 || totalCashOnDelivery - addPaymentForDelivery > 0;

    /// <summary>Подсказка после вручения: осталось принять наложенный платёж.</summary>
    public static string AfterIssuePaymentHint(decimal amount) =>
        $"Заказ вручён. Примите наложенный платёж {amount:N2} ₽ на стойке или попросите оплатить в приложении TORRIREL.";

    /// <summary>Подсказка до вручения: порядок «получатель → вручение → оплата».</summary>
    public static string AppPaymentHint(decimal amount, bool isRecipientIdentified) =>
        isRecipientIdentified
            ? $"Наложенный платёж {amount:N2} ₽. Выдайте заказ, затем примите оплату на стойке или в приложении TORRIREL."
            : $"Наложенный платёж {amount:N2} ₽. Сначала подтвердите получателя (код или документ), затем выдача и оплата.";
}
