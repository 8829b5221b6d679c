/*
 * Saves, reads and deletes one token string through the Win32 Credential Manager functions in
 * advapi32. It marshals a Credential struct whose field order follows the native CREDENTIALW
 * layout. The blob is treated as UTF-16 text, two bytes per character. Every method finishes
 * synchronously and returns an already completed task. A missing credential is not an error when
 * reading or deleting.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Sysaro.Protocol;
using Sysaro.Protocol.Security;

namespace Sysaro.App;

/// <summary>Keeps the client token in Windows Credential Manager, as a generic credential named
/// <see cref="ProtocolDefaults.CredentialTarget"/>.</summary>
public sealed class CredentialTokenStore : ITokenStore
{
    /// <summary>
    /// These are the Win32 values for a generic credential and for persistence on the local
    /// machine, which keeps the credential across logon sessions on this machine. ErrorNotFound is
    /// Win32's not-found error.
    /// </summary>
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public Task<string?> ReadTokenAsync(CancellationToken cancellationToken = default)
    {
        if (!CredRead(ProtocolDefaults.CredentialTarget, GenericCredential, 0, out var pointer))
        {
            // The error is read straight after the failing call; SetLastError on the import keeps
            // it from being overwritten.
            var error = Marshal.GetLastWin32Error();
            // No stored credential reads as null; any other failure throws.
            return error == ErrorNotFound ? Task.FromResult<string?>(null) : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // The blob size is in bytes and is halved to get characters, so a 10-byte blob gives 5
            // characters. An empty blob reads as null.
            var token = credential.CredentialBlobSize == 0
                ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            return Task.FromResult(token);
        }
        finally
        {
            // The buffer from CredRead is released with CredFree once the string has been copied
            // out of it.
            CredFree(pointer);
        }
    }

    public Task SaveTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // The copy's terminator is not counted. The size below is Length times 2 bytes, so "tok"
        // stores 6 bytes.
        var blob = Marshal.StringToCoTaskMemUni(token);
        try
        {
            var credential = new Credential
            {
                Type = GenericCredential,
                TargetName = ProtocolDefaults.CredentialTarget,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)token.Length * 2,
                Persist = PersistLocalMachine,
                UserName = Environment.UserName,
            };
            // Writing again with the same target and type replaces the stored credential.
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // The unmanaged copy is freed whether the write succeeded or threw.
            Marshal.FreeCoTaskMem(blob);
        }

        return Task.CompletedTask;
    }

    public Task DeleteTokenAsync(CancellationToken cancellationToken = default)
    {
        // The pattern captures the last error. Not-found is ignored, so deleting an absent token
        // succeeds.
        if (!CredDelete(ProtocolDefaults.CredentialTarget, GenericCredential, 0) && Marshal.GetLastWin32Error() is var error && error != ErrorNotFound)
        {
            throw new Win32Exception(error);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sequential Unicode layout: the field order and string marshalling must match the native
    /// structure for the pointer conversions to read it correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
