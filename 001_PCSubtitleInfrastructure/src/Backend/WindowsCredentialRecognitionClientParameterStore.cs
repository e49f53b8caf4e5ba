/*
 * Stores one string as a Windows generic credential through advapi32 P/Invoke, kept as UTF-8 bytes
 * in the credential blob. IsConfigured and Read share TryRead, which treats "not found" as absence
 * and throws Win32Exception for any other error. Write pins the byte array while CredWrite runs,
 * and Delete reports absence as false.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Keeps the recognition client parameters as one generic credential of the current user in the
/// Windows Credential Manager, stored as UTF-8. Windows only; a failing call throws Win32Exception.
/// </summary>
public sealed class WindowsCredentialRecognitionClientParameterStore : IRecognitionClientParameterStore
{
    private const string TargetName = "PCSubtitle/RecognitionClientParameters";
    /// <summary>
    /// Win32 constants: credential type generic, persistence local machine, and ERROR_NOT_FOUND.
    /// </summary>
    private const uint GenericCredential = 1;
    private const uint PersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Absence gives false, but any other Win32 error throws rather than returning false.
    /// </summary>
    public bool IsConfigured() => TryRead(out _);

    public string Read() =>
        TryRead(out var value) ? value : throw new Win32Exception(ErrorNotFound);

    public void Write(string value)
    {
        var blob = Encoding.UTF8.GetBytes(value);
        // Pinning keeps the array in place while CredWrite reads from its address; the handle is
        // freed in finally even when the write fails.
        var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
        try
        {
            var credential = new NativeCredential
            {
                Type = GenericCredential,
                TargetName = TargetName,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = handle.AddrOfPinnedObject(),
                Persist = PersistLocalMachine,
                UserName = Environment.UserName,
            };
            // Writing again under the same target name and type replaces the stored value.
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            handle.Free();
        }
    }

    public bool Delete()
    {
        // False only for ERROR_NOT_FOUND, so deleting an absent credential is not an error.
        if (CredDelete(TargetName, GenericCredential, 0))
        {
            return true;
        }

        var error = Marshal.GetLastWin32Error();
        return error == ErrorNotFound ? false : throw new Win32Exception(error);
    }

    private static bool TryRead(out string value)
    {
        // On a false return, value is empty.
        value = string.Empty;
        if (!CredRead(TargetName, GenericCredential, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound ? false : throw new Win32Exception(error);
        }

        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(pointer);
            var blob = new byte[credential.CredentialBlobSize];
            // A zero-size blob reads as an empty string and skips the copy from the native
            // pointer.
            if (blob.Length > 0)
            {
                Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            }

            value = Encoding.UTF8.GetString(blob);
            return true;
        }
        finally
        {
            // Frees the buffer CredRead allocated, only after the struct and blob have been copied
            // out.
            CredFree(pointer);
        }
    }

    /// <summary>
    /// Field order and the Unicode charset must match the native CREDENTIALW layout; reordering
    /// fields would break marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string? TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// SetLastError is false here: CredFree reports no error.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = false)]
    private static extern void CredFree(IntPtr buffer);
}
