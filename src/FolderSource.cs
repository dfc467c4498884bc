using System.Text;
using System.Text.RegularExpressions;

namespace DiskSnap;

/// <summary>
/// Ein Dateibaum als Sicherungs-Quelle: Superblock, Dateiinhalte und Katalog werden wie ein Laufwerk gelesen.
/// Unveränderte Dateien behalten die Blöcke der Vorgänger-Sicherung, geänderte und neue Dateien kommen ans Ende,
/// danach folgt der Katalog an einer Chunk-Grenze.
/// </summary>
internal sealed class FolderSource : IDiskSource
{
    /// <summary>
    /// Win32 file attribute bits as they appear in FindData.Attributes. DEVICE entries are counted
    /// in Special and cloud placeholders (RECALL_*) in Skipped; neither is backed up.
    /// </summary>
    private const uint DIRECTORY = 0x10, DEVICE = 0x40, REPARSE_POINT = 0x400,
        RECALL_ON_OPEN = 0x40000, RECALL_ON_DATA_ACCESS = 0x400000;

    private readonly List<Item> items = new List<Item>();
    private readonly List<Piece> pieces = new List<Piece>();
    /// <summary>
    /// Holds pieces[i].At in the same order as pieces after sorting, so Read can binary-search disk
    /// offsets.
    /// </summary>
    private long[] starts;
    private byte[] superblock;
    private byte[] catalog;
    private long size, catalogOffset;
    private readonly List<IDisposable> shadows = new List<IDisposable>();
    private readonly Action<string> log;

    public int FileCount, DirCount, Skipped, Special;
    public long Bytes;
    /// <summary>Zusatzhinweis, der an die Fehlermeldung bei nicht lesbaren Quellordnern angehängt wird.</summary>
    public static string AccessHint;
    public long Needed;                           // Genutzte Bytes (für den Vergleich mit den Vorgänger-Sicherungen)

    public long Size { get { return size; } }
    public int SectorSize { get { return 512; } }
    public string Kind { get { return "Ordner"; } }

    private FolderSource(Action<string> logger) { this.log = logger; }

    /// <summary>
    /// If Build throws, the snapshots it already created are disposed before the exception
    /// propagates.
    /// </summary>
    public static FolderSource Plan(FileBackupSpec spec, FileArchive previous, long previousSize, Action<string> log)
    {
        var src = new FolderSource(log);
        try { src.Build(spec, previous, previousSize); }
        catch { src.Dispose(); throw; }
        return src;
    }

    // ------------------------------------------------------------------ Aufbau

    public bool Fits { get; private set; }   // bei vorgegebener Ziel-Größe: passen die Dateien noch hinein?

