namespace QualaTec.Core.Kiosk;

/// <summary>
/// IdleTimeoutMinutes is in minutes: 15 means 900 seconds of idling before the screen returns.
/// </summary>
public static class KioskConstants
{
    /// <summary>Настройка с PIN для выхода из режима стойки (desktop перехватывает Ctrl+Shift+F12); свой на каждом пункте.</summary>
    public const string ExitPinSetting = "Kiosk:ExitPin";

    /// <summary>Автовозврат на витрину после простоя на информационных шагах (мин).</summary>
    public const int IdleTimeoutMinutes = 15;

    /// <summary>
    /// Names the «Получил» button; keep the text in step with that button label.
    /// </summary>
    public const string PickupHint =
        "Проверьте посылку и если всё хорошо нажмите «Получил», иначе позовите менеджера для фиксации нарушения или дополнительной консультации";

    public const string WaitingForManagerHint =
        "Менеджер принесёт заказ. Номер заказа и полка указаны ниже — ожидайте у стола выдачи.";

    public const string NoAppHint =
        "Для самообслуживания нужно приложение TORRIREL. Установите его и зарегистрируйтесь — код для выдачи находится в приложении под штрихкодом заказа.";

    public const string PaymentHint =
        "Заказ не оплачен. Подойдите к менеджеру — оплатите заказ в приложении TORRIREL или на стойке.";

    /// <summary>
    /// Names the «Позвать менеджера» button, so its label must keep this wording.
    /// </summary>
    public const string SpecialHandlingHint =
        "Для этого заказа нужна помощь менеджера (проверка перед получением, комплектность или другие условия). Нажмите «Позвать менеджера».";
}
