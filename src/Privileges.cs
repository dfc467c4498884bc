/*
 * Enables the backup and restore privileges on the current process token, with one
 * AdjustTokenPrivileges call per privilege. A static flag makes every later call return at once,
 * even when the first attempt failed. Failures are not reported, so the process simply continues
 * with the rights it already has.
 */
using System.Runtime.InteropServices;

namespace DiskSnap;

/// <summary>
/// Sicherungs-/Wiederherstellungs-Privilegien im eigenen Token einschalten: Dateien lesen und schreiben, die
/// üblicherweise gesperrt sind. Wirkt nur, wenn der Token diese Privilegien besitzt (z.B. erhöhter Administrator).
/// </summary>
internal static class Privileges
{
    /// <summary>
    /// Mirrors TOKEN_PRIVILEGES with a single LUID_AND_ATTRIBUTES entry; Pack = 4 places the 8-byte
    /// LUID directly after the count, as in the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokPriv1Luid { public int Count; public long Luid; public int Attr; }
    const int TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008, SE_PRIVILEGE_ENABLED = 0x00000002;
    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokPriv1Luid state, int len, IntPtr prev, IntPtr retLen);
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    static extern bool CloseHandle(IntPtr h);
    static bool done;

    public static void EnableBackup()
    {
        if (done) return;
        done = true;
        foreach (var name in new[] { "SeBackupPrivilege", "SeRestorePrivilege" })
        {
            IntPtr token;
            // If the token cannot be opened, the method returns and no remaining privilege is
            // tried.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return;
            try
            {
                var st = new TokPriv1Luid { Count = 1, Attr = SE_PRIVILEGE_ENABLED };
                // AdjustTokenPrivileges can only enable privileges the token already holds; a
                // missing one leaves the token unchanged.
                if (LookupPrivilegeValue(null, name, out st.Luid)) AdjustTokenPrivileges(token, false, ref st, 0, IntPtr.Zero, IntPtr.Zero);
            }
            finally { CloseHandle(token); }
        }
    }
}
