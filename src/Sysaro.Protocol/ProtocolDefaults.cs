/*
 * Constants for the client version header, the fallback API base address and a credential target
 * name.
 */
namespace Sysaro.Protocol;

public static class ProtocolDefaults
{
    public const string ClientVersion = "0.1.0";
    public const string DefaultBaseUrl = "https://flightops.example";
    public const string CredentialTarget = "SysaroApp.ClientToken";
}
