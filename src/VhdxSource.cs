/*
 * Reads VHDX images, including differencing ones whose missing content comes from a parent. Load
 * picks the newer of two headers, rejects files with a pending log, and finds the block-table and
 * metadata regions in the region table. It then takes block size, disk size, logical sector size
 * and the parent flag from metadata items and loads the whole block table into memory. Read maps
 * each block through that table, where one sector-bitmap entry follows every chunkRatio payload
 * entries. ReadPartial uses that bitmap to choose, sector by sector, between this file and the
 * parent.
 */
namespace DiskSnap;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>VHDX-Datei als Quelle; bei differenzierenden Platten wird fehlender
/// Inhalt aus der übergeordneten Platte gelesen.</summary>
internal class VhdxSource : IDiskSource
{
    /// <summary>
    /// Identifiers matched against region and metadata table entries; they are only compared for
    /// equality.
    /// </summary>
    private static readonly Guid BatGuid = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid MetaGuid = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid FileParams = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid VDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid LogicalSector = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    private static readonly Guid ParentLocator = new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C");

    public readonly string Path;
    private readonly FileStream fs;
    private long size;
    private int sector;
    private int blockSize;
    private long[] bat;
    /// <summary>
    /// Number of payload blocks covered by one sector-bitmap entry in the block table.
    /// </summary>
    private long chunkRatio;
    /// <summary>
    /// Taken from bit 2 of the file-parameters flags; decides whether unallocated and partially
    /// present blocks are read from the parent.
    /// </summary>
    private bool hasParent;
    public IDiskSource Parent;
    /// <summary>
    /// Set from the parent-locator item, or null when none of its paths exists.
    /// </summary>
    public string ParentPath;

    public VhdxSource(string path)
    {
        Path = path;
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        try { Load(); }
        catch
        {
            Dispose();
            throw;
        }
    }

    private byte[] Raw(long pos, int n)
    {
        if (pos < 0 || n < 0) throw new InvalidDataException("VHDX-Verweis ungültig.");
        // Written as pos > Length - n so a huge pos cannot overflow the check.
        if (pos > fs.Length - n) throw new EndOfStreamException("VHDX zu kurz.");
        var data = new byte[n];
        lock (fs)
        {
            fs.Position = pos;
            int got = 0;
            while (got < n)
            {
                int r = fs.Read(data, got, n - got);
                if (r <= 0) throw new EndOfStreamException("VHDX zu kurz.");
                got += r;
            }
        }
        return data;
    }

    private static void Need(byte[] b, long at, long n)
    {
        // The sum is taken in long, so an int offset plus a length read from the file cannot wrap
        // around and pass.
        if (at < 0 || n < 0 || at + n > b.Length) throw new InvalidDataException("VHDX-Metadaten beschädigt.");
    }

