/*
 * Holds the fixed titles and messages for the confirmation dialogs shown before a cashier shift is
 * opened or closed.
 */
namespace QualaTec.Core.Orders;

public static class CashierShiftDialogs
{
    public const string OpenConfirmTitle = "Открыть смену?";

    /// <summary>
    /// The two literals are joined with +, so the message is still a compile-time constant.
    /// </summary>
    public const string OpenConfirmMessage =
        "Открыть смену под вашей учетной записью? Напоминаем, что закрыть смену в этом случае также должны будете вы, иначе другой пользователь " +
        "не сможет сегодня ее закрыть, а завтра не сможет открыть новую, и нельзя будет принимать оплату.";

    public const string CloseConfirmTitle = "Закрыть смену?";

    public const string CloseConfirmMessage =
        "Закрыть кассовую смену? После закрытия принимать оплату на стойке будет нельзя, пока смену снова не откроют.";
}
