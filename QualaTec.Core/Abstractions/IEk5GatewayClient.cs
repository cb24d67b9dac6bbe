/*
 * Offers typed, raw-string and byte-array POSTs plus a raw GET against gateway paths. Every result
 * is nullable, so callers must handle a null response.
 */
namespace QualaTec.Core.Abstractions;

/// <summary>HTTP-клиент backend-gw, авторизованный через gateway_token (Bearer + DPoP).</summary>
public interface IEk5GatewayClient
{
    Task<TResponse?> PostAsync<TRequest, TResponse>(string path, TRequest body,
        CancellationToken ct = default);

    /// <summary>
    /// Sends an already serialized JSON body and returns the reply text. The overload below also
    /// takes optional extra headers.
    /// </summary>
    Task<string?> PostRawAsync(string path, string jsonBody, CancellationToken ct = default);

    /// <summary>POST с дополнительными HTTP-заголовками (например <c>x-sdek-hello-cacheable</c> для hello).</summary>
    Task<string?> PostRawAsync(
        string path,
        string jsonBody,
        IReadOnlyDictionary<string, string>? extraHeaders,
        CancellationToken ct = default);

    Task<byte[]?> PostBytesAsync(string path, string jsonBody, CancellationToken ct = default);

    Task<string?> GetRawAsync(string path, CancellationToken ct = default);
}
