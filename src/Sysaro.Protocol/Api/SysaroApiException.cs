/*
 * Raised for a failed API call, keeping the HTTP status code next to the message.
 */
using System.Net;

namespace Sysaro.Protocol.Api;

public sealed class SysaroApiException : Exception
{
    public SysaroApiException(HttpStatusCode statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
