/*
 * Sends an HTTP request up to a set number of attempts, building a fresh request from the factory
 * for each one and waiting between them. A 429 is retried for any method, and a 5xx for every
 * method except POST. Any other status, or reaching the attempt limit, hands the response back to
 * the caller, who then owns it. The wait is the server's Retry-After delta when one is given,
 * otherwise a doubling backoff capped at the maximum delay.
 */
using System.Net;

namespace Sysaro.Protocol.Api;

public sealed class RetryPolicy
{
    public static readonly RetryPolicy Default = new(4, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(15));
    private readonly int _maxAttempts;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _maxDelay;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public RetryPolicy(int maxAttempts, TimeSpan initialDelay, TimeSpan maxDelay, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        }

        _maxAttempts = maxAttempts;
        _initialDelay = initialDelay;
        _maxDelay = maxDelay;
        _delay = delay ?? Task.Delay;
    }

    public async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        HttpClient client,
        CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A new message is built each time because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            var request = requestFactory();
            var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!ShouldRetry(response.StatusCode, request.Method) || attempt >= _maxAttempts)
            {
                return response;
            }

            var delay = response.Headers.RetryAfter?.Delta ?? BackoffFor(attempt);
            response.Dispose();
            await _delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private TimeSpan BackoffFor(int attempt)
    {
        // With Default (4 attempts, 1 s start, 15 s cap), the waits after attempts 1, 2 and 3 are
        // 1 s, 2 s and 4 s. Attempt 4 returns whatever it gets.
        var multiplier = Math.Pow(2, attempt - 1);
        return TimeSpan.FromMilliseconds(Math.Min(_initialDelay.TotalMilliseconds * multiplier, _maxDelay.TotalMilliseconds));
    }

    /// <summary>A 5xx may come after the server stored a POST, so only a 429 sends a POST again.</summary>
    private static bool ShouldRetry(HttpStatusCode statusCode, HttpMethod method)
    {
        return statusCode == HttpStatusCode.TooManyRequests || ((int)statusCode >= 500 && method != HttpMethod.Post);
    }
}
