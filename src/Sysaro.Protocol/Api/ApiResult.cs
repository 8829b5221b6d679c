/*
 * Carries an HTTP status, a success flag, an optional typed body and optional error text.
 */
using System.Net;

namespace Sysaro.Protocol.Api;

public sealed record ApiResult<T>(HttpStatusCode StatusCode, bool IsSuccess, T? Body, string? Error);
