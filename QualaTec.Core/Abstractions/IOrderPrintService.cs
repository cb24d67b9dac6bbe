using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>
/// Печать накладной заказа.
/// </summary>
public interface IOrderPrintService
{
    /// <summary>
    /// Скачать PDF накладной: apps.torrirel.ru /printDocuments.action (JSESSIONID), затем API офиса.
    /// </summary>
    Task<byte[]> GetOrderWaybillPdfAsync(string orderNumber, string template = "tpl_russia", int copiesCount = 1, CancellationToken ct = default);

    /// <summary>
    /// Скачать PDF этикетки/штрих-кода заказа (печатная форма TORRIREL).
    /// </summary>
    Task<byte[]> GetOrderBarcodePdfAsync(string orderNumber, string format = "A6", CancellationToken ct = default);
}
