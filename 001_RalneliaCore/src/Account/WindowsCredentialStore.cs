/*
 * Keeps the login token in the Windows Credential Manager as a generic credential, under a target
 * name derived from the server host. The token is stored as UTF-8 bytes in the credential blob.
 * Read and Delete treat ERROR_NOT_FOUND as "no credential" and throw Win32Exception for any other
 * failure. Credential mirrors the native CREDENTIALW layout that the advapi32 calls marshal.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace Ralnelia.Core.Account;

/// <summary>
/// 把登录凭据存进 Windows 凭据管理器。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialStore : ICredentialStore
{
    private const int CredTypeGeneric = 1;
    /// <summary>
    /// Local-machine persistence keeps the credential across logon sessions for this user on this
    /// machine.
    /// </summary>
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <param name="target">凭据管理器里的名字，例如 <c>Ralnelia/server.example</c>。</param>
    public WindowsCredentialStore(Uri server, string? target = null)
    {
        // Without an explicit target, a server on host h is stored under "Ralnelia/h".
        Target = target ?? $"Ralnelia/{server.Host}";
    }

    public string Target { get; }

    public string? Read()
    {
        // CredRead allocates the native buffer; the finally block frees it only after the blob has
        // been copied into managed bytes.
        if (!CredRead(Target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new System.ComponentModel.Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // 没有内容或长度为零时视为没有凭据。
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0) return null;
            // An empty token written by Write reads back as null, because a zero-size blob counts
            // as absent.
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CredFree(pointer); }
    }

    public void Write(string token)
    {
        var bytes = Encoding.UTF8.GetBytes(token);
        // The blob is freed in finally whether or not CredWrite succeeds.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = Target,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = "Ralnelia"
            };
            if (!CredWrite(ref credential, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    public void Delete()
    {
        // A missing credential is not an error, so Delete can be called repeatedly.
        if (!CredDelete(Target, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound) throw new System.ComponentModel.Win32Exception(error);
        }
    }

    /// <summary>
    /// Field order and types must match CREDENTIALW exactly, or PtrToStructure and CredWrite will
    /// read the wrong memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);
}
