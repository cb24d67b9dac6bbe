// Stand-in for the EK5 gateway backend-gw (not the real one): gateway_token for an SSO token, and
// every other call checked for a live Bearer token and a DPoP proof (ES256 JWT over method and URL).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ek5StandIn;

public static class GatewayEndpoints
{
    public const string Prefix = "/backend-gw";

    public sealed record LoginRequest(string? Token);

    public static void Map(WebApplication app)
    {
        var gateway = Group(app);

        gateway.MapPost("/login", (LoginRequest request, StandInState state) =>
        {
            if (request.Token is null || !state.SsoTokens.TryGetValue(request.Token, out var sso) || sso.ExpiresAt < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "invalid_sso_token" }, statusCode: 401);

            var token = StandInState.NewId();
            state.GatewayTokens[token] = new IssuedToken(sso.Employee, DateTimeOffset.UtcNow + state.GatewayTokenLifetime);
            return Results.Json(new { gatewayToken = token, expiresIn = (int)state.GatewayTokenLifetime.TotalSeconds, userId = sso.Employee.UserId });
        });

        gateway.MapGet("/check-login", (HttpContext http, StandInState state) =>
        {
            var employee = Current(http);
            var office = state.FindOffice(employee.OfficeUuid);
            return Results.Json(new
            {
                login = $"{employee.FullName} ({office?.Code})",
                employeeUuid = employee.EmployeeUuid,
                individual = new { rus = employee.FullName },
                office = office is null ? null : new { uuid = office.Uuid, systemName = office.Code, name = office.Name },
            });
        });

        CashEndpoints.Map(gateway);
    }

    /// <summary>A route group under /backend-gw whose calls need a DPoP proof and, but for /login, a live Bearer token.</summary>
    public static RouteGroupBuilder Group(WebApplication app) => app.MapGroup(Prefix).AddEndpointFilter(async (context, next) =>
    {
        var http = context.HttpContext;
        if (!HasValidProof(http.Request))
            return Results.Json(new { error = "invalid_dpop_proof" }, statusCode: 401);
        if (http.Request.Path == Prefix + "/login")
            return await next(context);

        var state = http.RequestServices.GetRequiredService<StandInState>();
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !state.GatewayTokens.TryGetValue(header["Bearer ".Length..], out var token)
            || token.ExpiresAt < DateTimeOffset.UtcNow)
            return Results.Json(new { error = "invalid_token" }, statusCode: 401);

        http.Items[nameof(Employee)] = token.Employee;
        return await next(context);
    });

    public static Employee Current(HttpContext http) => (Employee)http.Items[nameof(Employee)]!;

    /// <summary>Checks the DPoP header: an ES256 JWT signed by the key in its own header, for this method and URL.</summary>
    private static bool HasValidProof(HttpRequest request)
    {
        var parts = request.Headers["DPoP"].ToString().Split('.');
        if (parts.Length != 3)
            return false;

        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var jwk = header.RootElement.GetProperty("jwk");
            if (header.RootElement.GetProperty("typ").GetString() != "dpop+jwt"
                || header.RootElement.GetProperty("alg").GetString() != "ES256")
                return false;

            using var key = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = Base64Url.DecodeFromChars(jwk.GetProperty("x").GetString()),
                    Y = Base64Url.DecodeFromChars(jwk.GetProperty("y").GetString()),
                },
            });
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256))
                return false;

            var claims = payload.RootElement;
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}";
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("iat").GetInt64());
            return claims.GetProperty("htm").GetString() == request.Method
                   && string.Equals(claims.GetProperty("htu").GetString(), url, StringComparison.OrdinalIgnoreCase)
                   && (DateTimeOffset.UtcNow - issuedAt).Duration() < TimeSpan.FromMinutes(5);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }
}