    /// <summary>Dateiliste und Katalog aufbauen – ohne etwas zu lesen (die Dateien werden erst beim Voraus-Lesen
    /// der Pipeline gezogen). Lädt dabei den Katalog der Vorgänger-Sicherung: unveränderte Dateien behalten ihre
    /// Blöcke dort wieder, geänderte und neue Dateien bekommen Platz am Ende der Sicherung (wachsende Sicherung).</summary>
    private void Build(FileBackupSpec spec, FileArchive previous, long previousSize)
    {
        if (spec.Sources.Count == 0) throw new ArgumentException("Keine Ordner zum Sichern angegeben.");  // sonst waere es eine leere Vollsicherung
        var files = Files;
        files.Prepare();
        var exclude = Wildcards(spec.Excludes);
        var cat = new List<CatEntry>();
        var dirIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var shadow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in spec.Sources)
        {
            var full = files.Normalize(source);
            var rel = files.RelName(full);
            // read is where bytes are actually read from, which may differ from full. rel stays
            // the name stored in the catalog.
            string read = files.ReadBase(full, spec.UseVss, shadow, shadows, log);
            uint attr;
            if (!files.GetAttributes(read, out attr)) { sourceErrors.Add("„" + full + "“ nicht gefunden"); continue; }
            bool isDir = (attr & DIRECTORY) != 0;
            if (!isDir)
            {
                // Einzelne Datei: nur ihre Vorfahren als Ordner anlegen.
                int slash = rel.LastIndexOf('\\');
                // A rel without a backslash has no ancestors, so EnsureDirs gets null and the
                // file's parent is -1.
                int p = EnsureDirs(cat, dirIndex, slash > 0 ? rel.Substring(0, slash) : null);
                NativeFiles.FindData fd;
                // A single file that cannot be stat'ed, or that is a device, is left out without
                // adding to sourceErrors.
                if (files.Stat(read, out fd) && (fd.Attributes & DEVICE) == 0)
                    AddFile(cat, p, rel, fd, read);
            }
            else
            {
                int root = EnsureDirs(cat, dirIndex, rel);
                // Lets Walk tell an unreadable source root, which aborts the backup, from an
                // unreadable subfolder, which is only warned about.
                walkRoot = rel;
                Walk(cat, dirIndex, root, rel, read, exclude);
            }
        }
        // Nicht lesbare Quellordner verweigern die Sicherung – sonst entstünde ohne Fehlermeldung ein Backup ohne
        // genau diese Daten.
        if (sourceErrors.Count > 0) throw new IOException("Quellordner " + string.Join(", ", sourceErrors.ToArray())
            + " – Sicherung abgebrochen, es wurde nichts geschrieben."
            + (string.IsNullOrEmpty(FolderSource.AccessHint) ? "" : " " + FolderSource.AccessHint));

        // Layout: Daten ab 2 MB bzw. hinter den Daten der Vorgänger-Sicherung, deren Blöcke für unveränderte
        // Dateien wiederverwendet werden.
        var prev = new Dictionary<string, CatEntry>(StringComparer.OrdinalIgnoreCase);
        // Data never starts below 2 MiB (DataStart = 2,097,152). A follow-up starts behind the
        // aligned end of the previous data, so new runs never overlap reused blocks.
        long dataStart = FileArchiveFormat.DataStart;
        if (previous != null)
        {
            // Only files are keyed. The lookup ignores case, matching the catalog's path handling.
            foreach (var o in previous.Entries) if (!o.IsDir) prev[o.Path] = o;
            dataStart = Math.Max(dataStart, FileArchiveFormat.Align(previous.DataEnd));
        }
        // These counters only feed the log. Every file's bytes, reused blocks included, are read
        // from the source again when the pipeline reads them.
        int unchanged = 0, modified = 0, grew = 0, added = 0;
        var dirty = new List<Item>();
        // A previous block run goes to at most one current file. A second file whose previous
        // first block is already claimed is treated as new.
        var claimed = new HashSet<long>();     // Startblöcke der von dieser Sicherung benutzten Vorgänger-Blöcke
        foreach (var it in items)
        {
            var f = it.Cat;
            if (f.Size == 0) continue;                       // leere Datei: Größe 0, kein Block
            CatEntry o;
            if (prev.TryGetValue(f.Path, out o) && o.Extents.Count > 0 && claimed.Add(o.Extents[0][0]))
            {
                long held = 0;
                foreach (var e in o.Extents)
                {
                    // A shrunk file takes only as many previous extents as cover its size. With
                    // extents of 1 MiB + 1 MiB, a 0.5 MiB file keeps only the first and a 1.5 MiB
                    // file keeps both.
                    if (held >= f.Size) break;                // genug Platz – weitere Vorgänger-Blöcke bleiben ungenutzt
                    f.Extents.Add(new[] { e[0], e[1] });
                    held += e[1];
                }
                if (held < f.Size) { dirty.Add(it); grew++; }                 // Wachstum: restliche Bytes am Wachstums-Block
                else if (o.Size == f.Size && o.Modified == f.Modified) unchanged++;   // Quelldatum gleich reicht – der Inhalt wird nicht gelesen oder verglichen
                else modified++;
            }
            else { dirty.Add(it); added++; }           // nicht in der Vorgänger-Sicherung oder neu
        }
        foreach (var it in dirty)                    // Wachstums-Block: der noch nicht belegte Rest der Datei
        {
            // Each dirty file gets one contiguous run at dataStart. dataStart advances by the
            // aligned length, so runs never overlap.
            long len = FileArchiveFormat.Align(it.Cat.Size - it.Cat.Alloc);
            it.Cat.Extents.Add(new[] { dataStart, len });
            dataStart += len;
        }
        // Pieces() yields (disk offset, length, file position). The sort by disk offset is what
        // Read's binary search relies on.
        foreach (var it in items)
            foreach (var e in it.Cat.Pieces())
                pieces.Add(new Piece { At = e[0], Length = e[1], FilePos = e[2], Item = it });
        pieces.Sort((a, b) => a.At.CompareTo(b.At));
        starts = new long[pieces.Count];
        for (int i = 0; i < pieces.Count; i++) starts[i] = pieces[i].At;
        catalog = FileCatalog.Serialize(cat);
        // The catalog lies behind all data. Needed also rounds the catalog's end up to a chunk.
        catalogOffset = FileArchiveFormat.AlignChunk(dataStart);   // der Katalog beginnt an einer Chunk-Grenze
        Needed = FileArchiveFormat.AlignChunk(catalogOffset + catalog.Length);

