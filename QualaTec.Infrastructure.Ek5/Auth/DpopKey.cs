using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QualaTec.Infrastructure.Ek5.Auth;

/// <summary>
/// Ключ DPoP устройства (ES256, P-256): каждый запрос к backend-gw несёт доказательство владения
/// ключом — JWT, подписанный им, на метод и адрес запроса.
/// </summary>
public sealed class DpopKey
{
    private ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>Доказательство для заголовка <c>DPoP</c>; адрес берётся без query и fragment.</summary>
    public string CreateProof(HttpMethod method, Uri uri)
    {
        var point = _key.ExportParameters(false).Q;
        var header = new
        {
            typ = "dpop+jwt",
            alg = "ES256",
            jwk = new { kty = "EC", crv = "P-256", x = Base64Url.EncodeToString(point.X), y = Base64Url.EncodeToString(point.Y) },
        };
        var payload = new
        {
            jti = Guid.NewGuid().ToString("N"),
            htm = method.Method,
            htu = uri.GetLeftPart(UriPartial.Path),
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        var signingInput = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header)) + "."
                           + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload));
        // ECDsa signs in the IEEE P1363 form (r‖s, 64 bytes) that JWS ES256 expects.
        var signature = _key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256);
        return signingInput + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>Новый ключ: прежние доказательства больше не подходят.</summary>
    public void Reset() => Interlocked.Exchange(ref _key, ECDsa.Create(ECCurve.NamedCurves.nistP256)).Dispose();
}
