/*
 * Contract for an application update check, which can be cancelled through the token.
 */
namespace QualaTec.App.Services;

public interface IAppUpdateService
{
    Task<AppUpdateCheckResult> CheckAsync(CancellationToken ct = default);
}
