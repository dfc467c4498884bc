/*
 * Reads an XFS version 4 or 5 file system through a block-read callback, both to decide which byte
 * ranges an image must contain and to browse and copy regular files. Analyze rejects volumes it
 * cannot check and verifies that the log ends in a clean unmount record. It then collects every
 * allocation group's free extents and reports all other ranges through mark. Load reads the
 * superblock and builds the root entry. Children and MakeEntry then decode inodes and directory
 * formats on demand, and CopyFile turns an inode's extent list or extent tree into disk runs for
 * RunCopier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap;

/// <summary>
/// XFS (Versionen 4 und 5). Nur Dateien und Ordner.
///
/// Vor dem Abbild wird geprüft:
/// – der Freiraum-Baum jeder Gruppe muss ihrem Zähler entsprechen
/// – das Log muss sauber abgeschlossen sein
/// </summary>
internal class XfsVolume : IFileSystem
{
    const uint IncompatFtype = 0x1, IncompatBigtime = 0x8, IncompatNeedsRepair = 0x10, IncompatNrext64 = 0x20;
    const uint Version2Ftype = 0x200;

    readonly ReadFn read;
    int blockSize, sectSize, inodeSize, inopblog, agblklog;
    int dirBlockSize;
    long dblocks, logStart, rblocks;
    uint agBlocks, agCount, logBlocks, incompat, logIncompat, features2;
    int version;
    byte inprogress;
    long rootIno, icount, ifree;
    FsEntry root;
    string label = "";

    public XfsVolume(ReadFn reader) { read = reader; }

    bool V5 => version == 5;
    /// <summary>
    /// Tells whether directory entries carry an extra file-type byte after the name. Version 5
    /// keeps this flag in the incompatible features, and version 4 keeps it in features2.
    /// </summary>
    bool Ftype => V5 ? (incompat & IncompatFtype) != 0 : (features2 & Version2Ftype) != 0;

    void ReadSuper()
    {
        var s = new byte[512];
        read(0, s, 0, 512);
        if (Encoding.ASCII.GetString(s, 0, 4) != "XFSB") throw new InvalidDataException("Kein XFS.");
        blockSize = (int)BE.U32(s, 4);
        dblocks = BE.I64(s, 8); rblocks = BE.I64(s, 16);
        logStart = BE.I64(s, 48); rootIno = BE.I64(s, 56);
        agBlocks = BE.U32(s, 84); agCount = BE.U32(s, 88);
        logBlocks = BE.U32(s, 96); version = BE.U16(s, 100) & 0xF;
        sectSize = BE.U16(s, 102); inodeSize = BE.U16(s, 104);
        label = Encoding.UTF8.GetString(s, 108, 12).TrimEnd('\0').Trim();
        inopblog = s[123]; agblklog = s[124]; inprogress = s[126];
        icount = BE.I64(s, 128); ifree = BE.I64(s, 136);
        // A directory block spans 2 to the power of the byte at offset 192 file-system blocks.
        dirBlockSize = blockSize << s[192];
        features2 = BE.U32(s, 200);
        if (version == 5) { incompat = BE.U32(s, 216); logIncompat = BE.U32(s, 220); }
        // The version check follows the field reads, so version 4 leaves incompat and logIncompat
        // at 0, which the Ftype and Analyze tests rely on.
        if (version != 4 && version != 5) throw new NotSupportedException("XFS-Version " + version + " wird nicht unterstützt");
        if (blockSize < 512 || blockSize > 65536 || agBlocks == 0 || agCount == 0
            || (inodeSize < 256 && version == 5))
            throw new InvalidDataException("XFS-Superblock ist unplausibel.");
    }

    public static bool Analyze(ReadFn read, long length, MarkFn mark, out string why)
    {
        var f = new XfsVolume(read);
        why = null;
        try { f.ReadSuper(); } catch (Exception e) { why = e.Message; return false; }
        if (f.rblocks != 0) { why = "Realtime-Bereich wird nicht unterstützt"; return false; }
        if ((f.incompat & IncompatNeedsRepair) != 0) { why = "Dateisystem ist als reparaturbedürftig markiert"; return false; }
        if (f.inprogress != 0) { why = "Dateisystem wurde nicht fertig angelegt"; return false; }
        if (f.logIncompat != 0) { why = "Log enthält offene Einträge"; return false; }
        if (f.logStart == 0) { why = "externes Log kann nicht geprüft werden"; return false; }
        try
        {
            if (!f.LogIsClean(out why)) return false;
            var free = new List<long[]>();
            for (uint ag = 0; ag < f.agCount; ag++)
                if (!f.FreeExtents(ag, free, out why)) return false;
            // Sorting by start block lets one pass mark each gap before a free extent as used, and
            // pos only moves forward, so overlapping extents do no harm. For example, with
            // 4096-byte blocks and free extents at block 10 for 5 blocks and block 20 for 2
            // blocks, the ranges 0–40960 and 61440–81920 are marked, then everything from 90112
            // on.
            free.Sort((a, b) => a[0].CompareTo(b[0]));
            long pos = 0, dend = f.dblocks * f.blockSize;
            foreach (var e in free)
            {
                long s = e[0] * f.blockSize, en = (e[0] + e[1]) * f.blockSize;
                if (s > pos) mark(pos, s - pos);
                pos = Math.Max(pos, en);
            }
            if (pos < length) mark(pos, length - pos);
            // Covers the bytes past the file system's own end, even when a free extent reached
            // beyond it and moved pos past dend.
            if (dend < length) mark(dend, length - dend);
            return true;
        }
        catch (Exception e) { why = e.Message; return false; }
    }

    /// <summary>
    /// Allocation groups lie back to back in linear blocks; this differs from the bit-packed block
    /// numbers that FsbToDisk decodes.
    /// </summary>
    long AgStart(uint ag) { return (long)ag * agBlocks; }

    /// <summary>Liest den Freiraum-Baum einer Gruppe und prüft ihn gegen ihren Zähler.</summary>
    bool FreeExtents(uint ag, List<long[]> free, out string why)
    {
        why = null;
        var b = new byte[512];
        // The AGF header sits in the group's second sector.
        read(AgStart(ag) * blockSize + sectSize, b, 0, 512);
        if (Encoding.ASCII.GetString(b, 0, 4) != "XAGF") { why = "AG " + ag + ": AGF-Kennung fehlt"; return false; }
        uint rootBno = BE.U32(b, 16), levels = BE.U32(b, 28), freeCount = BE.U32(b, 52);
        long listed = 0;
        // Only the extents this call adds are summed, because free accumulates over all groups.
        int before = free.Count;
        WalkBno(ag, rootBno, (int)levels, free, 0);
        for (int i = before; i < free.Count; i++) listed += free[i][1];
        if (listed != freeCount) { why = "AG " + ag + ": Freiraum-Baum widerspricht dem Zähler (" + listed + " ≠ " + freeCount + ")"; return false; }
        return true;
    }

    void WalkBno(uint ag, uint agbno, int level, List<long[]> free, int depth)
    {
        // The depth limit and the block-range check stop a corrupt tree from recursing without end
        // or reading outside the group.
        if (depth > 10 || agbno >= agBlocks) throw new InvalidDataException("Freiraum-Baum beschädigt.");
        var b = new byte[blockSize];
        read((AgStart(ag) + agbno) * blockSize, b, 0, blockSize);
        var magic = Encoding.ASCII.GetString(b, 0, 4);
        if (magic != (V5 ? "AB3B" : "ABTB")) throw new InvalidDataException("Freiraum-Baum: falsche Kennung.");
        int hdr = V5 ? 56 : 16;
        int lvl = BE.U16(b, 4), n = BE.U16(b, 6);
        // level starts as the tree height from the AGF, so the root must report height minus 1,
        // and each child must report one less than its parent.
        if (lvl != level - 1 && level > 0) throw new InvalidDataException("Freiraum-Baum: falsche Ebene.");
        if (lvl == 0)
        {
            for (int i = 0; i < n; i++)
            {
                uint start = BE.U32(b, hdr + i * 8), rlen = BE.U32(b, hdr + i * 8 + 4);
                free.Add(new[] { AgStart(ag) + start, (long)rlen });
            }
        }
        else
        {
            // Node blocks reserve room for the maximum number of 8-byte keys, followed by 4-byte
            // pointers. For example, 4096-byte version 5 blocks give 336 keys, with pointers
            // starting at byte 2744.
            int keys = (blockSize - hdr) / 12, ptrOff = hdr + keys * 8;
            for (int i = 0; i < n; i++) WalkBno(ag, BE.U32(b, ptrOff + i * 4), lvl, free, depth + 1);
        }
    }

    /// <summary>
    /// Prüft, ob das Log sauber abgeschlossen ist: Der letzte Eintrag muss genau am Ende des
    /// aktuellen Umlaufs enden und als Aushänge-Eintrag markiert sein.
    /// </summary>
    bool LogIsClean(out string why)
    {
        why = null;
        long logBytes = (long)logBlocks * blockSize;
        long logDisk = FsbToDisk(logStart) * blockSize;
        long cycleSectors = logBytes / 512;
        var buf = new byte[1 << 20];
        uint refCycle = 0; long firstReset = -1;
        // Every 512-byte log sector carries the pass number it was written in. The first sector
        // whose number differs from sector 0 marks the current head; if none differs, the head
        // wraps to 0.
        for (long off = 0; off < logBytes && firstReset < 0; off += buf.Length)
        {
            int n = (int)Math.Min(buf.Length, logBytes - off);
            read(logDisk + off, buf, 0, n);
            for (int o = 0; o + 512 <= n; o += 512)
            {
                uint c = Cycle(buf, o);
                long idx = (off + o) / 512;
                if (idx == 0) { refCycle = c; continue; }
                if (c != refCycle) { firstReset = idx; break; }
            }
        }
        if (firstReset < 0) firstReset = 0;
        // vom Ende des aktuellen Umlaufs rückwärts den letzten Eintragskopf suchen
        var hdr = new byte[512];
        for (long k = 1; k <= Math.Min(cycleSectors, 4096); k++)
        {
            // Steps back from the head with wrap-around; adding cycleSectors before the second
            // modulo keeps the result non-negative. For example, head 0 and k 1 give the last
            // sector of the log.
            long s = ((firstReset - k) % cycleSectors + cycleSectors) % cycleSectors;
            read(logDisk + s * 512, hdr, 0, 512);
            if (BE.U32(hdr, 0) != 0xFEEDBABE) continue;
            uint cycles = BE.U32(hdr, 40), hdrBlocks = BE.U32(hdr, 12);
            uint vers = BE.U32(hdr, 8);
            uint hsize = BE.U32(hdr, 320);
            // More than one header sector is needed only for version-2 logs whose field at offset
            // 320 exceeds 32768, at one sector per 32768 bytes.
            long lenSect = (vers & 2) != 0 && hsize > 32768 ? (hsize + 32767) / 32768 : 1;
            // The record ends after its header sectors plus the word at offset 12 (hdrBlocks)
            // rounded up to 512-byte sectors. For example, a header at sector 100 with one header
            // sector and a value of 1024 ends at 103, which must equal the head.
            long ends = ((s + lenSect + (hdrBlocks + 511) / 512) % cycleSectors + cycleSectors) % cycleSectors;
            if (ends != firstReset % cycleSectors) { why = "Log-Ende passt nicht zum letzten Eintrag"; return false; }
            // The word at offset 40 (read into cycles) must be exactly 1.
            if (cycles != 1) { why = "Log nicht sauber abgeschlossen – XFS wurde nicht sauber ausgehängt"; return false; }
            // der Inhalt des Eintrags muss als Aushänge-Eintrag markiert sein
            var m = new byte[512];
            // The sector right after the header sectors begins the record's content, and bit 0x20
            // of its byte 9 must be set.
            read(logDisk + ((s + lenSect) % cycleSectors) * 512, m, 0, 512);
            if ((m[9] & 0x20) == 0) { why = "Log nicht sauber abgeschlossen – XFS wurde nicht sauber ausgehängt"; return false; }
            return true;
        }
        // Reached when no record header lies within 4096 sectors before the head.
        why = "kein Log-Eintrag gefunden"; return false;
    }

    static uint Cycle(byte[] b, int o)
    {
        uint pl = BE.U32(b, o);
        // Record-header sectors start with the magic number, so their pass number is read from the
        // following word instead.
        return pl != 0xFEEDBABE ? pl : BE.U32(b, o + 4);
    }

    long FsbToDisk(long fsb)
    {
        // File-system block numbers hold the group in the bits above agblklog. For example,
        // agblklog 16 and agBlocks 50000 turn (2 << 16) | 5 into linear block 100005.
        long ag = fsb >> agblklog, block = fsb & ((1L << agblklog) - 1);
        return ag * agBlocks + block;
    }

    // ---------------------------------------------------------------- Ansehen

    public void Load()
    {
        ReadSuper();
        if (rblocks != 0) throw new NotSupportedException("XFS mit Realtime-Bereich wird nicht unterstützt");
        root = new FsEntry { Ext = true, IsDir = true, Ino = rootIno, Name = "" };
    }

    public FsEntry Root => root;

    public string Summary => (label.Length > 0 ? label + "  ·  " : "") + (icount - ifree).ToString("N0")
                              + " Dateien und Ordner  ·  Blockgröße " + blockSize + " Byte";

    public bool MayHaveSubdirs(FsEntry dir)
    {
        // An unloaded directory is assumed to have subdirectories, so this answer needs no disk
        // read.
        if (!dir.Loaded) return true;
        foreach (var e in dir.Children) if (e.IsDir) return true;
        return false;
    }

    byte[] ReadInode(long ino)
    {
        // Inode numbers pack the group, the block within the group, and the slot within the block.
        // For example, with agblklog 16 and inopblog 4, (1 << 20) | (3 << 4) | 2 is slot 2 of
        // block 3 in group 1.
        int inoBits = agblklog + inopblog;
        long agNr = ino >> inoBits;
        long offIno = ino & ((1L << inoBits) - 1);
        long blockInAg = offIno >> inopblog;
        long inodeInBlock = offIno & ((1L << inopblog) - 1);
        if (agNr >= agCount) throw new InvalidDataException("Ungültige Inode-Nummer " + ino);
        var b = new byte[inodeSize];
        read((agNr * agBlocks + blockInAg) * blockSize + inodeInBlock * inodeSize, b, 0, inodeSize);
        if (b[0] != 'I' || b[1] != 'N') throw new InvalidDataException("Inode " + ino + " beschädigt.");
        return b;
    }

    /// <summary>
    /// Version 3 inodes have a 176-byte core and older ones 100 bytes; the data fork starts right
    /// after the core.
    /// </summary>
    int CoreSize(byte[] ino) => ino[4] >= 3 ? 176 : 100;

    int DataForkSize(byte[] ino)
    {
        int af = ino[82];
        // A zero at byte 82 means there is no attribute fork, so the data fork fills the rest of
        // the inode; otherwise byte 82 gives the data fork's size in 8-byte units.
        return af == 0 ? inodeSize - CoreSize(ino) : af * 8;
    }

    long ExtentCount(byte[] ino)
    {
        // The 64-bit count is used only when both the superblock feature bit and the inode's flag
        // bit are set.
        if (ino[4] >= 3 && (incompat & IncompatNrext64) != 0 && (BE.U64(ino, 120) & 16UL) != 0)
            return BE.I64(ino, 24);
        return BE.U32(ino, 76);
    }

    public List<FsEntry> Children(FsEntry dir)
    {
        if (dir.Loaded) return dir.Children;
        var list = new List<FsEntry>();
        // Entries already flagged with a problem are cached as empty, without reading the disk.
        if (dir.ProblemText == null)
        {
            var ino = ReadInode(dir.Ino);
            int format = ino[5];
            // Format 1 keeps the entries inside the inode itself.
            if (format == 1)
                ParseShortform(ino, CoreSize(ino), list);
            else
            {
                long maxBlocks = (32L << 30) / blockSize; // nur der Datenbereich enthält Eintragsnamen
                var dbuf = new byte[dirBlockSize];
                foreach (var r in Runs(ino))
                {
                    if (r[0] >= maxBlocks || r[1] < 0) continue; // außerhalb oder Datenloch
                    long n = Math.Min(r[2], maxBlocks - r[0]);
                    int perDb = dirBlockSize / blockSize;
                    // Only whole directory blocks are read, and a trailing rest shorter than one
                    // is skipped. For example, 4096-byte blocks with 16384-byte directory blocks
                    // are read 4 at a time.
                    for (long i = 0; i + perDb <= n; i += perDb)
                    {
                        read((r[1] + i) * blockSize, dbuf, 0, dirBlockSize);
                        ParseDataBlock(dbuf, list);
                    }
                }
            }
        }
        dir.Children = list;
        dir.Loaded = true;
        return list;
    }

    void ParseShortform(byte[] ino, int off, List<FsEntry> list)
    {
        // With a nonzero second byte, every inode number, the parent's included, is 8 bytes wide
        // instead of 4. The header is 2 bytes plus the parent number, and the dot entries are not
        // stored here.
        int count = ino[off], i8 = ino[off + 1] != 0 ? 8 : 4;
        int p = off + 2 + i8;
        for (int i = 0; i < count && p < ino.Length; i++)
        {
            int nameLen = ino[p];
            string name = Encoding.UTF8.GetString(ino, p + 3, nameLen);
            // Each entry holds a length byte, 2 more bytes, the name, an optional type byte and
            // then the inode number.
            p += 3 + nameLen + (Ftype ? 1 : 0);
            long child = i8 == 8 ? BE.I64(ino, p) : (long)BE.U32(ino, p);
            p += i8;
            list.Add(MakeEntry(child, name));
        }
    }

    void ParseDataBlock(byte[] b, List<FsEntry> list)
    {
        string magic = Encoding.ASCII.GetString(b, 0, 4);
        // XDB3 and XD2B blocks carry leaf entries and an 8-byte tail at their end, which are cut
        // off before scanning. Blocks with any other magic besides XDD3 and XD2D are ignored.
        bool hasTail = magic == "XDB3" || magic == "XD2B";
        if (!hasTail && magic != "XDD3" && magic != "XD2D") return;
        int hdr = V5 ? 64 : 16, end = b.Length;
        if (hasTail)
        {
            uint leafCount = BE.U32(b, b.Length - 8);
            end = b.Length - 8 - (int)leafCount * 8;
        }
        int p = hdr;
        while (p + 8 <= end)
        {
            ushort first = BE.U16(b, p);
            if (first == 0xFFFF) // freier Bereich
            {
                int free = BE.U16(b, p + 2);
                // ein freier Bereich unter 8 Byte ist beschädigt und brächte die Schleife nicht voran
                if (free < 8) break;
                p += free;
                continue;
            }
            long child = BE.I64(b, p);
            int n = b[p + 8];
            // A zero length or a name running past the end stops parsing of the block.
            if (n == 0 || p + 9 + n > end) break;
            string name = Encoding.UTF8.GetString(b, p + 9, n);
            // Entry length is the 8-byte inode, the length byte, the name, the optional type byte
            // and a 2-byte tag, rounded up to 8. For example, a 3-byte name with a type byte gives
            // 15, so the entry takes 16 bytes.
            int entLen = (9 + n + (Ftype ? 1 : 0) + 2 + 7) & ~7;
            p += entLen;
            if (name == "." || name == "..") continue;
            list.Add(MakeEntry(child, name));
        }
    }

    FsEntry MakeEntry(long inoNr, string name)
    {
        var e = new FsEntry { Ext = true, Ino = inoNr, Name = name };
        try
        {
            var ino = ReadInode(inoNr);
            // The upper four mode bits give the file type: 0x4000 directory, 0x8000 regular file,
            // 0xA000 symbolic link.
            int mode = BE.U16(ino, 2) & 0xF000;
            e.IsDir = mode == 0x4000;
            e.Size = e.IsDir ? 0 : BE.I64(ino, 56);
            e.Modified = Time(ino, 40);
            int format = ino[5];
            if (mode == 0xA000) e.ProblemText = "symbolischer Link";
            else if (mode != 0x8000 && mode != 0x4000) e.ProblemText = "Gerätedatei oder Sonderdatei";
            else if ((BE.U16(ino, 90) & 1) != 0) e.ProblemText = "Realtime-Datei";
            else if (!e.IsDir && format != 2 && format != 3 && e.Size > 0)
                e.ProblemText = "unbekanntes Datenformat";
        }
        catch (Exception ex) { e.ProblemText = "Inode nicht lesbar: " + ex.Message; }
        return e;
    }

    DateTime Time(byte[] ino, int off)
    {
        try
        {
            long sec;
            // Big timestamps count nanoseconds from 2^31 seconds before 1970. For example, a
            // stored (2^31 + 1000) × 10^9 yields 1000 seconds.
            if (ino[4] >= 3 && (BE.U64(ino, 120) & 8) != 0) // bigtime
                sec = (long)(BE.U64(ino, off) / 1000000000UL) - 0x80000000L;
            else sec = (int)BE.U32(ino, off);
            // Zero, negative or unreadable times come back as DateTime.MinValue.
            if (sec <= 0) return DateTime.MinValue;
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(sec).ToLocalTime();
        }
        catch { return DateTime.MinValue; }
    }

    public void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled)
    {
        if (e.Problem != null) throw new NotSupportedException(e.Problem);
        var ino = ReadInode(e.Ino);
        long left = BE.I64(ino, 56);
        // An empty file writes nothing to output.
        if (left == 0) return;
        RunCopier.Copy(read, blockSize, Runs(ino), left, left, output, progress, cancelled);
    }

    /// <summary>Alle Datenabschnitte einer Datei: [logischer Block, Plattenblock oder -1, Blöcke].</summary>
    List<long[]> Runs(byte[] ino)
    {
        var runs = new List<long[]>();
        int core = CoreSize(ino);
        int format = ino[5];
        if (format == 2)
        {
            long n = ExtentCount(ino);
            // The extent list sits inline after the core at 16 bytes per extent, and it is cut off
            // where the inode buffer ends.
            for (long i = 0; i < n && core + (i + 1) * 16 <= ino.Length; i++)
                AddExtent(ino, core + (int)(i * 16), runs);
        }
        else if (format == 3)
        {
            int af = DataForkSize(ino);
            ushort maxrecs = BE.U16(ino, core), numrecs = BE.U16(ino, core + 2);
            // The root's pointers follow room for as many keys as the fork can hold. That number
            // is the fork size minus its 4-byte header, divided by 16 bytes per key and pointer.
            int numPtrs = (af - 4) / 16;
            for (int i = 0; i < numrecs; i++)
                WalkBmbt(BE.I64(ino, core + 4 + (numPtrs * 8) + i * 8), runs, 0);
        }
        // Sorting by logical block returns the runs in file order, whatever order the list or tree
        // yielded them in.
        runs.Sort((a, b) => a[0].CompareTo(b[0]));
        return runs;
    }

    void WalkBmbt(long fsb, List<long[]> runs, int depth)
    {
        // The depth limit stops a corrupt tree from recursing without end.
        if (depth > 10) throw new InvalidDataException("Extent-Baum zu tief.");
        var b = new byte[blockSize];
        read(FsbToDisk(fsb) * blockSize, b, 0, blockSize);
        var magic = Encoding.ASCII.GetString(b, 0, 4);
        if (magic != "BMA3" && magic != "BMAP") throw new InvalidDataException("Extent-Baum beschädigt.");
        int hdr = magic == "BMA3" ? 72 : 24;
        ushort level = BE.U16(b, 4), numrecs = BE.U16(b, 6);
        if (level == 0)
            for (int i = 0; i < numrecs; i++) AddExtent(b, hdr + i * 16, runs);
        else
        {
            // Node blocks reserve room for maxrecs 8-byte keys before the 8-byte pointers.
            int maxrecs = (blockSize - hdr) / 16, numPtrs = maxrecs;
            for (int i = 0; i < numrecs; i++) WalkBmbt(BE.I64(b, hdr + numPtrs * 8 + i * 8), runs, depth + 1);
        }
    }

    void AddExtent(byte[] b, int o, List<long[]> runs)
    {
        ulong l0 = BE.U64(b, o), l1 = BE.U64(b, o + 8);
        // Each extent is a 128-bit packed record: a top flag bit, then the logical offset, a start
        // block split across both words, and a 21-bit block count.
        bool unwritten = (l0 >> 63) != 0;
        long logoff = (long)(l0 & 0x7FFFFFFFFFFFFFFF) >> 9;           // [126:73]
        long startblock = (((long)(l0 & 0x1FF)) << 43) | (long)(l1 >> 21);
        long blockcount = (long)(l1 & 0x1FFFFF);
        if (blockcount == 0) return;
        // Unwritten extents are stored with disk position -1, the same marker that Children skips
        // as a hole; zero-length extents were dropped above.
        runs.Add(new[] { logoff, unwritten ? -1L : FsbToDisk(startblock), blockcount });
    }
}
