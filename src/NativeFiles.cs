/*
 * Wraps the kernel32 calls the folder source uses to read the file system: List enumerates a
 * directory through FindFirstFileEx and FindNextFile, Stat reads one path's entry, GetAttributes
 * tests whether a path exists, and OpenRead returns a handle for reading. Each native find record
 * is turned into FindData, with a 64-bit size and UTC ticks in which 0 means no time.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskSnap;

internal static class NativeFiles
{
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr FindFirstFileEx(string name, int infoLevel, out WIN32_FIND_DATA data, int searchOp, IntPtr filter, int flags);
    [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool FindNextFile(IntPtr h, out WIN32_FIND_DATA data);
    [DllImport("kernel32.dll", EntryPoint = "FindClose")]
    static extern bool FindClose(IntPtr h);
    [DllImport("kernel32.dll", EntryPoint = "GetFileAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFileAttributes(string name);
    static readonly IntPtr Invalid = new IntPtr(-1);

    const int FindExInfoBasic = 1, FIND_FIRST_EX_LARGE_FETCH = 2;
    const uint GENERIC_READ = 0x80000000, FILE_SHARE_FULL = 7, OPEN_EXISTING = 3,
        FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;

    /// <summary>Eine Dateizeile: was FindFirstFileEx hergibt, in C#-Typen.</summary>
    internal struct FindData { public string Name; public uint Attributes; public long Size; public long Modified; public long Created; }

    static FindData Convert(WIN32_FIND_DATA d)
    {
        var r = new FindData();
        r.Name = d.cFileName; r.Attributes = d.dwFileAttributes;
        // The size arrives as two 32-bit halves; for example, high 1 and low 5 give 4,294,967,301
        // bytes.
        r.Size = ((long)d.nFileSizeHigh << 32) | d.nFileSizeLow;
        r.Modified = ToTicks(d.ftLastWriteTime); r.Created = ToTicks(d.ftCreationTime);
        return r;
    }

    /// <summary>
    /// A FILETIME counts 100 ns steps since 1601 UTC; zero or negative values become 0 ticks
    /// instead of being converted.
    /// </summary>
    static long ToTicks(long ft) { return ft > 0 ? DateTime.FromFileTimeUtc(ft).Ticks : 0L; }

    /// <summary>Ordnerinhalt ohne Kurznamen, mit großem Fetch; ein fehlender oder leerer Ordner liefert eine
    /// leere Liste.</summary>
    public static List<FindData> List(string dir)
    {
        var res = new List<FindData>();
        WIN32_FIND_DATA d;
        // The trailing \* pattern matches every entry, FindExInfoBasic leaves out short 8.3 names,
        // and the large-fetch flag requests bigger batches per call.
        IntPtr h = FindFirstFileEx(dir + "\\*", FindExInfoBasic, out d, 0, IntPtr.Zero, FIND_FIRST_EX_LARGE_FETCH);
        if (h == Invalid)
        {
            int err = Marshal.GetLastWin32Error();
            const int ERROR_FILE_NOT_FOUND = 2, ERROR_PATH_NOT_FOUND = 3, ERROR_NO_MORE_FILES = 18;
            // A missing directory or an empty result gives an empty list; any other error, such as
            // access denied, throws a Win32Exception, so callers can tell the two apart.
            if (err == ERROR_FILE_NOT_FOUND || err == ERROR_PATH_NOT_FOUND || err == ERROR_NO_MORE_FILES) return res;
            throw new System.ComponentModel.Win32Exception(err);
        }
        try
        {
            // The first record already comes from FindFirstFileEx, so do-while handles it before
            // FindNextFile is called; the entries for the directory itself and its parent are
            // dropped.
            do { if (d.cFileName != "." && d.cFileName != "..") res.Add(Convert(d)); }
            while (FindNextFile(h, out d));
        }
        finally { FindClose(h); }
        return res;
    }

    public static bool GetAttributes(string path, out uint attr)
    {
        attr = GetFileAttributes(path);
        return attr != 0xFFFFFFFFu;   // INVALID_FILE_ATTRIBUTES
    }

    /// <summary>Eigenschaften eines einzelnen Pfads (Datei oder Ordner).</summary>
    public static bool Stat(string path, out FindData f)
    {
        WIN32_FIND_DATA d;
        // ein einzelner Eintrag braucht keinen großen Fetch
        IntPtr h = FindFirstFileEx(path, FindExInfoBasic, out d, 0, IntPtr.Zero, 0);
        f = default(FindData);
        if (h == Invalid) return false;
        FindClose(h);
        f = Convert(d);
        return true;
    }

    /// <summary>Öffnet zum sequentiellen Lesen mit Backup-Semantik (mit SeBackupPrivilege auch ohne Leserechte).</summary>
    public static SafeFileHandle OpenRead(string path)
    {
        // Sharing mode 7 allows read, write and delete by others, so files in use can still be
        // opened; backup semantics also permits opening directories.
        var h = Native.CreateFile(path, GENERIC_READ, FILE_SHARE_FULL, IntPtr.Zero, OPEN_EXISTING,
            FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
        if (h.IsInvalid) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return h;
    }

    /// <summary>
    /// Pack = 4 matches the native layout, where the FILETIME fields are 4-byte aligned; default
    /// packing would pad after the first field and shift every later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public long ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
        /// <summary>
        /// 260 is MAX_PATH and 14 the 8.3 name buffer; both are fixed UTF-16 arrays stored inline
        /// in the record.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
    }
}
