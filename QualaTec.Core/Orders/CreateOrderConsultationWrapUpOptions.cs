namespace QualaTec.Core.Orders;

/// <summary>Готовые причины «Завершить без отправки» для мастера создания заказа.</summary>
public static class CreateOrderConsultationWrapUpOptions
{
    public const string ClientDisconnected = "Клиент отключился / разговор прервался";
}
