/*
 * Stores, reads and removes one secret string per target name as a generic credential in the
 * Windows Credential Manager, always under the fixed user name in UserName. Save copies the target
 * name, the user name and the UTF-16 bytes of the secret into unmanaged memory, points a
 * NativeCredential at them and passes it to CredWriteW. Load calls CredReadW, copies the returned
 * blob into managed memory and decodes it with the same encoding. Delete calls CredDeleteW. Off
 * Windows, every public method returns false or null without calling advapi32.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace SoldaRia.Utilities.Security;

/// <summary>
/// Wraps the Windows Credential Manager (Generic credential store) API.
/// Passes strings as byte blobs (UTF-16), so UTF-8 / non-ASCII scripts
/// round-trip cleanly without separate ANSI/Unicode variants.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsCredentialManager
{
    private const int CredTypeGeneric = 1;        // CRED_TYPE_GENERIC
    /// <summary>
    /// Save writes this Persist value, CRED_PERSIST_LOCAL_MACHINE, which keeps the credential
    /// across later logon sessions of the same user on this machine.
    /// </summary>
    private const int CredPersistLocalMachine = 2;
    /// <summary>
    /// Save writes this into the UserName field of every credential. Load never reads it back, so
    /// only the target name tells credentials apart.
    /// </summary>
    private const string UserName = "SoldaRia";

    /// <summary>
    /// Field order and types must match the native CREDENTIALW layout, because CredWriteW and
    /// Marshal.PtrToStructure read the struct by position. Reordering or retyping a field corrupts
    /// every read and write. String fields are IntPtr so that Save allocates and frees their memory
    /// itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public int Type;
        public IntPtr TargetName;
        public IntPtr Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public IntPtr TargetAlias;
        public IntPtr UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite([In] ref NativeCredential credential, [In] uint flags);

    // 2nd param is CRED_TYPE: 1 = Generic (CRED_TYPE_GENERIC).
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(
        string targetName,
        int type,
        int reserved,
        out IntPtr credentialPtr);

    /// <summary>
    /// SetLastError = true lets Delete read the Win32 error code through Marshal.GetLastWin32Error
    /// once the call has returned.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string targetName, int type, int flags);

    /// <summary>
    /// Releases the buffer that a successful CredRead hands back. Load calls it exactly once, in
    /// its finally block.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    public static bool Save(string targetName, string secret)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Encoding.Unicode is UTF-16LE, two bytes per char, so "abc" gives a 6-byte blob. Load
        // decodes with the same encoding, and the two must stay in step or secrets read back
        // garbled.
        byte[] secretBytes = Encoding.Unicode.GetBytes(secret);
        IntPtr targetPtr = Marshal.StringToHGlobalUni(targetName);
        IntPtr userPtr = Marshal.StringToHGlobalUni(UserName);
        IntPtr blobPtr = Marshal.AllocHGlobal(secretBytes.Length);

        try
        {
            Marshal.Copy(secretBytes, 0, blobPtr, secretBytes.Length);

            var native = new NativeCredential
            {
                Flags = 0,
                Type = CredTypeGeneric,     // CRED_TYPE_GENERIC
                TargetName = targetPtr,
                Comment = IntPtr.Zero,
                LastWritten = new System.Runtime.InteropServices.ComTypes.FILETIME(),
                CredentialBlobSize = (uint)secretBytes.Length,
                CredentialBlob = blobPtr,
                Persist = CredPersistLocalMachine,
                AttributeCount = 0,
                Attributes = IntPtr.Zero,
                TargetAlias = IntPtr.Zero,
                UserName = userPtr
            };

            // The target, user and blob buffers are freed in the finally block once this returns,
            // whether the write succeeded or not.
            return CredWrite(ref native, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(targetPtr);
            Marshal.FreeHGlobal(userPtr);
            Marshal.FreeHGlobal(blobPtr);
        }
    }

    public static string? Load(string targetName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // When the call fails, including when nothing is stored under that target, no buffer was
        // handed back, so the method returns null without calling CredFree.
        if (!CredRead(targetName, CredTypeGeneric, 0, out IntPtr credPtr))
        {
            return null;
        }

        try
        {
            var native = Marshal.PtrToStructure<NativeCredential>(credPtr);
            // A secret saved from an empty string has a zero-size blob, so it reads back as null
            // rather than as an empty string.
            if (native.CredentialBlob == IntPtr.Zero || native.CredentialBlobSize == 0)
            {
                return null;
            }

            byte[] data = new byte[native.CredentialBlobSize];
            Marshal.Copy(native.CredentialBlob, data, 0, data.Length);
            return Encoding.Unicode.GetString(data);
        }
        finally
        {
            CredFree(credPtr);
        }
    }

    public static bool Delete(string targetName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Treat ERROR_NOT_FOUND as success — deletion is idempotent
        bool ok = CredDelete(targetName, CredTypeGeneric, 0);
        // The error is read straight after CredDelete so that no later call on this thread can
        // overwrite the last-error value.
        return ok || Marshal.GetLastWin32Error() == 1168;
    }
}
