// Stand-in for the SSO sign-in service (not the real one): Keycloak-style login and OTP pages,
// authorization code with PKCE S256, an SSO session cookie. One-time codes go to the console.
using System.Net;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Ek5StandIn;

public static class SsoEndpoints
{
    public const string Realm = "/auth/realms/torrirel_sso";
    public const string SessionCookie = "KC_TORRIREL_SESSION";

    private static readonly Dictionary<string, string> ChannelNames = new()
    {
        ["sms"] = "в SMS",
        ["telegram"] = "в Telegram",
        ["push"] = "в приложение TORRIREL",
    };

    public static void Map(WebApplication app)
    {
        app.MapGet(Realm + "/protocol/openid-connect/auth", Authorize);
        app.MapPost(Realm + "/login-actions/authenticate", Authenticate);
        app.MapGet(Realm + "/login-actions/otp", ShowOtp);
        app.MapPost(Realm + "/login-actions/otp", SubmitOtp);
        app.MapPost(Realm + "/protocol/openid-connect/token", Token);
    }

    private static IResult Authorize(HttpContext http, StandInState state)
    {
        var q = http.Request.Query;
        // Every request must carry PKCE with S256 and a redirect_uri, and redirect_uri is not
        // matched against any registered list, whereas Keycloak checks it against the client's
        // valid redirect URIs and needs PKCE only when the client is set up to require it.
        if (q["client_id"] != state.Seed.ClientId)
            return Results.Content(Page("Ошибка", "<p>Неизвестный клиент.</p>"), "text/html; charset=utf-8", statusCode: 400);
        if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["redirect_uri"]))
            return Results.Content(Page("Ошибка", "<p>Нужны redirect_uri и PKCE S256.</p>"), "text/html; charset=utf-8", statusCode: 400);

        var flow = new LoginFlow
        {
            ClientId = q["client_id"]!,
            RedirectUri = q["redirect_uri"]!,
            State = q["state"],
            CodeChallenge = q["code_challenge"]!,
        };

        // A live SSO session signs the browser in again without any page.
        if (http.Request.Cookies.TryGetValue(SessionCookie, out var sid) && state.SsoSessions.TryGetValue(sid, out var employee))
        {
            flow.Employee = employee;
            return Complete(http, state, flow);
        }

        var flowId = StandInState.NewId();
        state.Flows[flowId] = flow;
        return Html(LoginPage(flowId, null, null));
    }

    private static async Task<IResult> Authenticate(HttpContext http, StandInState state, string session_code)
    {
        var form = await http.Request.ReadFormAsync();
        if (!state.Flows.TryGetValue(session_code, out var flow))
            return Html(Page("Вход", "<p>Страница входа устарела. Начните вход заново.</p>"));

        var login = form["username"].ToString().Trim();
        var employee = state.Seed.Employees.FirstOrDefault(e =>
            string.Equals(e.Login, login, StringComparison.OrdinalIgnoreCase) && e.Password == form["password"]);
        if (employee is null)
            return Html(LoginPage(session_code, login, "Неверное имя пользователя или пароль."));

        flow.Employee = employee;
        if (!employee.TwoFactor)
            return Complete(http, state, flow);

        return Results.Redirect($"{Realm}/login-actions/otp?session_code={session_code}");
    }

    /// <summary>Showing the code page sends a new code on the current channel.</summary>
    private static IResult ShowOtp(StandInState state, string session_code)
    {
        if (!state.Flows.TryGetValue(session_code, out var flow) || flow.Employee is null)
            return Expired();

        SendCode(state, flow);
        return Html(OtpPage(session_code, flow, null));
    }

    private static async Task<IResult> SubmitOtp(HttpContext http, StandInState state, string session_code)
    {
        var form = await http.Request.ReadFormAsync();
        if (!state.Flows.TryGetValue(session_code, out var flow) || flow.Employee is null)
            return Expired();

        var channel = form["channel"].ToString();
        if (ChannelNames.ContainsKey(channel))
        {
            flow.Channel = channel;
            SendCode(state, flow);
            return Html(OtpPage(session_code, flow, null));
        }

        if (flow.OtpCode is null || form["confirmationCode"].ToString().Trim() != flow.OtpCode)
            return Html(OtpPage(session_code, flow, "Неверный код подтверждения."));

        return Complete(http, state, flow);
    }

    private static async Task<IResult> Token(HttpContext http, StandInState state)
    {
        var form = await http.Request.ReadFormAsync();
        // Only authorization_code is accepted, and any failure, even another grant type, gives
        // invalid_grant, whereas Keycloak also serves refresh_token and other grants.
        if (form["grant_type"] != "authorization_code"
            || !state.Codes.TryRemove(form["code"].ToString(), out var code)
            || code.ExpiresAt < DateTimeOffset.UtcNow
            || code.ClientId != form["client_id"]
            || code.RedirectUri != form["redirect_uri"])
            return Results.Json(new { error = "invalid_grant", error_description = "Code not valid" }, statusCode: 400);

        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
        if (challenge != code.CodeChallenge)
            return Results.Json(new { error = "invalid_grant", error_description = "PKCE verification failed" }, statusCode: 400);

        // The access token is a random hex id, not the signed JWT that Keycloak issues. The
        // response has no refresh_token and no id_token, which Keycloak returns for the code flow
        // with the openid scope.
        var token = StandInState.NewId();
        state.SsoTokens[token] = new IssuedToken(code.Employee, DateTimeOffset.UtcNow.AddMinutes(5));
        return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 300 });
    }

    /// <summary>Opens the SSO session and sends the browser back with the authorization code.</summary>
    private static IResult Complete(HttpContext http, StandInState state, LoginFlow flow)
    {
        var sid = StandInState.NewId();
        state.SsoSessions[sid] = flow.Employee!;
        http.Response.Cookies.Append(SessionCookie, sid, new CookieOptions { Path = "/auth/", HttpOnly = true });

        var code = StandInState.NewId();
        state.Codes[code] = new AuthCode(flow.Employee!, flow.ClientId, flow.RedirectUri, flow.CodeChallenge, DateTimeOffset.UtcNow.AddMinutes(1));
        var query = $"state={Uri.EscapeDataString(flow.State ?? "")}&code={code}";
        // A redirect_uri that already has a fragment ("…#/") gets the parameters after a '?'.
        var separator = flow.RedirectUri.Contains('#') ? "?" : "#";
        // The parameters go into the fragment by default and response_mode is never read, whereas
        // Keycloak puts the code in the query string for the code flow unless response_mode asks
        // otherwise.
        return Results.Redirect(flow.RedirectUri + separator + query);
    }

    private static void SendCode(StandInState state, LoginFlow flow)
    {
        flow.OtpCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        state.Send(flow.Employee!.Phone, flow.Channel, $"Код входа TORRIREL: {flow.OtpCode}");
    }

    private static string LoginPage(string flowId, string? login, string? error) => Page("Вход", $"""
        <div class="torrirel-kc-login-header-common">Вход для сотрудников</div>
        <form id="kc-form-login" action="{Realm}/login-actions/authenticate?session_code={flowId}" method="post">
          <input type="hidden" name="credentialId" value="">
          <input type="text" name="username" value="{WebUtility.HtmlEncode(login)}" autofocus>
          <input name="password" type="password">
          <input type="submit" value="Войти">
        </form>
        {Error(error)}
        """);

    private static string OtpPage(string flowId, LoginFlow flow, string? error)
    {
        var phone = flow.Employee!.Phone;
        var masked = phone.Length > 4 ? "*** " + phone[^4..] : phone;
        var buttons = string.Concat(ChannelNames.Where(c => c.Key != flow.Channel).Select(c =>
            $"""<button class="torrirel-kc-addition-button" type="submit" name="channel" value="{c.Key}">Получить код {c.Value}</button>"""));
        return Page("Подтверждение входа", $"""
            <div class="torrirel-kc-login-header-common">Код отправлен {ChannelNames[flow.Channel]} на {masked}</div>
            <form id="kc-otp-login-form" action="{Realm}/login-actions/otp?session_code={flowId}" method="post">
              <div class="torrirel-kc-confirmation-code-wrapper"><input type="text" name="confirmationCode" autocomplete="one-time-code"></div>
              <input type="submit" value="Подтвердить">
              {buttons}
            </form>
            <input type="hidden" name="code_ttl_sec" value="30">
            <span id="code-ttl-hint">Другой способ можно запросить через</span>
            {Error(error)}
            """);
    }

    /// <summary>The flow is unknown or never got past the password: back to a login page.</summary>
    private static IResult Expired() => Html(LoginPage("expired", null, "Время подтверждения истекло. Войдите заново."));

    private static string Error(string? error) =>
        error is null ? "" : $"""<div class="torrirel-kc-error-message">{WebUtility.HtmlEncode(error)}</div>""";

    private static string Page(string title, string body) =>
        $"<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>";

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
}
