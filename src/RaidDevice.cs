/*
 * Presents an IMSM volume as one linear disk by mapping each volume offset to a member disk and an
 * offset there, for RAID 0, 1, 5 and 10. The public constructor opens the member drives itself and
 * allows writing and flushing. The internal one only wraps the readers it is given, so writes
 * throw and Dispose closes nothing. Reads and writes run one at a time under one lock. On RAID 5,
 * a missing data member is rebuilt by XOR of the other members, and writes recompute the parity of
 * every row they touch.
 */
namespace DiskSnap;

using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Bildet ein Intel-IMSM-RAID-Volume (RAID 0, 1, 5 oder 10) als einen einzigen
/// sequenziellen Datenträger nach. Die Geometrie stammt aus der IMSM-Beschreibung
/// des Volumes.
/// </summary>
sealed class RaidDevice : IDisposable
{
    private readonly ImsmVolume v;
    /// <summary>
    /// Null when built from readers, which marks the device read-only.
    /// </summary>
    private readonly SafeFileHandle?[]? handles;
    /// <summary>
    /// Indexed by member position; a null entry is a missing member.
    /// </summary>
    private readonly ReadFn?[] readers;
    private readonly long stripBytes;      // Größe eines Stripe (512 * SectorsPerStripe)
    private readonly long pbaBytes;        // Offset des Volume-Datenbereichs pro Platte

    /// <summary>
    /// Opens \\.\PhysicalDrive&lt;n&gt; for each assigned member; the handles belong to this
    /// instance until Dispose.
    /// </summary>
    public RaidDevice(ImsmVolume vol, bool write)
        : this(vol, OpenAll(vol, write))
    {
    }

    readonly object sync = new();   // Lese- und Schreibzugriffe laufen nacheinander

    internal RaidDevice(ImsmVolume vol, ReadFn?[] memberReaders)
    {
        v = vol;
        readers = memberReaders;
        stripBytes = v.StripSectors * 512L;
        pbaBytes = v.Pba * 512L;
    }
    private RaidDevice(ImsmVolume vol, SafeFileHandle?[] h) : this(vol, Readers(h))
    {
        handles = h;
    }
    /// <summary>
    /// If one open fails, the handles opened so far are closed before the exception is rethrown.
    /// </summary>
    private static SafeFileHandle?[] OpenAll(ImsmVolume vol, bool write)
    {
        var res = new SafeFileHandle?[vol.MemberCount];
        try
        {
            for (int i = 0; i < res.Length; i++)
                if (vol.MemberDisk[i] >= 0)
                    res[i] = Native.Open("\\\\.\\PhysicalDrive" + vol.MemberDisk[i], write);
        }
        catch
        {
            foreach (var h in res) h?.Dispose();
            throw;
        }
        return res;
    }
    private static ReadFn?[] Readers(SafeFileHandle?[] h)
    {
        var res = new ReadFn?[h.Length];
        for (int i = 0; i < h.Length; i++)
            if (h[i] != null) res[i] = Engine.DeviceReader(h[i]!, 512);
        return res;
    }
    public void Dispose()
    {
        if (handles == null) return;
        foreach (var h in handles) h?.Dispose();
    }

    int N => v.MemberCount;

    /// <summary>
    /// Offsets are volume bytes and must lie within SizeBytes.
    /// </summary>
    public void Read(long off, byte[] buf, int bo, int count)
    {
        lock (sync) ReadInner(off, buf, bo, count);
    }
    void ReadInner(long off, byte[] buf, int bo, int count)
    {
        if (off < 0 || off + count > v.SizeBytes) throw new IOException("Lesezugriff außerhalb des RAID-Volumes.");
        if (v.Level == 1)                       // RAID 1: ein beliebiges Spiegelbild
        {
            // RAID 1 serves the whole request from the first present mirror.
            for (int m = 0; m < N; m++)
                if (readers[m] != null) { readers[m]!(pbaBytes + off, buf, bo, count); return; }
            throw new IOException("Keine Platte des RAID 1 vorhanden.");
        }
        while (count > 0)
        {
            // Requests are split at strip boundaries: with 64 KiB strips and 2 RAID 0 members, off
            // 200000 is stripe 3 at 3392, which is member 1 at pbaBytes + 65536 + 3392.
            long stripeIdx = off / stripBytes;
            long within = off % stripBytes;
            int chunk = (int)Math.Min(count, stripBytes - within);
            if (v.Level == 0)
                ReadMember((int)(stripeIdx % N), pbaBytes + (stripeIdx / N) * stripBytes + within, buf, bo, chunk);
            else if (v.Level == 10)                 // RAID 10: gestreifte Spiegelpaare
            {
                int pairs = N / 2;
                int p = (int)(stripeIdx % pairs);      // Streifen wechselt die Paare
                long row = pbaBytes + (stripeIdx / pairs) * stripBytes + within;
                // Uses the even mirror if present, otherwise the odd one; ReadMember throws if
                // that one is missing too.
                int pm = readers[2 * p] != null ? 2 * p : 2 * p + 1;  // einer der Spiegel
                ReadMember(pm, row, buf, bo, chunk);
            }
            else if (v.Level == 5)
            {
                // Each RAID 5 row holds N - 1 data strips and one parity strip, all at the same
                // member offset.
                long row = stripeIdx / (N - 1);
                int data = DataMember(stripeIdx, row);
                long rw = pbaBytes + row * stripBytes + within;
                if (readers[data] != null) ReadMember(data, rw, buf, bo, chunk);
                else Reconstruct(data, rw, buf, bo, chunk);
            }
            else throw new NotSupportedException("RAID-Level " + v.Level);
            off += chunk; bo += chunk; count -= chunk;
        }
    }
    /// <summary>
    /// With 3 members, parity lies on member 2 in row 0, member 1 in row 1 and member 0 in row 2,
    /// then repeats.
    /// </summary>
    int ParityMember(long row) => (N - 1) - (int)(row % N);       // Parität wandert je Zeile eine Platte nach links
    /// <summary>
    /// The data index within the row skips the parity member: with 3 members in row 1 (parity on
    /// 1), stripe 2 maps to member 0 and stripe 3 to member 2.
    /// </summary>
    int DataMember(long s, long row) { int d = (int)(s % (N - 1)); int p = ParityMember(row); return d < p ? d : d + 1; }
    void ReadMember(int m, long off, byte[] buf, int bo, int n)
    {
        if (readers[m] == null) throw new IOException("Platte " + (m + 1) + " des RAID fehlt.");
        readers[m]!(off, buf, bo, n);
    }
    /// <summary>
    /// XOR of all other members at the same offset, parity included, rebuilds the strip; a second
    /// missing member makes ReadMember throw.
    /// </summary>
    void Reconstruct(int missing, long off, byte[] buf, int bo, int n)
    {
        Array.Clear(buf, bo, n);
        var t = new byte[n];
        for (int m = 0; m < N; m++)
        {
            if (m == missing) continue;
            ReadMember(m, off, t, 0, n);
            for (int i = 0; i < n; i++) buf[bo + i] ^= t[i];
        }
    }