    private void Load()
    {
        // zwei Kopf-Kopien; es gilt die mit der höheren Folgenummer
        byte[] head = null;
        // Headers sit at 64 KiB and 128 KiB; a copy without the signature is ignored, and the
        // sequence number at offset 8 decides between the others.
        foreach (long pos in new[] { 0x10000L, 0x20000L })
        {
            var h = Raw(pos, 4096);
            if (Encoding.ASCII.GetString(h, 0, 4) != "head") continue;
            if (head == null || BitConverter.ToUInt64(h, 8) > BitConverter.ToUInt64(head, 8)) head = h;
        }
        if (head == null) throw new InvalidDataException("VHDX-Kopf fehlt.");

        var logGuid = new byte[16];
        Buffer.BlockCopy(head, 48, logGuid, 0, 16);
        // A non-zero log GUID means the log may hold writes not yet applied; no log entries are
        // replayed here, so loading stops with an error.
        if (new Guid(logGuid) != Guid.Empty)
            throw new InvalidDataException("Die VHDX-Datei wurde nicht sauber geschlossen (offenes Protokoll) – bitte einmal in Windows/Hyper-V einhängen und wieder trennen.");

        // The region table at 192 KiB has a backup at 256 KiB, which is used when the first copy
        // lacks its signature.
        var regions = Raw(0x30000, 65536);
        if (Encoding.ASCII.GetString(regions, 0, 4) != "regi") regions = Raw(0x40000, 65536);
        if (Encoding.ASCII.GetString(regions, 0, 4) != "regi")
            throw new InvalidDataException("VHDX-Regionstabelle fehlt.");

        long batOffset = -1, metaOffset = -1;
        int batLength = 0, metaLength = 0;
        int regionCount = BitConverter.ToInt32(regions, 8);
        // Region entries are 32 bytes from offset 16: GUID, file offset at +16, length at +24. The
        // bound keeps a bogus count from reading past the 64 KiB buffer.
        for (int i = 0; i < regionCount && 16 + i * 32 + 32 <= regions.Length; i++)
        {
            int at = 16 + i * 32;
            var g = new byte[16];
            Buffer.BlockCopy(regions, at, g, 0, 16);
            var id = new Guid(g);
            if (id == BatGuid)
            {
                batOffset = BitConverter.ToInt64(regions, at + 16);
                batLength = BitConverter.ToInt32(regions, at + 24);
            }
            else if (id == MetaGuid)
            {
                metaOffset = BitConverter.ToInt64(regions, at + 16);
                metaLength = BitConverter.ToInt32(regions, at + 24);
            }
        }
        if (batOffset < 0 || metaOffset < 0) throw new InvalidDataException("VHDX-Regionen fehlen.");

        var md = Raw(metaOffset, metaLength);
        Need(md, 0, 32);
        if (Encoding.ASCII.GetString(md, 0, 8) != "metadata") throw new InvalidDataException("VHDX-Metadaten fehlen.");
        // The entry count is at offset 10 and 32-byte entries follow from offset 32; item offsets
        // are relative to the start of the metadata region, that is of md.
        int itemCount = BitConverter.ToUInt16(md, 10);
        for (int i = 0; i < itemCount; i++)
        {
            int at = 32 + i * 32;
            Need(md, at, 32);
            var g = new byte[16];
            Buffer.BlockCopy(md, at, g, 0, 16);
            var id = new Guid(g);
            int itemOffset = BitConverter.ToInt32(md, at + 16);
            int itemLength = BitConverter.ToInt32(md, at + 20);
            if (id == FileParams)
            {
                Need(md, itemOffset, 8);
                blockSize = BitConverter.ToInt32(md, itemOffset);
                hasParent = (BitConverter.ToInt32(md, itemOffset + 4) & 2) != 0;
            }
            else if (id == VDiskSize)
            {
                Need(md, itemOffset, 8);
                size = BitConverter.ToInt64(md, itemOffset);
            }
            else if (id == LogicalSector)
            {
                Need(md, itemOffset, 4);
                sector = BitConverter.ToInt32(md, itemOffset);
            }
            else if (id == ParentLocator)
            {
                Need(md, itemOffset, itemLength);
                ParentPath = ResolveParent(md, itemOffset, itemLength);
            }
        }
        // All three values are required; a missing item leaves its field at zero and fails here.
        if (blockSize <= 0 || size <= 0 || sector <= 0) throw new InvalidDataException("VHDX-Metadaten unvollständig.");

        // Example: 512-byte sectors and 32 MiB blocks give 8388608 × 512 / 33554432 = 128 payload
        // blocks per chunk.
        chunkRatio = 8388608L * sector / blockSize;
        if (chunkRatio <= 0) throw new InvalidDataException("VHDX-Blockgröße ungültig.");
        var raw = Raw(batOffset, batLength);
        // The table is kept whole in memory, one little-endian 64-bit entry per payload block or
        // bitmap.
        bat = new long[batLength / 8];
        for (int i = 0; i < bat.Length; i++) bat[i] = BitConverter.ToInt64(raw, i * 8);

        if (hasParent)
        {
            if (ParentPath == null)
                throw new FileNotFoundException("Die übergeordnete Platte der differenzierenden VHDX wurde nicht gefunden.");
            Parent = VirtualDisks.Open(ParentPath);
        }
    }

