using QualaTec.Core.Cashbox;

namespace QualaTec.Core.Abstractions;

/// <summary>Статус смены кассира на кассе (отдельно от AUTH_SSO).</summary>
public partial interface ICashierShiftService
{
    /// <summary>Проверка без побочек: СУ по ЛК → смена; при закрытой — авто <c>shift.open</c>/<c>create_receipts</c>.</summary>
    Task<CashierShiftProbeResult> ProbeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opening and closing report failure through the result rather than throwing, as the Fail
    /// factory suggests.
    /// </summary>
    Task<CashierShiftOperationResult> OpenShiftAsync(CancellationToken cancellationToken = default);

    Task<CashierShiftOperationResult> CloseShiftAsync(CancellationToken cancellationToken = default);

    /// <summary>Синхронизировать cash UUID из access_management (до скана).</summary>
    Task<CashierShiftProbeResult> RefreshCashRegisterAsync(CancellationToken cancellationToken = default);
}
