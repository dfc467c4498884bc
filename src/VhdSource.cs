/*
 * Reads fixed, dynamic and differencing VHD images through one Read method. Load parses the
 * footer; for the sparse kinds it also reads the dynamic header and the block table, and for
 * differencing images it finds and opens the parent. Read splits each request at block boundaries.
 * Unallocated blocks fall through to the parent or to zeros, and in differencing images a
 * per-block sector bitmap picks child or parent for each sector. Raw throws on short reads and
 * serves metadata, while ReadFile zero-fills and serves data.
 */
namespace DiskSnap;

using System;
using System.IO;
using System.Text;

/// <summary>VHD-Datei als Quelle (fest, dynamisch oder differenzierend).</summary>
internal class VhdSource : IDiskSource
{
    public readonly string Path;
    private readonly FileStream fs;
    private long size;
    private int type;
    private int blockSize;
    private uint[] bat;
    /// <summary>
    /// Size of the sector bitmap stored in front of each data block, rounded up to whole 512-byte
    /// sectors.
    /// </summary>
    private int bitmapBytes;
    public IDiskSource Parent;

    public VhdSource(string path)
    {
        Path = path;
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
        try { Load(); }
        catch
        {
            // Dispose closes the stream and any parent already opened, so a failed Load leaves no
            // handle open.
            Dispose();
            throw;
        }
    }

    private byte[] Raw(long pos, int n)
    {
        if (pos < 0 || n < 0) throw new InvalidDataException("VHD-Verweis ungültig.");
        // Written as pos > Length - n so the check cannot overflow for a large pos.
        if (pos > fs.Length - n) throw new EndOfStreamException("VHD zu kurz.");
        var data = new byte[n];
        lock (fs)
        {
            fs.Position = pos;
            int got = 0;
            while (got < n)
            {
                int r = fs.Read(data, got, n - got);
                if (r <= 0) throw new EndOfStreamException("VHD zu kurz.");
                got += r;
            }
        }
        return data;
    }

    private void Load()
    {
        // The footer normally is the last 512 bytes; the copy at offset 0 is tried when the end
        // lacks the cookie.
        var footer = Raw(fs.Length - 512, 512);
        if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix") footer = Raw(0, 512);
        if (Encoding.ASCII.GetString(footer, 0, 8) != "conectix") throw new InvalidDataException("VHD-Fußzeile fehlt.");

        // Footer fields are big-endian: disk size at 48, disk type at 60, and the dynamic-header
        // offset at 16.
        size = VirtualDisks.BE64(footer, 48);
        type = (int)VirtualDisks.BE32(footer, 60);
        // Fixed images keep data at the same file offset as the disk offset, so no table is
        // needed.
        if (type == 2) return;                                  // fest
        if (type != 3 && type != 4) throw new NotSupportedException("VHD-Typ " + type + " wird nicht unterstützt.");

        var header = Raw(VirtualDisks.BE64(footer, 16), 1024);
        if (Encoding.ASCII.GetString(header, 0, 8) != "cxsparse") throw new InvalidDataException("VHD-Kopf fehlt.");
        long batOffset = VirtualDisks.BE64(header, 16);
        int entries = (int)VirtualDisks.BE32(header, 28);
        blockSize = (int)VirtualDisks.BE32(header, 32);
        if (entries < 0 || entries > int.MaxValue / 4 || blockSize <= 0 || blockSize % 512 != 0)
            throw new InvalidDataException("VHD-Kopf ungültig.");
        // Example: a 2 MiB block has 4096 sectors, whose 4096 bits take 512 bytes, which is
        // exactly one sector, so bitmapBytes is 512.
        bitmapBytes = (blockSize / 512 / 8 + 511) / 512 * 512;

        var raw = Raw(batOffset, entries * 4);
        bat = new uint[entries];
        for (int i = 0; i < entries; i++) bat[i] = VirtualDisks.BE32(raw, i * 4);

        if (type == 4)
        {
            string parent = null;
            string dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
            // The eight parent-locator entries start at header offset 576, 24 bytes each; the
            // first W2ru or W2ku entry naming an existing file wins.
            for (int i = 0; i < 8 && parent == null; i++)
            {
                int at = 576 + i * 24;
                string code = Encoding.ASCII.GetString(header, at, 4);
                int length = (int)VirtualDisks.BE32(header, at + 8);
                long pos = VirtualDisks.BE64(header, at + 16);
                if ((code == "W2ru" || code == "W2ku") && length > 0)
                {
                    string p = Encoding.Unicode.GetString(Raw(pos, length)).TrimEnd('\0');
                    if (code == "W2ru")
                        p = System.IO.Path.GetFullPath(System.IO.Path.Combine(dir, p.StartsWith(".\\") ? p.Substring(2) : p));
                    if (File.Exists(p)) parent = p;
                }
            }
            if (parent == null)
            {
                // Fallback: the parent's UTF-16 big-endian name, stored at header offset 64, is
                // looked up beside the child.
                string name = Encoding.BigEndianUnicode.GetString(header, 64, 512).TrimEnd('\0');
                string near = System.IO.Path.Combine(dir, name);
                if (name.Length > 0 && File.Exists(near)) parent = near;
            }
            if (parent == null)
                throw new FileNotFoundException("Die übergeordnete Platte des differenzierenden VHD wurde nicht gefunden.");
            // The parent is owned by this instance and disposed together with it.
            Parent = VirtualDisks.Open(parent);
        }
    }