    private string ResolveParent(byte[] md, int vo, int vl)
    {
        Need(md, vo, 20);
        // The count is at +18, and 12-byte entries follow from +20; each holds key and value
        // offsets relative to the locator and UTF-16 lengths in bytes.
        int count = BitConverter.ToUInt16(md, vo + 18);
        var entries = new Dictionary<string, string>();
        for (int i = 0; i < count; i++)
        {
            int at = vo + 20 + i * 12;
            Need(md, at, 12);
            int keyOffset = BitConverter.ToInt32(md, at);
            int valueOffset = BitConverter.ToInt32(md, at + 4);
            int keyLength = BitConverter.ToUInt16(md, at + 8);
            int valueLength = BitConverter.ToUInt16(md, at + 10);
            Need(md, (long)vo + keyOffset, keyLength);
            Need(md, (long)vo + valueOffset, valueLength);
            // A repeated key keeps its last value.
            entries[Encoding.Unicode.GetString(md, vo + keyOffset, keyLength)] =
                Encoding.Unicode.GetString(md, vo + valueOffset, valueLength);
        }

        string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
        // Tried in order: the relative path against the child's directory, then
        // absolute_win32_path and volume_path as stored, then the absolute path's file name beside
        // the child.
        if (entries.TryGetValue("relative_path", out var value))
        {
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, value));
            if (File.Exists(full)) return full;
        }
        foreach (var key in new[] { "absolute_win32_path", "volume_path" })
            if (entries.TryGetValue(key, out value) && File.Exists(value)) return value;
        if (entries.TryGetValue("absolute_win32_path", out value))
        {
            string near = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(value));
            if (File.Exists(near)) return near;
        }
        return null;
    }

    public long Size => size;
    public int SectorSize => sector;
    public string Kind => hasParent ? "VHDX (differenzierend)" : "VHDX";

    public void Read(long offset, byte[] buf, int off, int count)
    {
        for (int n; count > 0; offset += n, off += n, count -= n)
        {
            long block = offset / blockSize;
            int within = (int)(offset % blockSize);
            n = Math.Min(count, blockSize - within);
            // Skips one bitmap entry per completed chunk. Example with ratio 128: block 130 lies
            // in chunk 1, so its entry is at index 131.
            long index = block + block / chunkRatio;
            // An index outside the table reads as entry 0 and so takes state 0.
            long entry = index >= 0 && index < bat.Length ? bat[index] : 0;
            int state = (int)(entry & 7);
            // Bits from 20 upward give the file offset in 1 MiB units; the unsigned shift keeps a
            // set top bit from making it negative.
            long fileOffset = (entry >>> 20) * 0x100000;
            // Only states 6 and 7 read this file; with a parent, states 0 and 1 go to it, and
            // every other case, including having no parent, yields zeros.
            if (state == 6)                                     // vollständig vorhanden
                ReadFile(fileOffset + within, buf, off, n);
            else if (state == 7 && hasParent)                   // teilweise vorhanden
                ReadPartial(block, within, buf, off, n, fileOffset);
            else if (hasParent && (state == 0 || state == 1))
                Parent.Read(offset, buf, off, n);
            else
                Array.Clear(buf, off, n);
        }
    }

    private void ReadPartial(long block, int within, byte[] buf, int off, int n, long fileOff)
    {
        long chunk = block / chunkRatio;
        // For chunk c the bitmap entry follows its chunkRatio payload entries: c × (ratio + 1) +
        // ratio, so with ratio 128 chunk 1 uses index 257.
        long bitmapIndex = chunk * (chunkRatio + 1) + chunkRatio;
        if (bitmapIndex < 0 || bitmapIndex >= bat.Length)
            throw new InvalidDataException("VHDX-Blocktabelle zu kurz.");
        long bitmapOffset = (bat[bitmapIndex] >>> 20) * 0x100000;
        long sectorsPerBlock = blockSize / sector;
        // Sector number within the chunk's bitmap: the block's position in the chunk times sectors
        // per block, plus the sector inside the block.
        long first = block % chunkRatio * sectorsPerBlock + within / sector;
        int done = 0;
        while (done < n)
        {
            // Example with 512-byte sectors and within 1000: the first step covers 24 bytes up to
            // the sector end; the next gives (488 + 24) / 512 = 1, so sector first + 1.
            long s = first + (within % sector + done) / sector;
            // One bitmap byte is fetched per step, and bits are taken least significant first,
            // unlike the VHD bitmap.
            bool present = (Raw(bitmapOffset + s / 8, 1)[0] & (1 << (int)(s % 8))) != 0;
            int len = Math.Min(n - done, sector - (within + done) % sector);
            if (present) ReadFile(fileOff + within + done, buf, off + done, len);
            else Parent.Read(block * blockSize + within + done, buf, off + done, len);
            done += len;
        }
    }

    private void ReadFile(long pos, byte[] buf, int off, int n)
    {
        lock (fs)
        {
            fs.Position = pos;
            int got = 0;
            while (got < n)
            {
                int r = fs.Read(buf, off + got, n - got);
                if (r <= 0)
                {
                    // A short data read is padded with zeros instead of throwing as Raw does.
                    Array.Clear(buf, off + got, n - got);
                    return;
                }
                got += r;
            }
        }
    }

    public void Dispose()
    {
        // Parent is cleared after disposal, so a repeated Dispose does not touch it again.
        if (Parent != null)
        {
            Parent.Dispose();
            Parent = null;
        }
        fs.Dispose();
    }
}
