/*
 * Snapshot of the cashier shift state for a UI indicator, built through one static factory per
 * status. Each factory fixes Label and ToolTip, so the indicator always has text. Open and Closed
 * trim optional identifiers and turn blank ones into null, so consumers can test them with a null
 * check alone.
 */
namespace QualaTec.Core.Cashbox;

/// <summary>Результат проверки смены кассира для UI-индикатора.</summary>
public sealed class CashierShiftProbeResult
{
    public required CashierShiftStatus Status { get; init; }

    public required string Label { get; init; }

    public required string ToolTip { get; init; }

    public string? CashRegisterName { get; init; }

    public string? ShiftOpening { get; init; }

    /// <summary>UUID кассы из ответа API (<c>cashRegister</c>).</summary>
    public string? CashUuid { get; init; }

    /// <summary>Id кассовой смены для <c>/v1/cash/shift.open/{id}</c>.</summary>
    public long? CashierShiftId { get; init; }

    /// <summary>Id POS-логина из ответа API — слать как строку payload <c>/v1/cash/shift.open/{id}</c>.</summary>
    public string? CashRegisterId { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The label ends in an ellipsis while the check runs, and the tooltip is empty.
    /// </summary>
    public static CashierShiftProbeResult Checking() => new()
    {
        Status = CashierShiftStatus.Checking,
        Label = "Касса…",
        ToolTip = string.Empty,
    };

    public static CashierShiftProbeResult Open(
        string? cashRegisterName,
        string? shiftOpening,
        string? cashUuid = null,
        long? cashierShiftId = null,
        string? cashRegisterId = null)
    {
        // A blank name becomes null so the tooltip drops it. For example, "  POS-2 " gives the
        // name "POS-2" and the tooltip "Смена открыта, POS-2".
        string? name = string.IsNullOrWhiteSpace(cashRegisterName) ? null : cashRegisterName.Trim();
        string tip = name is null ? "Смена открыта" : $"Смена открыта, {name}";

        return new CashierShiftProbeResult
        {
            Status = CashierShiftStatus.Open,
            Label = "Касса",
            ToolTip = tip,
            CashRegisterName = name,
            ShiftOpening = shiftOpening,
            CashUuid = string.IsNullOrWhiteSpace(cashUuid) ? null : cashUuid.Trim(),
            CashierShiftId = cashierShiftId is > 0 ? cashierShiftId : null,
            CashRegisterId = string.IsNullOrWhiteSpace(cashRegisterId) ? null : cashRegisterId.Trim(),
        };
    }

    /// <summary>
    /// Keeps the register UUID but sets no shift id or register id.
    /// </summary>
    public static CashierShiftProbeResult Closed(string? cashUuid = null) => new()
    {
        Status = CashierShiftStatus.Closed,
        Label = "Касса",
        ToolTip = "Смена закрыта",
        CashUuid = string.IsNullOrWhiteSpace(cashUuid) ? null : cashUuid.Trim(),
    };

    /// <summary>
    /// The same text fills both ToolTip and ErrorMessage.
    /// </summary>
    public static CashierShiftProbeResult Error(string message) => new()
    {
        Status = CashierShiftStatus.Error,
        Label = "Касса",
        ToolTip = message,
        ErrorMessage = message,
    };

    /// <summary>
    /// Same empty tooltip as Checking, but with the plain label.
    /// </summary>
    public static CashierShiftProbeResult Unknown() => new()
    {
        Status = CashierShiftStatus.Unknown,
        Label = "Касса",
        ToolTip = string.Empty,
    };
}
