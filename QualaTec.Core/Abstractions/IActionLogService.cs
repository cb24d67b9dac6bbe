/*
 * Defines one asynchronous call that records a single storekeeper action: the user, whether it
 * succeeded, and optionally the order number, a message, an HTTP status and JSON details.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>Журнал действий кладовщика в SQLite office.db.</summary>
public interface IActionLogService
{
    Task LogAsync(
        int userId,
        string action,
        bool success,
        string? orderNumber = null,
        string? message = null,
        int? httpStatus = null,
        string? detailsJson = null,
        CancellationToken ct = default);
}
