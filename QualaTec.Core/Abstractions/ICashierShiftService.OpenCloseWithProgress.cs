using QualaTec.Core.Cashbox;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Сервис проверки и управления кассовой сменой (open211 / control201).</summary>
public partial interface ICashierShiftService
{
    /// <summary>Открыть кассовую смену (public/kkt/open).</summary>
    Task<CashierShiftOperationResult> OpenAsync(
        System.IProgress<string>? progress = null,
        CancellationToken ct = default);

    /// <summary>Закрыть кассовую смену (public/kkt/close).</summary>
    Task<CashierShiftOperationResult> CloseAsync(
        System.IProgress<string>? progress = null,
        CancellationToken ct = default);
}
