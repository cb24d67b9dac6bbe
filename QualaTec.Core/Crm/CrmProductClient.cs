/*
 * Talks to the CRM product endpoints for the slug qualatec through one shared HttpClient: it
 * fetches the latest release, posts a license check and posts a login-count report. The
 * constructor configures that shared client and must run before any call. Each call reads the
 * response and turns it into a result record. LicenseDecision and UsageReport use their
 * TransportFailure flag to tell a connection or format failure apart from a refusal by the CRM.
 * Only JsonException is caught here, so network errors and timeouts reach the caller.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QualaTec.Core.Crm;

/// <summary>
/// HTTP-клиент CRM для QualaTec: релиз, проверка лицензии, учёт входов.
/// </summary>
public sealed class CrmProductClient
{
    /// <summary>Slug продукта в CRM.</summary>
    public const string ProductSlug = "qualatec";

    /// <summary>Адрес CRM по умолчанию.</summary>
    public const string DefaultBaseUrl = "https://crm.vendor.example";

    private readonly HttpClient _http;

    /// <param name="http">Общий HTTP-клиент проекта.</param>
    /// <param name="version">Текущая версия приложения для User-Agent.</param>
    /// <param name="baseUrl">Адрес CRM; по умолчанию <see cref="DefaultBaseUrl"/>.</param>
    public CrmProductClient(HttpClient http, string version, string? baseUrl = null)
    {
        _http = http;
        // BaseAddress задаётся, только если он ещё не задан у клиента.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri((baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/");
        }
        // HttpClient throws InvalidOperationException if Timeout or BaseAddress is changed after
        // it has sent a request, so this client must be built before the shared instance is used.
        _http.Timeout = TimeSpan.FromSeconds(12);
        // A User-Agent already set by another owner of the shared client is left as is.
        if (!_http.DefaultRequestHeaders.UserAgent.Any())
        {
            string ver = LicensePayload.TrimVersion(version) ?? "0";
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("QualaTec/" + ver);
        }
    }

    /// <summary>Запрашивает последний опубликованный релиз CRM для обновлений.</summary>
    public async Task<AppRelease> GetLatestReleaseAsync(CancellationToken cancellationToken)
    {
        using HttpResponseMessage response =
            await _http.GetAsync(ReleasePath(), cancellationToken);
        response.EnsureSuccessStatusCode();

        // A body of JSON null gives a release with every field null instead of a null result.
        return await response.Content.ReadFromJsonAsync<AppRelease>(cancellationToken)
            ?? new AppRelease(null, null, null);
    }

    /// <summary>
    /// Стартовая проверка лицензии; если CRM ответила ошибкой или ответ не прочитан,
    /// возвращается <see cref="LicenseDecision.TransportFailure"/>.
    /// </summary>
    public async Task<LicenseDecision> CheckLicenseAsync(
        string installationId, string version, string? login, string? inn, string? phone, string? fio,
        CancellationToken cancellationToken)
    {
        string json = LicensePayload.ToJson(installationId, version, login, inn, phone, fio);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using HttpResponseMessage response =
            await _http.PostAsync(LicensePath(), content, cancellationToken);
        // The body is read before the status check, so it is consumed even for error responses.
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Any non-2xx status, including 4xx, counts as an unreachable CRM; HTTP 503 gives "CRM
        // недоступна (HTTP 503)."
        if (!response.IsSuccessStatusCode)
        {
            return LicenseDecision.Unreachable(
                $"CRM недоступна (HTTP {(int)response.StatusCode}).");
        }

        // Ошибка формата ответа — это JsonException; считаем CRM недоступной.
        LicenseResponse? decoded;
        try
        {
            // Missing fields keep their defaults, so a body of {} decodes with Allowed false and
            // leads to a denial with the default text.
            decoded = JsonSerializer.Deserialize<LicenseResponse>(body);
        }
        catch (JsonException)
        {
            return LicenseDecision.Unreachable("CRM вернула ответ, который не удалось прочитать.");
        }
        if (decoded is null)
        {
            return LicenseDecision.Unreachable("CRM вернула пустой ответ.");
        }

        // A blank message is replaced with a fixed text, and the created-contact and
        // created-client flags are passed on only when access is allowed.
        return decoded.Allowed
            ? LicenseDecision.Allow(
                string.IsNullOrWhiteSpace(decoded.Message) ? "Лицензия активна." : decoded.Message.Trim(),
                decoded.CreatedContact,
                decoded.CreatedClient)
            : LicenseDecision.Deny(
                string.IsNullOrWhiteSpace(decoded.Message) ? "Лицензия не активна." : decoded.Message.Trim());
    }

    /// <summary>
    /// Отправляет учёт входов; <see cref="UsageReport.TransportFailure"/> — при ошибке HTTP
    /// или непрочитанном ответе; отказ CRM (HTTP 422) сбоем связи не считается.
    /// </summary>
    public async Task<UsageReport> ReportUsageAsync(
        string installationId,
        string version,
        string? login,
        int entries,
        CancellationToken cancellationToken)
    {
        // The valid range is 0 to 100000 inclusive; anything outside it is rejected before any
        // request and is not counted as a connection failure.
        if (entries < 0 || entries > 100_000)
        {
            return new UsageReport(false, "Некорректное число входов.", TransportFailure: false);
        }

        var request = new UsageRequest(
            InstallationId: installationId,
            Version: LicensePayload.TrimVersion(version),
            Login: string.IsNullOrWhiteSpace(login) ? null : login.Trim(),
            Entries: entries);

        using HttpResponseMessage response =
            await _http.PostAsJsonAsync(UsagePath(), request, cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);

        // A decode failure leaves decoded null instead of returning, so the status checks below
        // still decide the result, and a 422 with an unreadable body still gets the default
        // refusal text.
        UsageResponse? decoded = null;
        try
        {
            decoded = JsonSerializer.Deserialize<UsageResponse>(body);
        }
        catch (JsonException)
        {
            decoded = null;
        }

        // HTTP 422 — CRM отказала в учёте; прочие ошибки HTTP считаются сбоем связи.
        if (response.StatusCode == HttpStatusCode.OK && decoded?.Ok == true)
        {
            return new UsageReport(true, decoded.Message, TransportFailure: false);
        }
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
        {
            string message = string.IsNullOrWhiteSpace(decoded?.Message)
                ? "CRM не приняла входы."
                : decoded!.Message!.Trim();
            return new UsageReport(false, message, TransportFailure: false);
        }
        if (!response.IsSuccessStatusCode)
        {
            return new UsageReport(false, $"CRM не приняла входы (HTTP {(int)response.StatusCode}).",
                TransportFailure: true);
        }
        // Reached only for 2xx responses: 200 with {"ok":false} or an unreadable body gives Ok
        // false with TransportFailure true.
        return new UsageReport(decoded?.Ok ?? false, decoded?.Message,
            TransportFailure: decoded?.Ok != true);
    }

    /// <summary>
    /// The path has no leading slash, so it resolves under the base address path.
    /// </summary>
    private string ReleasePath() =>
        "api/v1/products/" + ProductSlug + "/releases/latest";

    private string LicensePath() =>
        "api/v1/products/" + ProductSlug + "/license";

    private string UsagePath() =>
        "api/v1/products/" + ProductSlug + "/usage";

    /// <summary>
    /// The JSON names are snake_case, and any field the CRM leaves out stays false or null.
    /// </summary>
    private sealed class LicenseResponse
    {
        [JsonPropertyName("allowed")] public bool Allowed { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("created_contact")] public bool CreatedContact { get; set; }
        [JsonPropertyName("created_client")] public bool CreatedClient { get; set; }
    }

    private sealed record UsageRequest(
        [property: JsonPropertyName("installation_id")] string InstallationId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("login")] string? Login,
        [property: JsonPropertyName("entries")] int Entries);

    private sealed class UsageResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
