using QualaTec.Core.Orders;
using System.Threading;
using System.Threading.Tasks;

namespace QualaTec.Core.Abstractions;

/// <summary>TORRIREL код супераппа: backend-gw insales/validate/*.</summary>
public interface ITorrirelCodeService
{
    /// <summary>Контакты для отправки TORRIREL-кода: /get_contacts_to_confirm_by_code.</summary>
    Task<TorrirelCodeConfirmInfo?> GetContactsToConfirmByCodeAsync(
        string orderNumber,
        string codeSource = "RECEIVER",
        CancellationToken ct = default);

    /// <summary>Проверка доступности кода: /check_code_activation.</summary>
    Task<TorrirelCodeActivationInfo?> CheckCodeActivationAsync(
        string orderNumber,
        string codeSource = "RECEIVER",
        CancellationToken ct = default);

    /// <summary>Проверка кода выдачи: /verify_code.</summary>
    Task<TorrirelCodeVerifyResult> VerifyCodeAsync(
        string orderNumber,
        string verificationCode,
        string codeSource = "RECEIVER",
        CancellationToken ct = default);

    /// <summary>Запрос кода по SMS: /generate_code (с backup-способом на первой попытке).</summary>
    Task<TorrirelCodeGenerateResult> GenerateCodeAsync(
        string orderNumber,
        string phoneNumber,
        string? illegalPhoneNumber = null,
        string codeSource = "RECEIVER",
        CancellationToken ct = default);

    /// <summary>Таймаут перед повторной отправкой: /check_resend_code_timeout.</summary>
    Task<TorrirelCodeResendTimeoutInfo?> CheckResendTimeoutAsync(
        string orderNumber,
        string codeSource = "RECEIVER",
        CancellationToken ct = default);
}