    public long Size => size;
    public int SectorSize => 512;
    public string Kind => type == 2 ? "VHD (fest)" : type == 3 ? "VHD (dynamisch)" : "VHD (differenzierend)";

    public void Read(long offset, byte[] buf, int off, int count)
    {
        if (type == 2)
        {
            ReadFile(offset, buf, off, count);
            return;
        }
        while (count > 0)
        {
            // Example: block size 2 MiB, offset 3 MiB and count 2 MiB give block 1, within 1 MiB
            // and n 1 MiB; the next pass reads block 2 from its start.
            long block = offset / blockSize;
            int within = (int)(offset % blockSize);
            int n = Math.Min(count, blockSize - within);
            // Offsets beyond the table are handled like unallocated blocks.
            uint entry = block < bat.Length ? bat[block] : uint.MaxValue;
            if (entry == uint.MaxValue)
            {
                if (Parent != null) Parent.Read(offset, buf, off, n);
                else Array.Clear(buf, off, n);
            }
            else if (Parent == null)
            {
                // The entry counts 512-byte sectors, and the data starts after the block's bitmap.
                ReadFile(entry * 512L + bitmapBytes + within, buf, off, n);
            }
            else
            {
                // Only differencing images consult the bitmap; dynamic images treat every
                // allocated block as fully present.
                var bitmap = Raw(entry * 512L, bitmapBytes);
                int done = 0;
                while (done < n)
                {
                    // Steps one sector at a time; bit s, taken most significant first, set means
                    // the sector is in this file, clear means it comes from the parent.
                    int s = (within + done) / 512;
                    int len = Math.Min(n - done, 512 - (within + done) % 512);
                    if ((bitmap[s / 8] & (0x80 >> (s % 8))) != 0)
                        ReadFile(entry * 512L + bitmapBytes + within + done, buf, off + done, len);
                    else
                        Parent.Read(offset + done, buf, off + done, len);
                    done += len;
                }
            }
            offset += n;
            off += n;
            count -= n;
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
                    // Unlike Raw, a short data read is padded with zeros instead of throwing.
                    Array.Clear(buf, off + got, n - got);
                    return;
                }
                got += r;
            }
        }
    }

    public void Dispose()
    {
        // Parent is cleared after disposal, so a second Dispose does not dispose it again.
        if (Parent != null)
        {
            Parent.Dispose();
            Parent = null;
        }
        fs.Dispose();
    }
}