    public void Write(long off, byte[] buf, int count)
    {
        lock (sync) WriteInner(off, buf, count);
    }
    /// <summary>
    /// Every addressed member must be open, or WriteMember throws when it reaches it.
    /// </summary>
    void WriteInner(long off, byte[] buf, int count)
    {
        if (handles == null) throw new InvalidOperationException("RAID nur lesend geöffnet.");
        if (off < 0 || off + count > v.SizeBytes) throw new IOException("Schreibzugriff außerhalb des RAID-Volumes.");
        if (v.Level == 1)
        {
            for (int m = 0; m < N; m++) WriteMember(m, pbaBytes + off, buf, 0, count);
            return;
        }
        if (v.Level == 5) { WriteRaid5(off, buf, count); return; }
        int done = 0;
        while (count > 0)
        {
            long stripeIdx = off / stripBytes;
            long within = off % stripBytes;
            int chunk = (int)Math.Min(count, stripBytes - within);
            if (v.Level == 0)
                WriteMember((int)(stripeIdx % N), pbaBytes + (stripeIdx / N) * stripBytes + within, buf, done, chunk);
            else
            {
                int pairs = N / 2;
                int p = (int)(stripeIdx % pairs);
                long memberOffset = pbaBytes + (stripeIdx / pairs) * stripBytes + within;
                WriteMember(2 * p, memberOffset, buf, done, chunk);
                WriteMember(2 * p + 1, memberOffset, buf, done, chunk);      // Paar spiegeln
            }
            off += chunk; done += chunk; count -= chunk;
        }
    }

    /// <summary>Schnelle RAID-5-Schreibfolge: je Zeile neue Parität aus den neuen Daten.</summary>
    void WriteRaid5(long off, byte[] buf, int count)
    {
        long rowBytes = (N - 1) * stripBytes;
        int done = 0;
        var rowBuf = new byte[rowBytes];
        var par = new byte[stripBytes];
        while (count > 0)
        {
            long rowIdx = off / rowBytes;
            long rowStart = rowIdx * rowBytes;
            long within = off - rowStart;
            int seg = (int)Math.Min(count, rowBytes - within);
            long rowOffset = pbaBytes + rowIdx * stripBytes;
            // A partial row is completed from the current contents before merging; Read takes the
            // same lock again, which C#'s Monitor allows on the same thread. With 3 members and 64
            // KiB strips, a write at 130000 first fills the last 1072 bytes of row 0.
            if (seg < rowBytes) Read(rowStart, rowBuf, 0, (int)rowBytes);   // alte Zeile nachladen
            Buffer.BlockCopy(buf, done, rowBuf, (int)within, seg);          // Neues einmischen
            Array.Clear(par, 0, par.Length);
            long baseStripeIdx = rowIdx * (N - 1);
            // An absent member is skipped: a data strip lives on in the parity (Reconstruct), and
            // without the parity member the data strips alone are the row.
            for (int k = 0; k < N - 1; k++)
            {
                int m = DataMember(baseStripeIdx + k, rowIdx);
                if (handles![m] != null) WriteMember(m, rowOffset, rowBuf, (int)(k * stripBytes), (int)stripBytes);
                // Parity is the XOR of all data strips of the merged row, including strips not
                // written because their member is absent.
                for (int i = 0; i < stripBytes; i++) par[i] ^= rowBuf[k * stripBytes + i];
            }
            if (handles![ParityMember(rowIdx)] != null) WriteMember(ParityMember(rowIdx), rowOffset, par, 0, (int)stripBytes);
            off += seg; done += seg; count -= seg;
        }
    }
    void WriteMember(int m, long off, byte[] buf, int bo, int n)
    {
        if (handles![m] == null) throw new IOException("Platte " + (m + 1) + " des RAID fehlt.");
        byte[] src = buf;
        // Native.WriteAt takes the data from index 0, so a slice is copied into its own buffer
        // first.
        if (bo != 0 || n != buf.Length) { src = new byte[n]; Buffer.BlockCopy(buf, bo, src, 0, n); }
        Native.WriteAt(handles[m]!, off, src, n);
    }
    public void Flush()
    {
        if (handles == null) return;
        foreach (var h in handles)
            if (h != null) Native.FlushFileBuffers(h);
    }
}
