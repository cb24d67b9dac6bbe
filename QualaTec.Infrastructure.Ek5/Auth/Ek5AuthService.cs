/*
 * Signs a staff member in to EK5 and keeps the session alive. SSO pages are fetched with a
 * cookie-keeping client that does not follow redirects, and FollowAsync walks the redirects by
 * hand until the redirect_uri yields an authorization code or a page is reached. RunAsync turns
 * that outcome into an AuthResult; a code page is parked in _pending so the OTP methods can resume
 * the same session. A received code goes through CompleteAsync: SSO token, then gateway token,
 * then the saved profile. The token lives in memory and in gateway_tokens, the cookies in a JSON
 * file, and TryRestoreSessionAsync reloads both for the latest user.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Options;
using QualaTec.Infrastructure.Db;
using QualaTec.Infrastructure.Db.Entities;

namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>
/// Вход сотрудника: SSO (authorization code + PKCE S256, страница кода при 2FA) → gateway_token
/// через backend-gw/login → профиль check-login. Пишет строки users и gateway_tokens и хранит
/// SSO-cookies в файле users.CookieJarPath, чтобы продлевать сессию без пароля.
/// </summary>
public sealed class Ek5AuthService(
    IDbContextFactory<QualaTecDbContext> dbContextFactory,
    DpopKey dpopKey,
    IOptions<Ek5Options> options) : IEk5AuthService
{
    private readonly SsoFormParser _parser = new();
    /// <summary>
    /// The SSO client's handler is built over this container, so replacing it only takes effect
    /// once _sso is recreated; ResetCookies does both together.
    /// </summary>
    private CookieContainer _cookies = new();
    private HttpClient? _sso;
    private Ek5GatewayClient? _gateway;
    /// <summary>
    /// The SSO session waiting on a code page. It is set by RunAsync and cleared on a completed
    /// login, on a gateway error and on sign-out.
    /// </summary>
    private SsoPendingAuthSession? _pending;
    private string? _token;
    /// <summary>
    /// UTC. The default value means no usable token, because GetGatewayJwtAsync compares it with
    /// the current time.
    /// </summary>
    private DateTime _tokenExpiresAt;
    private string? _cookieJarPath;
    private UserProfile? _profile;

    public OtpChallenge? PendingOtp { get; private set; }

    public int? CurrentUserId { get; private set; }

    private Ek5Options Options => options.Value;

    /// <summary>
    /// Built on first use and given this service and the shared DPoP key.
    /// </summary>
    private Ek5GatewayClient Gateway => _gateway ??= new Ek5GatewayClient(this, dpopKey, options);

    /// <summary>
    /// Built on first use from the current cookie container. ResetCookies sets it back to null so
    /// the next use builds a fresh client.
    /// </summary>
    private HttpClient Sso => _sso ??= CreateSsoClient();

    /// <summary>
    /// Пароль здесь не сохраняется: запомненные пароли хранит окно входа (saved_accounts), поэтому
    /// <paramref name="rememberPassword"/> сервису не нужен.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string email, string password, bool rememberPassword,
        CancellationToken ct = default)
    {
        // Each sign-in starts with no cookies, so an older SSO session cannot stand in for this login.
        ResetCookies();
        // Each attempt gets a new PKCE verifier. The email is trimmed, and the password is sent
        // exactly as typed.
        var session = NewSession(email.Trim(), password);
        return await RunAsync(session, AuthStep.InvalidCredentials, async () =>
        {
            // With the cookies cleared, the authorize request is expected to return the login form
            // itself. ReadPageAsync throws on any non-success status, a 3xx included, because
            // redirects are not followed here.
            using var response = await Sso.GetAsync(AuthorizeUrl(session), ct);
            var page = _parser.ParsePage(await ReadPageAsync(response, ct), response.RequestMessage!.RequestUri!.ToString());
            // The form's hidden fields are copied, and username and password are added or
            // overwritten before the form is posted to its action URL.
            var fields = new Dictionary<string, string>(page.HiddenFields)
            {
                ["username"] = session.Credentials.Username,
                ["password"] = session.Credentials.Password,
            };
            // The redirects after the post lead to the code (no 2FA), to the code page, or back to
            // a page that FollowAsync reports as Failed, which becomes InvalidCredentials here.
            return await FollowAsync(await Sso.PostAsync(page.FormActionUrl, new FormUrlEncodedContent(fields), ct), session, ct);
        }, ct);
    }

    /// <summary>
    /// Posts the code with the code page's hidden fields. A wrong code brings the code page back
    /// with error text, which RunAsync reports as InvalidOtp.
    /// </summary>
    public Task<AuthResult> SubmitTwoFactorAsync(string code, CancellationToken ct = default) =>
        OtpStepAsync((_, page) =>
        {
            var fields = new Dictionary<string, string>(page.HiddenFields) { ["confirmationCode"] = code.Trim() };
            return Sso.PostAsync(page.FormActionUrl, new FormUrlEncodedContent(fields), ct);
        }, ct);

    /// <summary>Страница кода при каждом показе отправляет новый код по текущему каналу.</summary>
    public Task<AuthResult> ResendTwoFactorCodeAsync(CancellationToken ct = default) =>
        OtpStepAsync((session, _) => Sso.GetAsync(session.OtpPageUrl, ct), ct);

    /// <summary>
    /// <paramref name="channelIndex"/> считается с 1 по списку <see cref="OtpChallenge.Channels"/>
    /// (1 — первый альтернативный канал, обычно Telegram).
    /// </summary>
    public Task<AuthResult> SendOtpChannelAsync(int channelIndex, CancellationToken ct = default)
    {
        // Index 1 maps to AlternateSends[0]. With two alternate sends, 1 and 2 are valid, while 0
        // or 3 fail without any request.
        if (_pending?.OtpPage is not { } current || channelIndex < 1 || channelIndex > current.AlternateSends.Count)
            return Task.FromResult(AuthResult.Fail(AuthStep.Error, "Этот способ получения кода недоступен."));

        var send = current.AlternateSends[channelIndex - 1];
        return OtpStepAsync((_, page) =>
        {
            // An alternate send is either a link, which is fetched as is, or a form submit. A form
            // submit is posted with the page's hidden fields plus its own name/value pair, to its
            // own action or else the page's.
            if (send.Href is not null)
                return Sso.GetAsync(send.Href, ct);

            var fields = new Dictionary<string, string>(page.HiddenFields);
            if (send.Name is not null)
                fields[send.Name] = send.Value ?? string.Empty;
            return Sso.PostAsync(send.FormAction ?? page.FormActionUrl, new FormUrlEncodedContent(fields), ct);
        }, ct);
    }

    /// <summary>
    /// Returns null when no token is held or it has expired. It does not renew anything itself.
    /// </summary>
    public Task<string?> GetGatewayJwtAsync(CancellationToken ct = default) =>
        Task.FromResult(_token is not null && _tokenExpiresAt > DateTime.UtcNow ? _token : null);

    /// <summary>Выход: gateway-токен, SSO-cookies и ключ DPoP сбрасываются, пользователь забывается.</summary>
    public async Task InvalidateSessionAsync(CancellationToken ct = default)
    {
        // Runs first, while CurrentUserId is still set, so the user's gateway_tokens row is
        // deleted before the user is forgotten.
        await InvalidateGatewayTokenAsync(ct);
        dpopKey.Reset();
        ResetCookies();
        // Removing the file means a later TryRestoreSessionAsync finds no cookies to renew with,
        // since LoadCookies skips a missing file.
        if (_cookieJarPath is not null)
            File.Delete(_cookieJarPath);
        _pending = null;
        PendingOtp = null;
        _profile = null;
        CurrentUserId = null;
    }

    public async Task InvalidateGatewayTokenAsync(CancellationToken ct = default)
    {
        // The in-memory token is dropped even when no user is current. The database row is deleted
        // only when a user is known.
        _token = null;
        if (CurrentUserId is not { } userId)
            return;

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        await db.GatewayTokens.Where(x => x.UserId == userId).ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// С логином и паролем — обычный вход; без них — тихое продление по SSO-cookies, пароль заново
    /// не отправляется.
    /// </summary>
    public async Task<AuthResult> TryRefreshGatewaySessionAsync(
        string? login = null,
        string? password = null,
        CancellationToken ct = default)
    {
        // A full sign-in needs a non-blank login and a non-empty password; otherwise the stored
        // SSO cookies are tried.
        if (!string.IsNullOrWhiteSpace(login) && !string.IsNullOrEmpty(password))
            return await LoginAsync(login, password, false, ct);

        // Silent renewal: the session has no credentials, but it carries a PKCE verifier. A live
        // SSO session redirects straight to the code; any other page ends as Failed and is
        // reported as Error, not InvalidCredentials.
        var session = NewSession(null, null);
        return await RunAsync(session, AuthStep.Error, async () =>
            await FollowAsync(await Sso.GetAsync(AuthorizeUrl(session), ct), session, ct), ct);
    }

    /// <summary>Последний вошедший пользователь: его gateway_token, пока не истёк, иначе тихое продление.</summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken ct = default)
    {
        await using (var db = await dbContextFactory.CreateDbContextAsync(ct))
        {
            // Takes the user with the latest LastLoginAt, together with the user's token row.
            var user = await db.Users.AsNoTracking().Include(x => x.GatewayToken)
                .OrderByDescending(x => x.LastLoginAt)
                .FirstOrDefaultAsync(ct);
            if (user is null)
                return false;

            CurrentUserId = user.Id;
            _profile = ToProfile(user);
            // A missing token row leaves _token null and the expiry at its default, so the check
            // below fails and silent renewal is tried.
            _token = user.GatewayToken?.Token;
            _tokenExpiresAt = user.GatewayToken?.ExpiresAt ?? default;
            LoadCookies(user.CookieJarPath);
        }

        if (await GetGatewayJwtAsync(ct) is not null)
            return true;

        // Only a received code counts as restored. A code page or a failure falls through and
        // forgets the user.
        if ((await TryRefreshGatewaySessionAsync(ct: ct)).Step == AuthStep.Success)
            return true;

        CurrentUserId = null;
        _profile = null;
        return false;
    }

    public async Task<UserProfile?> GetCurrentUserProfileAsync(CancellationToken ct = default)
    {
        if (CurrentUserId is not { } userId)
            return null;

        // The profile is cached. It is read from the users row only when not already held, and it
        // stays null if the row is missing, so the lookup repeats on the next call.
        if (_profile is null)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(ct);
            var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId, ct);
            _profile = user is null ? null : ToProfile(user);
        }

        return _profile;
    }

    /// <summary>
    /// Reads check-login again and rewrites the users row. The email passed is null, so the stored
    /// email is kept.
    /// </summary>
    public async Task<UserProfile?> RefreshUserProfileAsync(CancellationToken ct = default) =>
        CurrentUserId is { } userId ? await SaveUserAsync(userId, null, ct) : null;

    private async Task<AuthResult> RunAsync(
        SsoPendingAuthSession session,
        AuthStep failStep,
        Func<Task<SsoFlowResult>> flow,
        CancellationToken ct)
    {
        try
        {
            var result = await flow();
            // A received code completes the login, and Failed maps to the caller's failStep. Any
            // other step is treated as a code page.
            if (result.Step == SsoFlowStep.AuthorizationCodeReceived)
                return await CompleteAsync(session, result.AuthorizationCode!, ct);

            if (result.Step == SsoFlowStep.Failed)
                return AuthResult.Fail(failStep, result.ErrorMessage ?? "Не удалось войти в SSO.");

            var page = result.OtpPage!;
            // The session is kept so the next OTP call resumes it with the same PKCE verifier that
            // CompleteAsync will need.
            _pending = session;
            PendingOtp = new OtpChallenge
            {
                Channels = page.AlternateSends.Select(x => x.Label).ToList(),
                Hint = SsoOtpMarkup.Prompt(page),
                RepeatAfterSeconds = page.RepeatAfterSeconds,
                RepeatCaption = page.RepeatCaption,
            };
            // The code page shown again with an error means the code was wrong.
            return page.ErrorText is { } error
                ? AuthResult.Fail(AuthStep.InvalidOtp, error)
                : AuthResult.NeedTwoFactor(PendingOtp.Hint);
        }
        catch (Ek5GatewayException ex)
        {
            // Gateway errors end the pending confirmation. SsoConfirmationEndedException, which
            // arrives through this clause, also asks the UI to leave the code page.
            _pending = null;
            PendingOtp = null;
            return AuthResult.Fail(AuthStep.Error, ex.Message, leaveCodePage: ex is SsoConfirmationEndedException);
        }
        catch (GatewayClientException ex)
        {
            // GatewayClientException is an HttpRequestException, so this clause must stay above
            // the network clause, or gateway refusals would be reported as a lost connection. The
            // pending session is kept here.
            return AuthResult.Fail(AuthStep.Error, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return AuthResult.Fail(AuthStep.NetworkError, $"Нет связи с ЭК5: {ex.Message}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or UnauthorizedAccessException)
        {
            return AuthResult.Fail(AuthStep.Error, ex.Message);
        }
    }

    private async Task<AuthResult> OtpStepAsync(
        Func<SsoPendingAuthSession, SsoPageInfo, Task<HttpResponseMessage>> send,
        CancellationToken ct)
    {
        // Needs a session left on a code page by RunAsync; without one the result also asks the UI
        // to leave the code page.
        if (_pending is not { OtpPage: { } page } session)
            return AuthResult.Fail(AuthStep.Error, "Нет ожидающего подтверждения. Войдите заново.", leaveCodePage: true);

        return await RunAsync(session, AuthStep.Error, async () =>
        {
            // The thrown exception reaches RunAsync's gateway-error clause, which clears _pending
            // and PendingOtp.
            var result = await FollowAsync(await send(session, page), session, ct);
            // Back on the login page: the confirmation session has ended.
            return result.Step == SsoFlowStep.Failed
                ? throw new SsoConfirmationEndedException(result.ErrorMessage ?? "Время подтверждения истекло. Войдите заново.")
                : result;
        }, ct);
    }

    /// <summary>Follows SSO redirects by hand up to the redirect_uri with the code, or to a page.</summary>
    private async Task<SsoFlowResult> FollowAsync(HttpResponseMessage response, SsoPendingAuthSession session, CancellationToken ct)
    {
        // Only the part before # is kept, because targets are matched by prefix against it.
        var redirectBase = Options.OAuthRedirectUri.Split('#')[0];
        while (SsoFormParser.IsRedirectStatusCode(response.StatusCode) && response.Headers.Location is { } location)
        {
            // Location may be relative, so it is resolved against the request that produced this
            // response.
            var target = new Uri(response.RequestMessage!.RequestUri!, location).ToString();
            response.Dispose();
            // The redirect_uri itself is never fetched. With response_mode=fragment, the code or
            // error is read from the target URL.
            if (target.StartsWith(redirectBase, StringComparison.OrdinalIgnoreCase))
            {
                return SsoFormParser.TryExtractAuthCode(target) is { } code
                    ? SsoFlowResult.CodeReceived(code)
                    : SsoFlowResult.Failed(SsoFormParser.TryExtractOAuthError(target) ?? "SSO не вернул код авторизации.");
            }

            response = await Sso.GetAsync(target, ct);
        }

        using (response)
        {
            var url = response.RequestMessage!.RequestUri!.ToString();
            var html = await ReadPageAsync(response, ct);
            // Any page other than the code page ends the flow as Failed with that page's error
            // text, for example the login form shown again.
            if (!SsoPageDetector.IsOtpPage(html))
                return SsoFlowResult.Failed(_parser.ParsePage(html, url).ErrorText ?? "Сессия SSO завершена. Войдите заново.");

            // Stores the code page on the session; OtpRequired and the later OTP steps read it
            // from there.
            SsoOtpMarkup.Remember(session, html, url);
            return SsoFlowResult.OtpRequired(session.OtpPage!);
        }
    }

    /// <summary>Code → SSO token (PKCE) → gateway_token → profile; then the users and gateway_tokens rows.</summary>
    private async Task<AuthResult> CompleteAsync(SsoPendingAuthSession session, string code, CancellationToken ct)
    {
        // The verifier must match the challenge sent in AuthorizeUrl for this session, which is
        // why the pending session is carried through the code page.
        var tokenRequest = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = Options.OAuthRedirectUri,
            ["client_id"] = Options.OAuthClientId,
            ["code_verifier"] = session.Credentials.CodeVerifier!,
        };
        using var response = await Sso.PostAsync(RealmUrl("/protocol/openid-connect/token"), new FormUrlEncodedContent(tokenRequest), ct);
        // Parsing happens before the status check, so a non-JSON error body throws JsonException,
        // which RunAsync reports as Error.
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode || !json.RootElement.TryGetProperty("access_token", out var accessToken))
        {
            var reason = json.RootElement.TryGetProperty("error_description", out var d) ? d.GetString() : response.ReasonPhrase;
            throw new Ek5GatewayException($"SSO не выдал токен: {reason}");
        }

        // Cleared before the gateway login, so GetGatewayJwtAsync returns null during that call.
        _token = null;
        var login = await Gateway.PostAsync<GatewayLoginRequest, GatewayLoginResponse>(
            "login", new GatewayLoginRequest(accessToken.GetString()!), ct);
        if (string.IsNullOrEmpty(login?.GatewayToken))
            throw new Ek5GatewayException("backend-gw/login не выдал gateway_token.");

        _token = login.GatewayToken;
        // The expiry is counted from local receipt time: ExpiresIn 3600 gives one hour from now in
        // UTC.
        _tokenExpiresAt = DateTime.UtcNow.AddSeconds(login.ExpiresIn);
        var profile = await SaveUserAsync(login.UserId, session.Credentials.Username, ct);
        // CurrentUserId is set only after the users row has been written.
        CurrentUserId = login.UserId;
        _pending = null;
        PendingOtp = null;
        return AuthResult.Success(login.UserId, profile.DisplayName, profile.OfficeUuid, profile.OfficeCode, profile.OfficeCity);
    }

    /// <summary>Reads check-login and writes the users row (with its gateway_tokens row and cookie jar).</summary>
    private async Task<UserProfile> SaveUserAsync(int userId, string? email, CancellationToken ct)
    {
        // An empty or unreadable reply becomes an Ek5GatewayException rather than an empty
        // profile.
        var checkLogin = CheckLoginResponseParser.TryParse(await Gateway.GetRawAsync("check-login", ct) ?? string.Empty)
                         ?? throw new Ek5GatewayException("Не удалось прочитать профиль сотрудника.");

        await using var db = await dbContextFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        var user = await db.Users.Include(x => x.GatewayToken).FirstOrDefaultAsync(x => x.Id == userId, ct);
        if (user is null)
        {
            // A new user gets the email passed in, or an empty one when none is given.
            user = new UserEntity { Id = userId, Email = email ?? string.Empty, CreatedAt = now };
            db.Users.Add(user);
        }

        // A blank email, as in silent renewal or a profile refresh, keeps the stored one.
        if (!string.IsNullOrWhiteSpace(email))
            user.Email = email;
        // The display name falls back to the email when check-login gives none.
        user.DisplayName = checkLogin.DisplayName ?? user.Email;
        user.OfficeUuid = checkLogin.OfficeUuid;
        user.OfficeCode = checkLogin.OfficeCode;
        user.OfficeCity = checkLogin.OfficeCity;
        user.LastLoginAt = now;
        // The cookie jar sits beside the database file.
        user.CookieJarPath ??= Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(db.Database.GetDbConnection().DataSource))!,
            $"sso-cookies-{userId}.json");
        // Without a current token, the existing gateway_tokens row is left unchanged.
        if (_token is not null)
        {
            user.GatewayToken ??= new GatewayTokenEntity { Token = _token };
            user.GatewayToken.Token = _token;
            user.GatewayToken.ExpiresAt = _tokenExpiresAt;
            user.GatewayToken.ObtainedAt = now;
        }

        await db.SaveChangesAsync(ct);
        // The cookie file is written after the database save and is fully replaced each time with
        // every cookie the container holds.
        _cookieJarPath = user.CookieJarPath;
        var cookies = _cookies.GetAllCookies()
            .Select(c => new SavedCookie(c.Name, c.Value, c.Domain, c.Path, c.Expires, c.Secure, c.HttpOnly));
        await File.WriteAllTextAsync(_cookieJarPath, JsonSerializer.Serialize(cookies), ct);
        return _profile = ToProfile(user);
    }

    private void LoadCookies(string? path)
    {
        // Cookies are loaded into a fresh container, and the SSO client is rebuilt on its next use
        // so that it sends them.
        ResetCookies();
        _cookieJarPath = path;
        if (path is null || !File.Exists(path))
            return;

        foreach (var c in JsonSerializer.Deserialize<List<SavedCookie>>(File.ReadAllText(path)) ?? [])
            _cookies.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain) { Expires = c.Expires, Secure = c.Secure, HttpOnly = c.HttpOnly });
    }

    /// <summary>
    /// The client is disposed and dropped along with the container, because a live client would
    /// keep using its handler's old container.
    /// </summary>
    private void ResetCookies()
    {
        _sso?.Dispose();
        _sso = null;
        _cookies = new CookieContainer();
    }

    private HttpClient CreateSsoClient()
    {
        // Redirects are off so that FollowAsync sees each Location and can stop at the
        // redirect_uri instead of fetching it.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = _cookies })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        http.DefaultRequestHeaders.TryAddWithoutValidation("Origin", Options.Origin);
        http.DefaultRequestHeaders.TryAddWithoutValidation("Referer", Options.Referer);
        return http;
    }

    /// <summary>
    /// Username and password are null for silent renewal; the null-forgiving operators only satisfy
    /// the required non-null types.
    /// </summary>
    private static SsoPendingAuthSession NewSession(string? email, string? password) => new()
    {
        Credentials = new AuthCredentials
        {
            Username = email!,
            Password = password!,
            CodeVerifier = PkceHelper.GenerateCodeVerifier(),
        },
    };

    private string AuthorizeUrl(SsoPendingAuthSession session) =>
        RealmUrl("/protocol/openid-connect/auth")
        + "?client_id=" + Uri.EscapeDataString(Options.OAuthClientId)
        + "&redirect_uri=" + Uri.EscapeDataString(Options.OAuthRedirectUri)
        + "&response_type=code&response_mode=fragment&scope=openid"
        + "&state=" + Guid.NewGuid().ToString("N")
        + "&code_challenge=" + PkceHelper.CreateCodeChallenge(session.Credentials.CodeVerifier!)
        + "&code_challenge_method=S256";

    /// <summary>
    /// Trimming the trailing slash avoids a double slash before the path.
    /// </summary>
    private string RealmUrl(string path) => Options.SsoRealmUrl.TrimEnd('/') + path;

    /// <summary>
    /// A non-success status throws HttpRequestException, which RunAsync reports as NetworkError
    /// with this text.
    /// </summary>
    private static async Task<string> ReadPageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A refusal (403 WAF, 429) keeps its status in the message, so SsoBan can recognise it.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"SSO: {(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);

        return await response.Content.ReadAsStringAsync(ct);
    }

    private static UserProfile ToProfile(UserEntity user) => new()
    {
        DisplayName = user.DisplayName ?? user.Email,
        Email = user.Email,
        OfficeUuid = user.OfficeUuid,
        OfficeCode = user.OfficeCode,
        OfficeCity = user.OfficeCity,
    };

    private sealed record GatewayLoginRequest(string Token);

    private sealed record GatewayLoginResponse(string? GatewayToken, int ExpiresIn, int UserId);

    /// <summary>
    /// Holds the cookie fields that LoadCookies needs to rebuild each Cookie.
    /// </summary>
    private sealed record SavedCookie(string Name, string Value, string Domain, string Path, DateTime Expires, bool Secure, bool HttpOnly);
}
