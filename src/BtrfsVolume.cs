/*
 * Reads a single-device Btrfs volume through a ReadFn. The superblock's embedded system chunks
 * give the first logical-to-physical mapping, and the chunk tree completes it. Every later tree
 * node is then fetched by logical address through that mapping and cached. Directory listings come
 * from DIR_INDEX items in the directory's subvolume tree, entry details from INODE_ITEMs, and file
 * contents from EXTENT_DATA items, decompressed where needed. Load must run before Children or
 * CopyFile; the static Analyze only marks the areas a backup has to keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DiskSnap;

/// <summary>
/// Btrfs (ein Gerät; bei DUP/RAID1 der erste Stripe). Nur Dateien und Ordner; Subvolumes erscheinen
/// als Ordner unter ihrem Elternordner.
///
/// Adressen: Superblock bei 64 KiB, sys_chunk_array und Chunk-Baum bilden logische auf physische
/// Adressen ab; der Root-Baum nennt die Wurzel jedes Dateisystembaums (FS-Baum 5 und Subvolumes).
/// </summary>
internal class BtrfsVolume : IFileSystem
{
    const long SuperOffset = 0x10000;
    const byte InodeItem = 1, DirIndex = 96, ExtentData = 108, RootItem = 132, ChunkItem = 228;
    const long FsTree = 5, FirstChunkTree = 256, RootDir = 256;
    const ulong StripedProfiles = 8 | 64 | 128 | 256;     // RAID0, RAID10, RAID5, RAID6

    readonly ReadFn read;
    int sectorSize, nodeSize;
    long rootTree, chunkRoot, bytesUsed, devId;
    string label = "";
    // [logisch, Länge, physisch (erster Stripe dieses Geräts oder -1)], nach logischer Adresse sortiert
    readonly List<long[]> chunks = new List<long[]>();
    // alle Stripes dieses Geräts: [physisch, Länge]
    readonly List<long[]> deviceStripes = new List<long[]>();
    /// <summary>
    /// Caches tree nodes by logical address. Nodes are never evicted, so memory grows with every
    /// distinct node visited.
    /// </summary>
    readonly Dictionary<long, byte[]> nodes = new Dictionary<long, byte[]>();
    /// <summary>
    /// Maps a subvolume ID to the logical address of its tree root; TreeRoot fills it on first use.
    /// </summary>
    readonly Dictionary<long, long> treeRoots = new Dictionary<long, long>();
    FsEntry root;

    public BtrfsVolume(ReadFn reader) { read = reader; }

    // ---------------------------------------------------------------- Superblock und Chunks

    void ReadSuper()
    {
        var s = new byte[4096];
        read(SuperOffset, s, 0, s.Length);
        if (Encoding.ASCII.GetString(s, 0x40, 8) != "_BHRfS_M") throw new InvalidDataException("Kein Btrfs.");
        rootTree = BitConverter.ToInt64(s, 0x50);
        chunkRoot = BitConverter.ToInt64(s, 0x58);
        bytesUsed = BitConverter.ToInt64(s, 0x78);
        sectorSize = BitConverter.ToInt32(s, 0x90);
        nodeSize = BitConverter.ToInt32(s, 0x94);
        int sysSize = BitConverter.ToInt32(s, 0xA0);
        // The device ID comes from the superblock's embedded device item. AddChunk keeps only the
        // stripes that carry this ID.
        devId = BitConverter.ToInt64(s, 0xC9);
        label = Encoding.UTF8.GetString(s, 0x12B, 0x100).TrimEnd('\0').Trim();
        // These bounds keep the sys_chunk_array walk inside the 4096-byte buffer: 0x32B plus at
        // most 2048 is 2859.
        if (sectorSize < 512 || sectorSize > 65536 || nodeSize < sectorSize || nodeSize > 65536 || sysSize < 0 || sysSize > 2048)
            throw new InvalidDataException("Btrfs-Superblock ist unplausibel.");
        // sys_chunk_array: Schlüssel (17 Byte) und Chunk-Eintrag im Wechsel
        for (int p = 0x32B; p + 17 + 48 <= 0x32B + sysSize; )
        {
            byte type = s[p + 8];
            if (type != ChunkItem) throw new InvalidDataException("sys_chunk_array beschädigt.");
            p += 17 + AddChunk(s, p + 17, BitConverter.ToInt64(s, p + 9));
        }
        if (chunks.Count == 0) throw new InvalidDataException("Btrfs ohne System-Chunk.");
    }

    /// <summary>Liest einen Chunk-Eintrag bei off; liefert seine Länge in Byte.</summary>
    int AddChunk(byte[] b, int off, long logical)
    {
        // The chunk item holds its length at +0, type flags at +24 and stripe count at +44,
        // followed by 32-byte stripes (device ID at +0, physical offset at +8). Example: two
        // stripes give 48 + 64 = 112 bytes.
        long length = BitConverter.ToInt64(b, off);
        ulong type = BitConverter.ToUInt64(b, off + 24);
        int stripes = BitConverter.ToUInt16(b, off + 44);
        if (stripes < 1 || off + 48 + stripes * 32 > b.Length) throw new InvalidDataException("Btrfs-Chunk beschädigt.");
        long physical = -1;
        for (int i = 0; i < stripes; i++)
        {
            int so = off + 48 + i * 32;
            // Stripes on other devices are skipped. The first matching stripe becomes the read
            // location, and every matching stripe is recorded for marking, even under striped
            // profiles.
            if (BitConverter.ToInt64(b, so) != devId) continue;
            long at = BitConverter.ToInt64(b, so + 8);
            deviceStripes.Add(new[] { at, length });
            if (physical < 0) physical = at;
        }
        // Striping verteilt die Daten über mehrere Geräte – hier nicht lesbar.
        if ((type & StripedProfiles) != 0) physical = -1;
        // The system chunks occur both in sys_chunk_array and in the chunk tree, so a logical
        // start already present is not added again. Sorting after every insert keeps the list
        // ordered by logical start.
        if (!chunks.Exists(c => c[0] == logical)) chunks.Add(new[] { logical, length, physical });
        chunks.Sort((x, y) => x[0].CompareTo(y[0]));
        return 48 + stripes * 32;
    }

    void ReadChunkTree()
    {
        // Chunk items sit under object ID 256 with the logical start as their key offset. Reading
        // this tree needs the system chunks from ReadSuper to be mapped already.
        foreach (var it in Items(chunkRoot, FirstChunkTree, ChunkItem))
            AddChunk(it.Node, it.Data, it.Offset);
    }

    /// <summary>
    /// Scans for the chunk that contains the address and returns the physical position, with left
    /// set to the bytes remaining in that chunk. Example: a chunk at logical 0x100000 with length
    /// 0x800000 and physical 0x500000 maps 0x180000 to 0x580000, with left 0x780000.
    /// </summary>
    long Physical(long logical, out long left)
    {
        foreach (var c in chunks)
            if (logical >= c[0] && logical < c[0] + c[1])
            {
                if (c[2] < 0) throw new NotSupportedException("Btrfs-Chunk liegt auf einem anderen Gerät oder ist verteilt (RAID0/5/6/10).");
                left = c[0] + c[1] - logical;
                return c[2] + logical - c[0];
            }
        throw new InvalidDataException("Btrfs-Adresse 0x" + logical.ToString("X") + " liegt in keinem Chunk.");
    }

    /// <summary>
    /// Splits the read at every chunk boundary, because neighbouring logical chunks need not be
    /// neighbours on disk.
    /// </summary>
    void ReadLogical(long logical, byte[] buf, int off, int count)
    {
        while (count > 0)
        {
            long at = Physical(logical, out long left);
            int n = (int)Math.Min(count, left);
            read(at, buf, off, n);
            logical += n; off += n; count -= n;
        }
    }

    /// <summary>Markiert Superblöcke und die Stripes aller angelegten Chunks dieses Geräts.</summary>
    public static bool Analyze(ReadFn read, long length, MarkFn mark, out string why)
    {
        why = null;
        var v = new BtrfsVolume(read);
        try { v.ReadSuper(); v.ReadChunkTree(); }
        catch (Exception e) { why = e.Message; return false; }
        mark(0, Math.Min(length, 1 << 20));             // reservierter Anfang mit dem Superblock
        // The superblock copies at 64 MiB and 256 GiB are marked only where the device is long
        // enough to hold them.
        foreach (long mirror in new[] { 64L << 20, 256L << 30 })
            if (mirror + 4096 <= length) mark(mirror, 4096);
        // Each stripe of this device is kept whole, clipped at the device end.
        foreach (var s in v.deviceStripes) mark(s[0], Math.Min(s[1], length - s[0]));
        return true;
    }

    // ---------------------------------------------------------------- Bäume

    sealed class Item
    {
        public long ObjectId, Offset;
        public byte Type;
        public byte[] Node;         // Blatt, das den Eintrag enthält
        public int Data, Size;      // Lage der Daten im Blatt
    }

    /// <summary>
    /// The node's own address field at 0x30 must equal the address it was read from, which rejects
    /// a wrong mapping or a stray block.
    /// </summary>
    byte[] Node(long logical)
    {
        if (nodes.TryGetValue(logical, out var n)) return n;
        n = new byte[nodeSize];
        ReadLogical(logical, n, 0, nodeSize);
        if (BitConverter.ToInt64(n, 0x30) != logical) throw new InvalidDataException("Btrfs-Knoten 0x" + logical.ToString("X") + " beschädigt.");
        nodes[logical] = n;
        return n;
    }

    static int Compare(long o1, byte t1, long o2, byte t2)
    {
        // Object IDs are compared as unsigned 64-bit values, then types. Offsets are ignored, so
        // every item with the matching ID and type is collected.
        int c = ((ulong)o1).CompareTo((ulong)o2);
        return c != 0 ? c : t1.CompareTo(t2);
    }

    /// <summary>Alle Einträge eines Baums mit dieser Objekt-ID und diesem Typ, nach Offset sortiert.</summary>
    List<Item> Items(long tree, long objectId, byte type)
    {
        var list = new List<Item>();
        Collect(tree, objectId, type, list, 0);
        return list;
    }

    void Collect(long logical, long objectId, byte type, List<Item> list, int depth)
    {
        if (depth > 10) throw new InvalidDataException("Btrfs-Baum zu tief.");
        var n = Node(logical);
        // The item count is at 0x60 and the level at 0x64. The 101-byte header is followed by
        // 25-byte leaf items or 33-byte key pointers.
        int count = BitConverter.ToInt32(n, 0x60), level = n[0x64];
        if (level == 0)
        {
            for (int i = 0; i < count && 101 + (i + 1) * 25 <= n.Length; i++)
            {
                int p = 101 + i * 25;
                long obj = BitConverter.ToInt64(n, p);
                byte t = n[p + 8];
                if (obj != objectId || t != type) continue;
                // Leaf data offsets are relative to the end of the header, hence the added 101.
                // The data must lie inside the node.
                int data = 101 + BitConverter.ToInt32(n, p + 17), size = BitConverter.ToInt32(n, p + 21);
                if (data < 101 || data + size > n.Length) throw new InvalidDataException("Btrfs-Blatt beschädigt.");
                list.Add(new Item { ObjectId = obj, Type = t, Offset = BitConverter.ToInt64(n, p + 9), Node = n, Data = data, Size = size });
            }
            return;
        }
        // Kind i deckt die Schlüssel von key[i] bis vor key[i+1] ab.
        for (int i = 0; i < count && 101 + (i + 1) * 33 <= n.Length; i++)
        {
            int p = 101 + i * 33;
            // Stops once a child's first key is above the target, and skips child i while the next
            // child's first key is still below it. An equal next key still descends into child i,
            // because matching items with smaller offsets can sit there. Example: with keys
            // (256,1), (256,96) and (300,1), a search for (256,96) visits children 0 and 1.
            if (Compare(BitConverter.ToInt64(n, p), n[p + 8], objectId, type) > 0) break;
            if (i + 1 < count && Compare(BitConverter.ToInt64(n, p + 33), n[p + 33 + 8], objectId, type) < 0) continue;
            Collect(BitConverter.ToInt64(n, p + 17), objectId, type, list, depth + 1);
        }
    }

    /// <summary>Wurzelknoten des Dateisystembaums eines Subvolumes (aus seinem ROOT_ITEM).</summary>
    long TreeRoot(long subvol)
    {
        // If several ROOT_ITEMs match, the last one in key order (highest offset) is used. Its
        // tree root address is read at byte 176 of its data.
        if (treeRoots.TryGetValue(subvol, out long r)) return r;
        var items = Items(rootTree, subvol, RootItem);
        if (items.Count == 0) throw new InvalidDataException("Subvolume " + subvol + " nicht gefunden.");
        var it = items[items.Count - 1];
        r = BitConverter.ToInt64(it.Node, it.Data + 176);
        treeRoots[subvol] = r;
        return r;
    }

    // ---------------------------------------------------------------- Ansehen

    public void Load()
    {
        ReadSuper();
        ReadChunkTree();
        // The root is inode 256 in tree 5. Resolving its tree root here makes Load fail early when
        // the main file-system tree cannot be found.
        root = new FsEntry { Ext = true, IsDir = true, Ino = RootDir, Subvol = FsTree, Name = "" };
        TreeRoot(FsTree);
    }

    public FsEntry Root => root;

    public string Summary => (label.Length > 0 ? label + "  ·  " : "") + Util.Size(bytesUsed)
                              + " belegt  ·  Sektorgröße " + sectorSize + " Byte";

    public bool MayHaveSubdirs(FsEntry dir)
    {
        // An unloaded directory reports possible subdirectories without reading the tree.
        if (!dir.Loaded) return true;
        foreach (var e in dir.Children) if (e.IsDir) return true;
        return false;
    }

    public List<FsEntry> Children(FsEntry dir)
    {
        if (dir.Loaded) return dir.Children;
        var list = new List<FsEntry>();
        // A directory that has ProblemText is marked loaded with no children, and its tree is not
        // read.
        if (dir.ProblemText == null)
        {
            long tree = TreeRoot(dir.Subvol);
            foreach (var it in Items(tree, dir.Ino, DirIndex))
            {
                var n = it.Node;
                int p = it.Data;
                // DIR_INDEX data holds the target key at +0 (type at +8), the name length at +27
                // and the name from +30. The name is clipped to the item size.
                long target = BitConverter.ToInt64(n, p);
                byte targetType = n[p + 8];
                int nameLen = BitConverter.ToUInt16(n, p + 27);
                string name = Encoding.UTF8.GetString(n, p + 30, Math.Min(nameLen, it.Size - 30));
                // Ein Subvolume steht als Verweis auf sein ROOT_ITEM im Elternordner.
                list.Add(targetType == RootItem
                    ? MakeEntry(target, RootDir, name)
                    : MakeEntry(dir.Subvol, target, name));
            }
        }
        dir.Children = list;
        dir.Loaded = true;
        return list;
    }

    /// <summary>
    /// Any failure while reading the inode becomes ProblemText, so one damaged entry does not stop
    /// the listing.
    /// </summary>
    FsEntry MakeEntry(long subvol, long ino, string name)
    {
        var e = new FsEntry { Ext = true, Ino = ino, Subvol = subvol, Name = name };
        try
        {
            var items = Items(TreeRoot(subvol), ino, InodeItem);
            if (items.Count == 0) throw new InvalidDataException("fehlt");
            var n = items[0].Node;
            int p = items[0].Data;
            // The mode at +52 is masked to the POSIX file type: 0x4000 is a directory, 0x8000 a
            // regular file and 0xA000 a symlink. The size is at +16 and the two times at +136 and
            // +148.
            uint mode = BitConverter.ToUInt32(n, p + 52) & 0xF000;
            e.IsDir = mode == 0x4000;
            e.Size = e.IsDir ? 0 : BitConverter.ToInt64(n, p + 16);
            e.Modified = Time(n, p + 136);
            e.CreatedTime = Time(n, p + 148);
            if (mode == 0xA000) e.ProblemText = "symbolischer Link";
            else if (mode != 0x8000 && mode != 0x4000) e.ProblemText = "Gerätedatei oder Sonderdatei";
            else if (!e.IsDir)
                foreach (var x in Items(TreeRoot(subvol), ino, ExtentData))
                {
                    byte comp = x.Node[x.Data + 16];
                    if (x.Node[x.Data + 17] != 0) { e.ProblemText = "verschlüsselt"; break; }
                    if (comp > 3) { e.ProblemText = "unbekannte Btrfs-Kompression " + comp; break; }
                }
        }
        catch (Exception ex) { e.ProblemText = "Inode nicht lesbar: " + ex.Message; }
        return e;
    }

    static DateTime Time(byte[] b, int off)
    {
        long sec = BitConverter.ToInt64(b, off);
        // Zero, negative or out-of-range seconds give DateTime.MinValue instead of an exception
        // from FromUnixTimeSeconds.
        if (sec <= 0 || sec > 253402300799L) return DateTime.MinValue;
        return DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime.ToLocalTime();
    }

    /// <summary>
    /// Writes exactly e.Size bytes. Extents arrive in file-offset order; gaps before an extent and
    /// any tail after the last one are written as zeros, and an extent starting at or past the size
    /// ends the loop. Example: a size of 10000 with one extent at 4096 writes 4096 zeros, then the
    /// extent, then zeros up to 10000 if the extent is short.
    /// </summary>
    public void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled)
    {
        if (e.Problem != null) throw new NotSupportedException(e.Problem);
        long size = e.Size, pos = 0;
        var buf = new byte[1 << 20];
        foreach (var it in Items(TreeRoot(e.Subvol), e.Ino, ExtentData))
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
            if (it.Offset >= size) break;
            if (it.Offset > pos) { Zeros(output, it.Offset - pos, buf, progress); pos = it.Offset; }
            var n = it.Node;
            int p = it.Data;
            // ram_bytes is at +8, the compression code at +16 and the kind at +20 (0 inline, 2
            // preallocated, otherwise regular).
            long ram = BitConverter.ToInt64(n, p + 8);
            byte comp = n[p + 16], kind = n[p + 20];
            if (kind == 0)                                           // inline
            {
                // Inline data follows the 21-byte extent header inside the leaf. The written
                // length is clipped to ram_bytes and to the file size remaining.
                byte[] raw = new byte[it.Size - 21];
                Buffer.BlockCopy(n, p + 21, raw, 0, raw.Length);
                byte[] data = comp == 0 ? raw : Decompress(comp, raw, (int)ram);
                int len = (int)Math.Min(Math.Min(data.Length, ram), size - pos);
                output.Write(data, 0, len);
                pos += len; progress?.Invoke(len);
                continue;
            }
            // A regular extent holds its disk start at +21, disk length at +29, the offset into
            // the decoded extent at +37 and the bytes it covers at +45. That last value is clipped
            // to what remains of the file.
            long diskStart = BitConverter.ToInt64(n, p + 21), diskLen = BitConverter.ToInt64(n, p + 29);
            long extOff = BitConverter.ToInt64(n, p + 37), count = Math.Min(BitConverter.ToInt64(n, p + 45), size - pos);
            if (diskStart == 0 || kind == 2) { Zeros(output, count, buf, progress); pos += count; continue; }   // Loch, vorbelegt
            if (comp != 0)
            {
                // Caps the allocations for one compressed extent at 128 MiB.
                if (diskLen > 128 << 20 || ram > 128 << 20) throw new InvalidDataException("komprimierter Extent unplausibel groß");
                var packed = new byte[diskLen];
                ReadLogical(diskStart, packed, 0, packed.Length);
                var data = Decompress(comp, packed, (int)ram);
                // The compressed extent is decoded whole, and the slice from extOff is written. If
                // decoding yields less than needed, zeros fill up to count so the file position
                // stays right.
                int len = (int)Math.Max(0, Math.Min(count, data.Length - extOff));
                output.Write(data, (int)extOff, len);
                if (len < count) Zeros(output, count - len, buf, progress);
                pos += count; progress?.Invoke(len);
                continue;
            }
            for (long done = 0; done < count; )
            {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                int k = (int)Math.Min(buf.Length, count - done);
                // Uncompressed data is read at logical diskStart + extOff in 1 MiB pieces, with a
                // cancel check before each piece.
                ReadLogical(diskStart + extOff + done, buf, 0, k);
                output.Write(buf, 0, k);
                done += k; progress?.Invoke(k);
            }
            pos += count;
        }
        if (pos < size) Zeros(output, size - pos, buf, progress);
    }

    /// <summary>
    /// Code 1 is a zlib stream, 2 is Btrfs LZO framing (which needs the sector size) and 3 is zstd.
    /// Each result is at most ram bytes.
    /// </summary>
    byte[] Decompress(byte comp, byte[] src, int ram)
    {
        switch (comp)
        {
            case 1: return ReadUpTo(new ZLibStream(new MemoryStream(src), CompressionMode.Decompress), ram);
            case 2: return Lzo.BtrfsDecompress(src, ram, sectorSize);
            case 3: return ReadUpTo(new ZstdSharp.DecompressionStream(new MemoryStream(src)), ram);
            default: throw new NotSupportedException("Btrfs-Kompression " + comp + " wird nicht unterstützt");
        }
    }

    /// <summary>Liest höchstens ram Byte; Füllbytes hinter dem komprimierten Strom bleiben ungelesen.</summary>
    static byte[] ReadUpTo(Stream s, int ram)
    {
        using (s)
        {
            var r = new byte[ram];
            int got = 0, n;
            while (got < ram && (n = s.Read(r, got, ram - got)) > 0) got += n;
            // A stream that ends early yields a shorter array; callers use data.Length.
            if (got < ram) Array.Resize(ref r, got);
            return r;
        }
    }

    static void Zeros(Stream s, long count, byte[] buf, Action<long> progress)
    {
        // The shared buffer is cleared first because it may still hold extent data from the
        // previous read.
        Array.Clear(buf, 0, buf.Length);
        while (count > 0) { int n = (int)Math.Min(buf.Length, count); s.Write(buf, 0, n); count -= n; progress?.Invoke(n); }
    }
}
