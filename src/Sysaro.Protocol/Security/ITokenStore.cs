/*
 * Asynchronous read, save and delete of one client token, where a read may return null.
 */
namespace Sysaro.Protocol.Security;

public interface ITokenStore
{
    Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default);
    Task SaveTokenAsync(string token, CancellationToken cancellationToken = default);
    Task DeleteTokenAsync(CancellationToken cancellationToken = default);
}
