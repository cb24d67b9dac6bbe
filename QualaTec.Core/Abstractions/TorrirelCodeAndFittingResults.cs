/*
 * Immutable results for code verification, activation lookup, code generation, resend timeouts and
 * adding an order to fittings. All properties are init-only, so each result is filled once in an
 * object initializer.
 */
namespace QualaTec.Core.Abstractions;

public sealed class TorrirelCodeVerifyResult
{
    public bool IsValid { get; init; }

    public string? ErrorMessage { get; init; }
}

public sealed class TorrirelCodeActivationInfo
{
    public bool IsVerified { get; init; }

    public string? PhoneNumber { get; init; }

    public int? LeftTimeSeconds { get; init; }
}

public sealed class TorrirelCodeGenerateResult
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public string? ErrorMessage { get; init; }

    public bool AlreadySentToday { get; init; }

    public string? MessageId { get; init; }

    /// <summary>
    /// Nullable, so a missing timeout is distinct from zero; resend availability is reported
    /// separately by IsResendAvailable.
    /// </summary>
    public int? ResendTimeoutSeconds { get; init; }

    public bool IsResendAvailable { get; init; }
}

public sealed class TorrirelCodeResendTimeoutInfo
{
    public int SecondsLeft { get; init; }

    public bool IsResendAvailable { get; init; }
}

public sealed class AddFittingResult
{
    /// <summary>
    /// Required, so every result names its order even when Rejected is true and no record was
    /// created.
    /// </summary>
    public required Orders.OrderSummary Order { get; init; }

    /// <summary>Заказ уже был в списке примерок.</summary>
    public bool AlreadyOnFitting { get; init; }

    /// <summary>Заказ уже забрали — запись не создавалась.</summary>
    public bool Rejected { get; init; }

    /// <summary>
    /// Text that goes with Rejected; null when there is no reason.
    /// </summary>
    public string? RejectReason { get; init; }
}
