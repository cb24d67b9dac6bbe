/*
 * An HTTP error raised for gateway calls that keeps the request path and raw response body, and
 * folds status code, path and body into its message.
 */
using System.Net;
using System.Net.Http;

namespace QualaTec.Infrastructure.Ek5;

/// <summary>
/// Gateway client errors (EK5 and TORRIREL Delivery).
/// </summary>
public sealed class GatewayClientException : HttpRequestException
{
    public string Path { get; }

    public string? ResponseBody { get; }

    public GatewayClientException(HttpStatusCode statusCode, string path, string? responseBody)
        : base($"Gateway error {(int)statusCode} for {path}: {responseBody}", null, statusCode)
    {
        Path = path;
        ResponseBody = responseBody;
    }
}
