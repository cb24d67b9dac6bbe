/*
 * Pairs an interrupted operation, either an order scan with its query or a warehouse sync, with
 * the page to return to.
 */
using QualaTec.Core.Navigation;

namespace QualaTec.Core.Auth;

public sealed record SessionRecoveryContext(SessionPendingOperation Operation, NavigationPage ReturnPage);

public abstract record SessionPendingOperation
{
    public sealed record ScanOrder(string Query) : SessionPendingOperation;

    public sealed record WarehouseSync : SessionPendingOperation;
}
