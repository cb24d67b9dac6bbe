/*
 * Result of opening or closing a shift. Ok sets a message and an optional probe; Fail sets only
 * ErrorMessage.
 */
namespace QualaTec.Core.Cashbox;

/// <summary>Результат открытия/закрытия смены кассира.</summary>
public sealed class CashierShiftOperationResult
{
    public required bool Success { get; init; }

    public string? Message { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Null unless a probe is passed to Ok; Fail never sets it.
    /// </summary>
    public CashierShiftProbeResult? ProbeAfter { get; init; }

    public static CashierShiftOperationResult Ok(string? message = null, CashierShiftProbeResult? probe = null) =>
        new() { Success = true, Message = message, ProbeAfter = probe };

    public static CashierShiftOperationResult Fail(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };
}
