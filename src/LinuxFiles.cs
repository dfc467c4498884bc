/*
 * Serves files on Linux, reading paths directly. Stat, List and GetAttributes pass every
 * FileSystemInfo through Convert into a NativeFiles.FindData whose Attributes use the Windows bit
 * values for directory, device and reparse point. statx decides which entries that are neither
 * directories nor links are not regular files.
 */
using System.Runtime.InteropServices;

namespace DiskSnap
{
    /// <summary>
    /// Die Dateiquelle unter Linux (NAS): Pfade als "LINUX\…", Attribute als die Win32-Bits, die
    /// FolderSource prüft; gelesen wird direkt.
    /// </summary>
    internal sealed class LinuxFiles : ISourceFiles
    {
        const uint DIRECTORY = 0x10, DEVICE = 0x40, REPARSE_POINT = 0x400;

        public string Normalize(string raw)
        {
            string p = Path.GetFullPath(raw.Trim());
            // Drops a trailing slash except on "/" itself, so "/home/" becomes "/home".
            return p.Length > 1 ? p.TrimEnd('/') : p;
        }

        /// <summary>"/home/a\b" wird "LINUX\home\a＼b"; FileArchive.OriginalPath kehrt das um.</summary>
        public string RelName(string full)
            => (FileArchive.LinuxRoot + full.Replace('\\', FileArchive.LinuxBackslash).Replace('/', '\\')).TrimEnd('\\');

        /// <summary>
        /// Nothing is snapshotted here: the path is read as is, and cache, keep and log stay
        /// unused.
        /// </summary>
        public string ReadBase(string full, bool snapshot, Dictionary<string, string> cache, List<IDisposable> keep, Action<string> log) => full;

        public bool GetAttributes(string path, out uint attr)
        {
            bool ok = Stat(path, out var f);
            attr = f.Attributes;
            return ok;
        }

        public bool Stat(string path, out NativeFiles.FindData f)
        {
            FileSystemInfo i = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            f = default;
            // A dangling symlink has Exists false but still has a LinkTarget, so it counts as
            // found.
            if (!i.Exists && i.LinkTarget == null) return false;
            f = Convert(i);
            return true;
        }

        public List<NativeFiles.FindData> List(string dir)
        {
            var res = new List<NativeFiles.FindData>();
            foreach (var i in new DirectoryInfo(dir).EnumerateFileSystemInfos()) res.Add(Convert(i));
            return res;
        }

        public string Child(string dir, string name) => dir == "/" ? "/" + name : dir + "/" + name;

        /// <summary>
        /// A buffer size of 1 turns off FileStream's own buffering; FileShare.ReadWrite allows
        /// reading files that others still have open for writing.
        /// </summary>
        public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);

        public void Prepare() { }

        static NativeFiles.FindData Convert(FileSystemInfo i)
        {
            uint attr = (uint)i.Attributes;
            bool dir = (attr & DIRECTORY) != 0, link = (attr & REPARSE_POINT) != 0;
            if (!dir && !link && !IsRegular(i.FullName)) attr |= DEVICE;       // Gerät, FIFO, Socket
            return new NativeFiles.FindData
            {
                Name = i.Name, Attributes = attr,
                Size = dir || link ? 0 : ((FileInfo)i).Length,
                Modified = i.LastWriteTimeUtc.Ticks, Created = i.CreationTimeUtc.Ticks
            };
        }

        // statx hat auf allen Architekturen denselben Aufbau; st_mode liegt bei Byte 28.
        [DllImport("libc", SetLastError = true)]
        static extern int statx(int dirfd, string path, int flags, uint mask, byte[] buf);

        static bool IsRegular(string path)
        {
            var buf = new byte[256];
            // A failing call, or a libc without statx, counts as a regular file, so only an entry
            // positively read as another type gets the device bit.
            try { if (statx(-100, path, 0x100, 1, buf) != 0) return true; }   // AT_FDCWD, AT_SYMLINK_NOFOLLOW, STATX_TYPE
            catch (EntryPointNotFoundException) { return true; }
            // 0xF000 masks the file type out of st_mode; 0x8000 means a regular file.
            return (BitConverter.ToUInt16(buf, 28) & 0xF000) == 0x8000;
        }
    }
}
