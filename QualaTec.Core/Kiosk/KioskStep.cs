namespace QualaTec.Core.Kiosk;

/// <summary>
/// Welcome is first, so a default-valued step starts at the greeting.
/// </summary>
public enum KioskStep
{
    /// <summary>Приветствие, кнопка «На главный экран».</summary>
    Welcome,

    Loading,

    /// <summary>Ввод кода или номера заказа.</summary>
    CodeEntry,

    /// <summary>Заказ готов — показать полку, отсканировать штрихкод.</summary>
    WaitingForPickup,

    /// <summary>Нельзя выдать самостоятельно — позвать менеджера.</summary>
    Blocked,

    Success
}
