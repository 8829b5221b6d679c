/*
 * Abstracts sending one message object outward; cancellation is optional.
 */
namespace Sysaro.App.Bridge;

public interface IBridgeTransport
{
    Task SendAsync(object message, CancellationToken cancellationToken = default);
}
