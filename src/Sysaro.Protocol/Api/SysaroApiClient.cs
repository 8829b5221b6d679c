/*
 * A typed client for the flight API in which each public method maps to one endpoint and passes
 * method, relative path, optional JSON body and token need to the private SendAsync. SendAsync
 * rejects token-bound calls when no token is held. It then sends through the retry policy with a
 * request factory, so every attempt gets its own headers and content. A non-success status becomes
 * a SysaroApiException with the server's error text or a fallback, and a success body is read as
 * JSON, where an empty result also throws.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Api;

public sealed class SysaroApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and null properties are left
    /// out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;
    private readonly string? _token;
    private readonly string _clientVersion;
    private readonly RetryPolicy _retryPolicy;

    public SysaroApiClient(HttpClient httpClient, string? token = null, string clientVersion = ProtocolDefaults.ClientVersion, RetryPolicy? retryPolicy = null)
    {
        _httpClient = httpClient;
        // A blank or whitespace token is stored as none, so token-bound calls later fail before
        // any request is sent.
        _token = string.IsNullOrWhiteSpace(token) ? null : token;
        _clientVersion = clientVersion;
        _retryPolicy = retryPolicy ?? RetryPolicy.Default;

        // All paths below are relative, so a base address is needed; a caller-supplied one is kept
        // and the default is set only when none exists.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(ProtocolDefaults.DefaultBaseUrl);
        }
    }

    /// <summary>
    /// The two pairing calls need no token and carry no Authorization header; as POSTs they are
    /// retried only on 429.
    /// </summary>
    public Task<PairStartResponse> StartPairingAsync(string deviceName, CancellationToken cancellationToken = default)
        => SendAsync<PairStartResponse>(HttpMethod.Post, "/api/client/pair/start", new PairStartRequest(deviceName), requiresToken: false, cancellationToken);

    public Task<PairPollResponse> PollPairingAsync(string deviceCode, CancellationToken cancellationToken = default)
        => SendAsync<PairPollResponse>(HttpMethod.Post, "/api/client/pair/poll", new PairPollRequest(deviceCode), requiresToken: false, cancellationToken);

    public Task<HelloResponse> HelloAsync(CancellationToken cancellationToken = default)
        => SendAsync<HelloResponse>(HttpMethod.Get, "/api/client/hello", null, requiresToken: true, cancellationToken);

    public Task<StartFlightResponse> StartFlightAsync(StartFlightRequest request, CancellationToken cancellationToken = default)
        => SendAsync<StartFlightResponse>(HttpMethod.Post, "/api/client/flights/start", request, requiresToken: true, cancellationToken);

    /// <summary>
    /// Escaping keeps the id a single path segment; an id containing '/' is sent as %2F.
    /// </summary>
    public Task<PositionsResponse> SendPositionsAsync(string flightId, IReadOnlyList<PositionPoint> points, CancellationToken cancellationToken = default)
        => SendAsync<PositionsResponse>(
            HttpMethod.Post,
            $"/api/client/flights/{Uri.EscapeDataString(flightId)}/positions",
            new PositionsRequest(points),
            requiresToken: true,
            cancellationToken);

    public Task<EventsResponse> SendEventsAsync(string flightId, IReadOnlyList<FlightEvent> events, CancellationToken cancellationToken = default)
        => SendAsync<EventsResponse>(
            HttpMethod.Post,
            $"/api/client/flights/{Uri.EscapeDataString(flightId)}/events",
            new EventsRequest(events),
            requiresToken: true,
            cancellationToken);

    /// <summary>
    /// A null reason is dropped from the JSON body because JsonOptions skips nulls when writing.
    /// </summary>
    public Task<EndFlightResponse> EndFlightAsync(string flightId, string status, long t, CancellationToken cancellationToken = default, string? reason = null)
        => SendAsync<EndFlightResponse>(
            HttpMethod.Post,
            $"/api/client/flights/{Uri.EscapeDataString(flightId)}/end",
            new EndFlightRequest(status, t, reason),
            requiresToken: true,
            cancellationToken);

    public Task<EmergencyResponse> DeclareEmergencyAsync(string flightId, string reason, CancellationToken cancellationToken = default)
        => SendAsync<EmergencyResponse>(
            HttpMethod.Post,
            $"/api/client/flights/{Uri.EscapeDataString(flightId)}/emergency",
            new EmergencyRequest(reason),
            requiresToken: true,
            cancellationToken);

    public Task<ActiveFlightResponse> GetActiveFlightAsync(CancellationToken cancellationToken = default)
        => SendAsync<ActiveFlightResponse>(HttpMethod.Get, "/api/client/flights/active", null, requiresToken: true, cancellationToken);

    public Task<FlightsResponse> GetFlightsAsync(CancellationToken cancellationToken = default)
        => SendAsync<FlightsResponse>(HttpMethod.Get, "/api/client/flights", null, requiresToken: true, cancellationToken);

    public Task<FlightReportResponse> GetFlightReportAsync(string flightId, CancellationToken cancellationToken = default)
        => SendAsync<FlightReportResponse>(HttpMethod.Get, $"/api/client/flights/{Uri.EscapeDataString(flightId)}/report", null, requiresToken: true, cancellationToken);

    /// <summary>
    /// The ICAO code is upper-cased invariantly before escaping, so 'eddf' and 'EDDF' request the
    /// same path.
    /// </summary>
    public Task<QnhResponse> GetQnhAsync(string icao, CancellationToken cancellationToken = default)
        => SendAsync<QnhResponse>(HttpMethod.Get, $"/api/client/qnh/{Uri.EscapeDataString(icao.ToUpperInvariant())}", null, requiresToken: true, cancellationToken);

    public Task<BookingsResponse> GetBookingsAsync(CancellationToken cancellationToken = default)
        => SendAsync<BookingsResponse>(HttpMethod.Get, "/api/client/bookings", null, requiresToken: true, cancellationToken);

    public Task<CreateBookingResponse> CreateBookingAsync(CreateBookingRequest request, CancellationToken cancellationToken = default)
        => SendAsync<CreateBookingResponse>(HttpMethod.Post, "/api/client/bookings", request, requiresToken: true, cancellationToken);

    /// <summary>
    /// Cancelling is a POST with the id in the body, so a 5xx answer is not retried.
    /// </summary>
    public Task<CancelBookingResponse> CancelBookingAsync(int id, CancellationToken cancellationToken = default)
        => SendAsync<CancelBookingResponse>(HttpMethod.Post, "/api/client/bookings/cancel", new CancelBookingRequest(id), requiresToken: true, cancellationToken);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool requiresToken,
        CancellationToken cancellationToken)
    {
        // This check runs before any network traffic, so a missing token never reaches the server.
        if (requiresToken && _token is null)
        {
            throw new InvalidOperationException("This API call requires a token.");
        }

        // The factory lambda rebuilds the request per attempt; the final response, whatever its
        // status, is disposed when this method returns.
        using var response = await _retryPolicy.SendAsync(
            () => CreateRequest(method, path, body, requiresToken),
            _httpClient,
            cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
            throw new SysaroApiException(response.StatusCode, error);
        }

        var result = await ReadJsonAsync<T>(response, cancellationToken).ConfigureAwait(false);
        // Null comes from a zero Content-Length or a literal JSON null and is reported with the
        // success status code.
        return result ?? throw new SysaroApiException(response.StatusCode, "The server returned an empty response.");
    }

    private HttpRequestMessage CreateRequest(
        HttpMethod method,
        string path,
        object? body,
        bool requiresToken)
    {
        var request = new HttpRequestMessage(method, path);
        // The version header is added without format validation.
        request.Headers.TryAddWithoutValidation("X-Client-Version", _clientVersion);

        // Only token-bound calls get the bearer header, so pairing calls send none even when a
        // token is held.
        if (requiresToken && _token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        return request;
    }

    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only a declared length of zero short-circuits; when the length is unknown the body is
        // still parsed.
        if (response.Content.Headers.ContentLength == 0)
        {
            return default;
        }

        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorResponse? error;
        // A non-JSON error body, such as an HTML page, throws JsonException here, which is
        // swallowed so the fallback text is used.
        try
        {
            error = await ReadJsonAsync<ErrorResponse>(response, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            error = null;
        }

        // With no error field, a 503 yields "Server returned 503 ServiceUnavailable.".
        return error?.Error ?? $"Server returned {(int)response.StatusCode} {response.StatusCode}.";
    }
}