        // A follow-up keeps the previous size. If Needed exceeds it, Fits is false and
        // FileBackupRunner.Run refuses before anything is written.
        if (previous != null && previousSize > 0)
        {
            // Folgesicherung: so groß wie ihre Vorgängerin; passt der Bedarf nicht hinein, ist eine Vollsicherung nötig
            Fits = Needed <= previousSize;
            size = previousSize;
        }
        else
        {
            Fits = true;
            // Reserve is at least 1 GiB, or 25% for larger sets. Needed 2 GiB gives max(2.5, 3) =
            // 3 GiB; Needed 8 GiB gives max(10, 9) = 10 GiB.
            size = Math.Max(Needed + Needed / 4, Needed + (1L << 30));     // Reserve für spätere Sicherungen
            // Rounds up to a multiple of 1 GiB, e.g. 3.2 GiB becomes 4 GiB.
            size = (size + (1L << 30) - 1) & ~((1L << 30) - 1);
        }
        // Layout: magic at 0, version (int 1) at 8, catalog offset 16, catalog length 24, data
        // start 32, UTC ticks 40, file count 48, byte total 56, CRC32 over bytes 0–63 at 64. The
        // CRC must be written last, after all the fields it covers.
        superblock = new byte[FileArchiveFormat.Block];
        Encoding.ASCII.GetBytes(FileArchiveFormat.Magic).CopyTo(superblock, 0);
        BitConverter.GetBytes(1).CopyTo(superblock, 8);
        BitConverter.GetBytes(catalogOffset).CopyTo(superblock, 16);
        BitConverter.GetBytes((long)catalog.Length).CopyTo(superblock, 24);
        BitConverter.GetBytes(dataStart).CopyTo(superblock, 32);
        BitConverter.GetBytes(DateTime.UtcNow.Ticks).CopyTo(superblock, 40);
        BitConverter.GetBytes((long)FileCount).CopyTo(superblock, 48);
        BitConverter.GetBytes(Bytes).CopyTo(superblock, 56);
        BitConverter.GetBytes(Crc32.Compute(superblock, 0, 64)).CopyTo(superblock, 64);

