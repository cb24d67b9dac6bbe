/*
 * Issues one order summary to the client and reports the outcome as an IssueOrderResult.
 */
using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Выдача заказа / удаление последнего service.</summary>
public interface IIssueService
{
    Task<IssueOrderResult> IssueAsync(OrderSummary order, CancellationToken ct = default);
}
