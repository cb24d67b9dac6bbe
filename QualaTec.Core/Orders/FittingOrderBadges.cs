/*
 * Maps a fitting order kind to a badge label and tooltip. Only CodPaymentPending has text; every
 * other kind, and null, gives null.
 */
namespace QualaTec.Core.Orders;

public static class FittingOrderBadges
{
    public static string? GetLabel(FittingOrderKind? kind) => kind switch
    {
        FittingOrderKind.CodPaymentPending => "Оплата",
        _ => null
    };

    public static string? GetToolTip(FittingOrderKind? kind) => kind switch
    {
        FittingOrderKind.CodPaymentPending => "Наложенный платёж после вручения — примите на стойке",
        _ => null
    };
}
