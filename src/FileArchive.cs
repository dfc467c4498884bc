/*
 * Defines a file-backup archive format and reads it back as a browsable file system. The archive
 * opens with a 4096-byte header whose first 64 bytes carry a CRC32 at offset 64 and point to a
 * catalog. FileCatalog writes and parses the catalog as a flat list of CatEntry records in which
 * parents come before their children. FileArchive.Load reads the header and catalog, BuildTree
 * turns the records into FsEntry nodes, and CopyFile streams a file's pieces from their archive
 * offsets. WindowsFiles turns source paths into stored names and into paths to read, optionally
 * through per-volume shadow copies.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace DiskSnap
{
    // Layout constants of the file backup archive.
    internal static class FileArchiveFormat
    {
        public const string Magic = "DSFILES1", CatalogMagic = "DSCAT001";
        public const int Block = 4096;
        public const string FsName = "Dateisicherung";
        /// <summary>
        /// Size of the chunk that AlignChunk rounds to (2 MiB).
        /// </summary>
        public const long DataStart = 2097152;

        /// <summary>
        /// Rounds up to a multiple of 4096: 5000 becomes 8192, 4096 stays 4096 and 0 stays 0.
        /// AlignChunk does the same with 2 MiB, so 1 becomes 2097152.
        /// </summary>
        public static long Align(long v) { return (v + Block - 1) / Block * Block; }
        public static long AlignChunk(long v) { return (v + DataStart - 1) / DataStart * DataStart; }
    }

    internal class CatEntry
    {
        /// <summary>
        /// Index of the parent entry in the catalog list; a negative value places the entry
        /// directly under the root.
        /// </summary>
        public int Parent = -1;
        public bool IsDir;
        public string Name = "";
        public long Size;
        public long Modified;     // UTC ticks
        public long Created;      // UTC ticks
        public uint Attributes;
        // {archive offset, allocated length}
        public List<long[]> Extents = new List<long[]>();
        /// <summary>
        /// Total archive bytes reserved for the entry; it can exceed Size.
        /// </summary>
        public long Alloc { get { long s = 0; foreach (long[] e in Extents) s += e[1]; return s; } }
        /// <summary>
        /// Backslash-joined path built by Parse; it is not stored in the catalog.
        /// </summary>
        public string Path = "";

        // Splits the extents into {offset, length, file position} pieces that together cover Size bytes.
        public List<long[]> Pieces()
        {
            // Example: Size 10000 with extents {4096,8192} and {20480,4096} gives {4096,8192,0}
            // and {20480,1808,8192}. Any later extents are dropped once Size is covered.
            List<long[]> p = new List<long[]>();
            long at = 0;
            foreach (long[] e in Extents)
            {
                if (at >= Size) break;
                long n = Math.Min(e[1], Size - at);
                p.Add(new long[] { e[0], n, at });
                at += e[1];
            }
            return p;
        }
    }

    internal static class FileCatalog
    {
        public static byte[] Serialize(List<CatEntry> entries)
        {
            // Layout: 8-byte magic and an int32 count, then for each entry a dir byte, parent,
            // length-prefixed UTF-8 name, size, two tick values, attributes, extent count and
            // offset/length pairs. BinaryWriter writes these little-endian.
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Encoding.ASCII.GetBytes(FileArchiveFormat.CatalogMagic));
                w.Write(entries.Count);
                foreach (CatEntry e in entries)
                {
                    w.Write((byte)(e.IsDir ? 1 : 0));
                    w.Write(e.Parent);
                    w.Write(e.Name);
                    w.Write(e.Size);
                    w.Write(e.Modified);
                    w.Write(e.Created);
                    w.Write(e.Attributes);
                    w.Write(e.Extents.Count);
                    foreach (long[] x in e.Extents) { w.Write(x[0]); w.Write(x[1]); }
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static List<CatEntry> Parse(byte[] data)
        {
            List<CatEntry> entries = new List<CatEntry>();
            using (BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                byte[] magic = r.ReadBytes(8);
                if (Encoding.ASCII.GetString(magic) != FileArchiveFormat.CatalogMagic)
                    throw new InvalidDataException("Katalog der Dateisicherung ist beschädigt.");
                int count = r.ReadInt32();
                // Count and extent limits reject corrupt lengths before large allocations or long
                // loops.
                if (count < 0 || count > 50000000) throw new InvalidDataException("Katalog der Dateisicherung ist unplausibel.");
                for (int i = 0; i < count; i++)
                {
                    CatEntry e = new CatEntry();
                    e.IsDir = r.ReadByte() == 1;
                    e.Parent = r.ReadInt32();
                    e.Name = r.ReadString();
                    e.Size = r.ReadInt64();
                    e.Modified = r.ReadInt64();
                    e.Created = r.ReadInt64();
                    e.Attributes = r.ReadUInt32();
                    int n = r.ReadInt32();
                    if (n < 0 || n > 1000000) throw new InvalidDataException("Katalog der Dateisicherung ist beschädigt (Datenstücke).");
                    for (int k = 0; k < n; k++) e.Extents.Add(new long[] { r.ReadInt64(), r.ReadInt64() });
                    // A file needs at least Size bytes of extents, so Pieces can always cover it.
                    if (!e.IsDir && e.Alloc < e.Size)
                        throw new InvalidDataException("Katalog der Dateisicherung ist beschädigt (Datei „" + e.Name + "“).");
                    // Parents must precede their children.
                    if (e.Parent >= i) throw new InvalidDataException("Katalog der Dateisicherung ist beschädigt (Reihenfolge).");
                    // Safe to index because the check above ensures the parent was already added.
                    // Example: "C" at index 0 and its child "Users" give the path "C\Users".
                    e.Path = e.Parent >= 0 ? entries[e.Parent].Path + "\\" + e.Name : e.Name;
                    entries.Add(e);
                }
            }
            return entries;
        }
    }

    internal class FileArchive : IFileSystem
    {
        private readonly ReadFn read;
        private FsEntry root;
        public List<CatEntry> Entries;
        public long CatalogOffset, CatalogLength, DataEnd;
        public DateTime Created;
        private int files, dirs;
        private long bytes;
        /// <summary>
        /// Top-level catalog folder under which Linux paths are stored.
        /// </summary>
        public const string LinuxRoot = "LINUX";
        public const char LinuxBackslash = '＼'; // FULLWIDTH REVERSE SOLIDUS keeps a backslash within one label

        public FileArchive(ReadFn reader) { read = reader; }

        public static bool IsArchive(byte[] head)
        {
            // Only the first 8 bytes are compared, as ASCII, against the archive magic.
            return head.Length >= 8 && Encoding.ASCII.GetString(head, 0, 8) == FileArchiveFormat.Magic;
        }

        public void Load()
        {
            byte[] sb = new byte[FileArchiveFormat.Block];
            read(0, sb, 0, sb.Length);
            if (!IsArchive(sb)) throw new InvalidDataException("Keine DiskSnap-Dateisicherung.");
            // Header layout: magic at 0, version at 8, catalog offset at 16, catalog length at 24,
            // data end at 32, creation ticks (UTC) at 40, and a CRC32 of bytes 0 to 63 at 64.
            if (BitConverter.ToUInt32(sb, 64) != Crc32.Compute(sb, 0, 64))
                throw new InvalidDataException("Superblock der Dateisicherung ist beschädigt.");
            if (BitConverter.ToInt32(sb, 8) != 1)
                throw new InvalidDataException("Nicht unterstützte Version der Dateisicherung – bitte eine neuere DiskSnap-Version verwenden.");
            CatalogOffset = BitConverter.ToInt64(sb, 16);
            CatalogLength = BitConverter.ToInt64(sb, 24);
            DataEnd = BitConverter.ToInt64(sb, 32);
            Created = new DateTime(BitConverter.ToInt64(sb, 40), DateTimeKind.Utc).ToLocalTime();
            // 12 bytes is the smallest catalog, magic plus count. The upper bound lets the length
            // serve as an array size.
            if (CatalogLength < 12 || CatalogLength > int.MaxValue) throw new InvalidDataException("Katalog der Dateisicherung ist unplausibel.");
            byte[] cat = new byte[CatalogLength];
            read(CatalogOffset, cat, 0, cat.Length);
            Entries = FileCatalog.Parse(cat);
            BuildTree();
        }

        private void BuildTree()
        {
            // The root has Id 0 and entries get index + 1000, so no entry Id collides with the
            // root.
            root = new FsEntry { Id = 0, Name = "", IsDir = true, Children = new List<FsEntry>() };
            FsEntry[] map = new FsEntry[Entries.Count];
            for (int i = 0; i < Entries.Count; i++)
            {
                CatEntry ce = Entries[i];
                FsEntry fe = new FsEntry();
                fe.Id = i + 1000;
                fe.Name = ce.Name;
                fe.IsDir = ce.IsDir;
                fe.Size = ce.Size;
                fe.Attributes = ce.Attributes;
                fe.Modified = ce.Modified > 0 ? new DateTime(ce.Modified, DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue;
                fe.FilePieces = ce.IsDir ? null : ce.Pieces();
                fe.CreatedTime = ce.Created > 0 ? new DateTime(ce.Created, DateTimeKind.Utc).ToLocalTime() : DateTime.MinValue;
                if (ce.IsDir) { fe.Children = new List<FsEntry>(); dirs++; }
                else { files++; bytes += ce.Size; }
                // map lookups depend on Parse's rule that a parent always precedes its children.
                FsEntry parent = ce.Parent >= 0 ? map[ce.Parent] : root;
                fe.Parent = parent.Id;
                parent.Children.Add(fe);
                map[i] = fe;
            }
        }

        public FsEntry Root { get { return root; } }
        public string Summary { get { return "DiskSnap-Dateisicherung vom " + Created.ToString("dd.MM.yyyy HH:mm") + ": " + files.ToString("N0") + " Dateien in " + dirs.ToString("N0") + " Ordnern, " + Util.Size(bytes); } }
        public int FileCount { get { return files; } }
        public long TotalBytes { get { return bytes; } }
        /// <summary>
        /// Files have no Children list and get a fresh empty one.
        /// </summary>
        public List<FsEntry> Children(FsEntry dir) { return dir.Children ?? new List<FsEntry>(); }
        public bool MayHaveSubdirs(FsEntry dir)
        {
            if (dir.Children != null) foreach (FsEntry e in dir.Children) if (e.IsDir) return true;
            return false;
        }

        public void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled)
        {
            // Copies in 1 MiB chunks, checking for cancellation before each chunk and reporting
            // each chunk's byte count; directories write nothing.
            byte[] buf = new byte[1 << 20];
            if (e.FilePieces == null) return;
            foreach (long[] p in e.FilePieces)
            {
                long at = 0;
                while (at < p[1])
                {
                    if (cancelled != null && cancelled()) throw new OperationCanceledException();
                    int want = (int)Math.Min(buf.Length, p[1] - at);
                    read(p[0] + at, buf, 0, want);
                    output.Write(buf, 0, want);
                    at += want;
                    if (progress != null) progress(want);
                }
            }
        }

        /// <summary>
        /// Marks the archive regions in use: the header block, the bytes each file's pieces cover
        /// (not its full allocation) and the catalog. A load failure returns false with the message
        /// in why.
        /// </summary>
        public static bool Analyze(ReadFn read, MarkFn mark, out string why)
        {
            why = null;
            FileArchive a = new FileArchive(read);
            try { a.Load(); }
            catch (Exception e) { why = e.Message; return false; }
            mark(0, FileArchiveFormat.Block); // header block
            foreach (CatEntry e in a.Entries)
                if (!e.IsDir)
                    foreach (long[] p in e.Pieces())
                        mark(p[0], p[1]);
            mark(a.CatalogOffset, a.CatalogLength);
            return true;
        }

        /// <summary>
        /// Ordinal match on "LINUX" itself or "LINUX\" as a prefix.
        /// </summary>
        public static bool IsLinuxPath(string rel) { return rel == LinuxRoot || rel.StartsWith(LinuxRoot + "\\", StringComparison.Ordinal); }

        public static string OriginalPath(string rel)
        {
            // Example: "LINUX\home\a＼b" becomes "/home/a\b", because the fullwidth character
            // restores a backslash that was part of a name.
            if (IsLinuxPath(rel)) return "/" + rel.Substring(LinuxRoot.Length).TrimStart('\\').Replace('\\', '/').Replace(LinuxBackslash, '\\');
            // Example: "UNC\srv\share\x" becomes "\\srv\share\x".
            if (rel.StartsWith("UNC\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + rel.Substring(4);
            // Stored as drive letter + path below the volume root.
            int sep = rel.IndexOf('\\');
            // Example: "C\Users" becomes "C:\Users" and a bare "D" becomes "D:\".
            return (sep < 0 ? rel : rel.Substring(0, sep)) + ":\\" + (sep < 0 ? "" : rel.Substring(sep + 1));
        }
    }

    internal class FileBackupSpec
    {
        public List<string> Sources = new List<string>(); // drive root, full directory or \\server\share
        public string Excludes = "";                      // ';'-separated names/wildcards
        public const string DefaultExcludes = "*.tmp; ~$*; Thumbs.db";
        public bool UseVss = true;
        public string Describe()
        {
            // One source is shown as is; several are counted and listed.
            if (Sources.Count == 1) return Sources[0];
            return Sources.Count + " Ordner (" + string.Join(", ", Sources.ToArray()) + ")";
        }
    }

    // Verbatim Windows-path access.
    internal sealed class WindowsFiles : ISourceFiles
    {
        public string Normalize(string raw)
        {
            // A bare drive "C:" means its root, not its current folder. Trailing backslashes are
            // removed, and the root gets its backslash back.
            string r = raw.Trim();
            // Example: "C:" becomes "C:\" and "D:\Data\" becomes "D:\Data". Other relative input
            // is resolved against the current directory.
            string p = Path.GetFullPath(r.Length == 2 && r[1] == ':' ? r + "\\" : r).TrimEnd('\\');
            return p.Length == 2 && p[1] == ':' ? p + "\\" : p;
        }

        public string RelName(string full)
        {
            // Inverse of OriginalPath. Example: "\\srv\share\" becomes "UNC\srv\share", and
            // "c:\Users" becomes "C\Users" with the drive letter upper-cased and the colon
            // dropped.
            return full.StartsWith("\\\\") ? "UNC\\" + full.Substring(2).TrimEnd('\\')
                : (full.Substring(0, 1).ToUpperInvariant() + full.Substring(2)).TrimEnd('\\');
        }

        // With vss, each local volume is snapshotted once; without a snapshot the path is read directly.
        public string ReadBase(string full, bool vss, Dictionary<string, string> shadowOf, List<IDisposable> shadows, Action<string> log)
        {
            // Shares are read through the extended "\\?\UNC\" form and never get a shadow copy.
            if (full.StartsWith("\\\\")) return "\\\\?\\UNC\\" + full.Substring(2).TrimEnd('\\');
            System.Text.StringBuilder root = new System.Text.StringBuilder(512);
            // If the volume root cannot be found, the first three characters, such as "C:\", are
            // used as the volume.
            string volume = Native.GetVolumePathName(full, root, root.Capacity) ? root.ToString() : full.Substring(0, 3);
            if (!volume.EndsWith("\\")) volume += "\\";
            // Keeps the leading backslash of the part below the volume. Example: volume "C:\" and
            // full "C:\Users\x" give "\Users\x".
            string within = full.Substring(Math.Min(full.Length, volume.Length - 1)).TrimEnd('\\');
            if (vss)
            {
                string device;
                // One shadow copy per volume. A failure is cached as null, so that volume is not
                // tried again and is read directly. Created copies go into shadows for the caller
                // to dispose.
                if (!shadowOf.TryGetValue(volume, out device))
                {
                    string why;
                    ShadowCopy vs = ShadowCopy.TryCreate(volume, out why);
                    if (vs != null) { shadows.Add(vs); device = vs.DevicePath; log("Schattenkopie von " + volume + " angelegt – geöffnete Dateien werden konsistent gesichert."); }
                    else { device = null; log("Keine Schattenkopie von " + volume + " möglich (" + why + ") – lese direkt; geöffnete Dateien können fehlen."); }
                    shadowOf[volume] = device;
                }
                if (device != null) return device + within;
            }
            // Without a snapshot, the path is read through the extended "\\?\" form.
            return "\\\\?\\" + full.TrimEnd('\\');
        }

        public bool GetAttributes(string path, out uint attr) { return NativeFiles.GetAttributes(path, out attr); }
        public bool Stat(string path, out NativeFiles.FindData f) { return NativeFiles.Stat(path, out f); }
        public List<NativeFiles.FindData> List(string dir) { return NativeFiles.List(dir); }
        public string Child(string dir, string name) { return dir + "\\" + name; }
        public Stream OpenRead(string path) { return new FileStream(NativeFiles.OpenRead(path), FileAccess.Read, 1); }
        public void Prepare() { Privileges.EnableBackup(); }
    }
}
