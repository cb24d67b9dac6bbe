using System.Text.Json.Serialization;

namespace QualaTec.Core.Orders;

/// <summary>IntOffice FittingOrderKind — для JSON и UI.</summary>
public enum FittingOrderKind
{
    /// <summary>
    /// Explicit numbers keep stored JSON values stable if members are reordered.
    /// </summary>
    Inspection = 0,
    CodPaymentPending = 1
}

/// <summary>Локальный статус созданных в desktop заказов (без статусов TORRIREL API).</summary>
public static class LocalOrderStatus
{
    public const string OnFitting = "На проверке";
}
