/*
 * Sends every backend-gw request through one SendAsync. It builds the absolute URI, attaches the
 * bearer token when the auth service returns one, adds a DPoP proof bound to the method and URI,
 * copies any extra headers and the JSON body, then reads the whole response as bytes. The public
 * methods differ only in how they serialize the body and decode those bytes: as typed JSON with
 * web defaults, as UTF-8 text, or as raw bytes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Ek5.Auth;

namespace QualaTec.Infrastructure.Ek5;

/// <summary>
/// HTTP-клиент backend-gw: пути относительно <c>{GatewayUrl}/backend-gw/</c>, Bearer — gateway_token
/// из <see cref="IEk5AuthService"/>, к каждому запросу — DPoP-доказательство.
/// 401 → <see cref="UnauthorizedAccessException"/>, прочие ошибки → <see cref="GatewayClientException"/>.
/// </summary>
public sealed class Ek5GatewayClient(IEk5AuthService auth, DpopKey dpopKey, IOptions<Ek5Options> options) : IEk5GatewayClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, shared by every typed
    /// request and reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A request exceeding the 60-second timeout surfaces as OperationCanceledException while the
    /// caller's token is not cancelled, which is how callers can tell a timeout from a user cancel.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public async Task<TResponse?> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct = default)
    {
        var json = await PostRawAsync(path, JsonSerializer.Serialize(body, JsonOptions), ct);
        // An empty or whitespace body gives default, null for reference types, instead of a JSON
        // error.
        return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<TResponse>(json, JsonOptions);
    }

    public Task<string?> PostRawAsync(string path, string jsonBody, CancellationToken ct = default) =>
        PostRawAsync(path, jsonBody, null, ct);

    public async Task<string?> PostRawAsync(
        string path,
        string jsonBody,
        IReadOnlyDictionary<string, string>? extraHeaders,
        CancellationToken ct = default) =>
        Encoding.UTF8.GetString(await SendAsync(HttpMethod.Post, path, jsonBody, extraHeaders, ct));

    public async Task<byte[]?> PostBytesAsync(string path, string jsonBody, CancellationToken ct = default) =>
        await SendAsync(HttpMethod.Post, path, jsonBody, null, ct);

    public async Task<string?> GetRawAsync(string path, CancellationToken ct = default) =>
        Encoding.UTF8.GetString(await SendAsync(HttpMethod.Get, path, null, null, ct));

    private async Task<byte[]> SendAsync(
        HttpMethod method,
        string path,
        string? jsonBody,
        IReadOnlyDictionary<string, string>? extraHeaders,
        CancellationToken ct)
    {
        // The trailing slash on the base and the leading slash removed from the path keep
        // backend-gw/ in the result; for example "/order/issue" resolves to
        // {GatewayUrl}/backend-gw/order/issue, whereas a path starting with / would replace
        // backend-gw.
        var uri = new Uri(new Uri(options.Value.GatewayUrl.TrimEnd('/') + "/backend-gw/"), path.TrimStart('/'));
        using var request = new HttpRequestMessage(method, uri);
        // Without a token the request still goes out: the gateway answers 401, as for an expired one.
        var token = await auth.GetGatewayJwtAsync(ct);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The proof is created per request for this exact method and URI, so it has to be made
        // after the URI is final.
        request.Headers.Add("DPoP", dpopKey.CreateProof(method, uri));
        // Extra headers are added without validation, so non-standard values are sent as given.
        foreach (var (name, value) in extraHeaders ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        // The body is read before the status check so that the error text can go into
        // GatewayClientException.
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsByteArrayAsync(ct);
        // 401 is checked before the general failure test, so an expired or missing token becomes
        // UnauthorizedAccessException and not GatewayClientException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException($"Сессия ЭК5 истекла или отозвана ({path}).");
        if (!response.IsSuccessStatusCode)
            throw new GatewayClientException(response.StatusCode, path, Encoding.UTF8.GetString(body));
        return body;
    }
}