        log("Dateisicherung: " + FileCount.ToString("N0") + " Dateien in " + DirCount.ToString("N0") + " Ordnern, "
            + Util.Size(Bytes) + (Skipped > 0 ? ", " + Skipped + " übersprungen (siehe oben)" : "")
            + (Special > 0 ? ", " + Special.ToString("N0") + " symbolische Verknüpfungen bzw. Sonderdateien nicht gesichert" : "") + ".");
        if (previous != null)
            log("Gegenüber der Vorgänger-Sicherung: " + unchanged.ToString("N0") + " Dateien unverändert, "
                + modified.ToString("N0") + " geändert, " + grew.ToString("N0") + " gewachsen, " + added.ToString("N0") + " neu.");
    }

    /// <summary>Legt fehlende Vorfahren-Ordner an und liefert den Index des untersten.</summary>
    private int EnsureDirs(List<CatEntry> cat, Dictionary<string, int> dirIndex, string rel)
    {
        if (string.IsNullOrEmpty(rel)) return -1;
        int got;
        if (dirIndex.TryGetValue(rel, out got)) return got;
        int cut = rel.LastIndexOf('\\');
        int parent = cut > 0 ? EnsureDirs(cat, dirIndex, rel.Substring(0, cut)) : -1;
        cat.Add(new CatEntry { IsDir = true, Parent = parent, Name = cut > 0 ? rel.Substring(cut + 1) : rel, Path = rel,
            Attributes = DIRECTORY });
        DirCount++;
        dirIndex[rel] = cat.Count - 1;
        return cat.Count - 1;
    }
    private string walkRoot;

    /// <summary>
    /// Recursion depth equals folder depth. Reparse-point folders are not entered, so links cannot
    /// cause a cycle.
    /// </summary>
    private void Walk(List<CatEntry> cat, Dictionary<string, int> dirIndex, int dirIdx, string rel, string readDir, Regex exclude)
    {
        List<NativeFiles.FindData> list;
        try { list = Files.List(readDir); } catch (Exception e)
        {
            if (rel == walkRoot) sourceErrors.Add("„" + FileArchive.OriginalPath(rel) + "“ nicht lesbar (" + e.Message + ")");
            else { log("WARNUNG: Ordner „" + FileArchive.OriginalPath(rel) + "“ nicht lesbar (" + e.Message + ") – übersprungen."); Skipped++; }
            return;
        }
        // Sorting by name ignoring case makes catalog order independent of enumeration order.
        list.Sort(delegate(NativeFiles.FindData a, NativeFiles.FindData b) { return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase); });
        foreach (var f in list)
        {
            // Patterns match the bare name, not the path. A matching folder drops its whole
            // subtree.
            if (exclude != null && exclude.IsMatch(f.Name)) continue;
            if ((f.Attributes & DEVICE) != 0) { Special++; continue; }
            string childRel = rel + "\\" + f.Name;
            string childSrc = Files.Child(readDir, f.Name);
            if ((f.Attributes & DIRECTORY) != 0)
            {
                if ((f.Attributes & REPARSE_POINT) != 0) continue;     // Junctions und verlinkte Ordner nicht verfolgen
                var e = new CatEntry { IsDir = true, Parent = dirIdx, Name = f.Name, Path = childRel,
                    Attributes = f.Attributes, Modified = f.Modified, Created = f.Created };
                cat.Add(e); DirCount++;
                int idx = cat.Count - 1; dirIndex[childRel] = idx;
                Walk(cat, dirIndex, idx, childRel, childSrc, exclude);
                continue;
            }
            if ((f.Attributes & (RECALL_ON_DATA_ACCESS | RECALL_ON_OPEN)) != 0) { Skipped++; continue; }   // Cloud-Platzhalter
            AddFile(cat, dirIdx, childRel, f, childSrc);
        }
    }

    private void AddFile(List<CatEntry> cat, int parent, string rel, NativeFiles.FindData fd, string readPath)
    {
        var name = fd.Name;
        var e = new CatEntry { IsDir = false, Parent = parent, Name = name, Path = rel,
            Size = fd.Size, Attributes = fd.Attributes, Modified = fd.Modified, Created = fd.Created };
        cat.Add(e);                                  // Blöcke werden erst nach dem Sammeln vergeben
        items.Add(new Item { Cat = e, ReadPath = readPath });
        FileCount++;
        Bytes += fd.Size;
    }

    /// <summary>
    /// Splits on ; , and line breaks. Each pattern is anchored to the whole name, with * as any run
    /// and ? as one char, case-insensitive. "*.tmp; Thumbs.db" becomes ^.*\.tmp$|^Thumbs\.db$. Null
    /// or blank input gives null, which excludes nothing.
    /// </summary>
    private static Regex Wildcards(string patterns)
    {
        var parts = (patterns ?? "").Split(new[] { ';', '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var pats = new List<string>();
        foreach (var raw in parts)
        {
            var w = raw.Trim();
            if (w.Length == 0) continue;
            pats.Add("^" + Regex.Escape(w).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        }
        return pats.Count == 0 ? null : new Regex(String.Join("|", pats.ToArray()), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    // ------------------------------------------------------------------ IDiskSource: Lesefunktion der Pipeline

    public void Read(long offset, byte[] buf, int off, int count)
    {
        // Clearing first means gaps between pieces and failed or short file reads come out as
        // zeros. Superblock, catalog and pieces each overlay only their own range.
        Array.Clear(buf, off, count);
        long end = offset + count;
        if (offset < superblock.Length) Copy(superblock, 0, offset, buf, off, count);
        if (end > catalogOffset && offset < catalogOffset + catalog.Length) Copy(catalog, catalogOffset, offset, buf, off, count);
        int i = Array.BinarySearch(starts, offset);
        // On a miss, BinarySearch returns the complement of the insertion point. Stepping back one
        // keeps a piece that starts before offset but reaches into it. With starts {0, 4096, 8192}
        // and offset 5000, ~i is 2 and i becomes 1.
        if (i < 0) i = Math.Max(0, ~i - 1);
        for (; i < pieces.Count && starts[i] < end; i++)
        {
            var p = pieces[i];
            if (p.At + p.Length <= offset) continue;
            long from = Math.Max(offset, p.At), to = Math.Min(end, p.At + p.Length);
            ReadFile(p.Item, p.FilePos + (from - p.At), buf, off + (int)(from - offset), (int)(to - from));
        }
    }

    /// <summary>
    /// Overlays the part of src, placed at disk offset srcStart, that overlaps [offset, offset +
    /// count).
    /// </summary>
    private static void Copy(byte[] src, long srcStart, long offset, byte[] buf, int off, int count)
    {
        long from = Math.Max(offset, srcStart), to = Math.Min(offset + count, srcStart + src.Length);
        if (to > from) Buffer.BlockCopy(src, (int)(from - srcStart), buf, off + (int)(from - offset), (int)(to - from));
    }

    /// <summary>
    /// Opens the file anew for every piece. A short read leaves the rest of the range as the zeros
    /// written by Read.
    /// </summary>
    private void ReadFile(Item it, long pos, byte[] buf, int off, int count)
    {
        try
        {
            using (var fs = Files.OpenRead(it.ReadPath))
            {
                fs.Position = pos;
                int n = 0;
                while (n < count) { int r = fs.Read(buf, off + n, count - n); if (r <= 0) break; n += r; }
            }
        }
        catch (Exception e)
        {
            // Nicht lesbar: die Sicherung läuft weiter, die Bytes der Datei bleiben in der Sicherung leer.
            lock (failLock) { if (!failed.Contains(it.Cat.Path)) { failed.Add(it.Cat.Path); log("WARNUNG: „" + FileArchive.OriginalPath(it.Cat.Path) + "“ nicht lesbar (" + e.Message + ") – in der Sicherung leer."); } }
        }
    }
    private readonly object failLock = new object();
    /// <summary>
    /// Each path is stored and warned about once, however many of its pieces fail. Failed reports
    /// this count under the same lock.
    /// </summary>
    private readonly List<string> failed = new List<string>();
    private readonly List<string> sourceErrors = new List<string>();
    public int Failed { get { lock (failLock) return failed.Count; } }

    // ------------------------------------------------------------------ Aufräumen

    public void Dispose()
    {
        // Errors are swallowed per snapshot so every remaining one still gets disposed.
        foreach (var s in this.shadows)
            try { s.Dispose(); } catch { }
        this.shadows.Clear();
    }

    private class Item { public CatEntry Cat; public string ReadPath; }   // reale/VSS-Pfad zum Lesen
    private class Piece { public long At, Length, FilePos; public Item Item; }

    public static ISourceFiles Files = new WindowsFiles();

}
