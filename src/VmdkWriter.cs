/*
 * Writes a monolithic sparse VMDK, where an in-memory grain table maps each 64 KiB grain to the
 * sector its data was appended at. The constructor sizes the layout and reserves the metadata
 * area, and Write appends non-empty grains after it. Finish writes the sparse header, the text
 * descriptor, the grain directory and the tables, then sets the final length. Until Finish runs,
 * only grain data is in the file.
 */
namespace DiskSnap;

using System;
using System.IO;

/// <summary>Schreibt Monolithic-Sparse-VMDK; nur nicht leere Grains landen in der
/// Datei, leere bleiben ohne Eintrag in der Zuordnung.</summary>
internal class VmdkWriter : IDiskWriter
{
    private const int Grain = 65536;            // Grain-Größe: 128 Sektoren
    private const int GrainSectors = Grain / 512;
    private const int GtEntries = 512;          // Einträge je Grain-Tabelle

    private readonly string path;
    private readonly long capacity;             // in Sektoren
    private FileStream fs;
    /// <summary>
    /// Zero means the grain has no data in the file; any other value is its starting sector.
    /// </summary>
    private readonly uint[] gt;                 // Grain-Zuordnung, im Speicher gesammelt
    private readonly long gdOffset, gtOffset;   // in Sektoren
    private readonly long overhead;             // Anfang der Daten, in Sektoren
    private readonly int numGts;
    /// <summary>
    /// Starts at overhead and grows by one grain for each newly mapped grain.
    /// </summary>
    private long next;                          // nächsten freien Sektor zuordnen

    public VmdkWriter(string file, long size)
    {
        path = file;
        capacity = (size + 511) / 512;
        // Example: 1 GiB gives 2097152 sectors, 16384 grains and 32 grain tables.
        long grains = (capacity + GrainSectors - 1) / GrainSectors;
        numGts = (int)((grains + GtEntries - 1) / GtEntries);
        gt = new uint[(long)numGts * GtEntries];

        // Sector 0 holds the header and sectors 1–20 the descriptor, so the directory starts at
        // 21.
        gdOffset = 21;                                      // nach Kopf und Beschreibung
        long gdBytes = (long)numGts * 4;
        long gdSectors = (gdBytes + 511) / 512;
        gtOffset = gdOffset + gdSectors;
        long gtBytes = (long)numGts * GtEntries * 4;
        // Data starts at the next grain boundary after the tables. Example for 1 GiB: tables start
        // at 22 and take 128 sectors, so (22 + 128 + 127) / 128 × 128 = 256.
        overhead = (gtOffset + gtBytes / 512 + GrainSectors - 1) / GrainSectors * GrainSectors;

        // Table entries are 32-bit sector numbers, so the end of the last grain must fit in uint.
        if (overhead + grains * GrainSectors > uint.MaxValue)
            throw new NotSupportedException("Für VMDK zu groß (über 2 TB).");
        next = overhead;

        fs = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
        fs.SetLength(overhead * 512);   // dünn vorreservieren
    }

    private static void Put(byte[] b, int at, string s) => System.Text.Encoding.ASCII.GetBytes(s).CopyTo(b, at);
    private static void Put(byte[] b, int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);
    private static void Put(byte[] b, int at, long v) => BitConverter.GetBytes(v).CopyTo(b, at);

    public void Write(long offset, byte[] buf, int off, int count)
    {
        // Each grain is written whole at a grain-aligned position, so requests must start on a
        // grain and cover whole sectors.
        if (offset % Grain != 0 || count % 512 != 0)
            throw new ArgumentException("VMDK: unausgerichteter Schreibzugriff.");
        for (int i = 0; i < count; i += Grain)
        {
            int n = Math.Min(Grain, count - i);
            long g = (offset + i) / Grain;
            if (VirtualDisks.IsZero(buf, off + i, n)) continue;   // leerer Block: nicht anlegen
            long sector = gt[g];
            // A grain written again keeps its first sector and is overwritten in place.
            if (sector == 0)
            {
                sector = next;
                next += GrainSectors;
                gt[g] = (uint)sector;
            }
            fs.Position = sector * 512;
            fs.Write(buf, off + i, n);
            // A short final piece is padded to a full grain, so the next allocation still starts
            // aligned.
            if (n < Grain) fs.Write(new byte[Grain - n], 0, Grain - n);
        }
    }

    public void Finish()
    {
        // Datei-Kopf
        var header = new byte[512];
        // Sparse header fields: magic, version 1, flags 1, capacity, grain size, descriptor at
        // sector 1 for 20 sectors, 512 entries per table, no redundant directory, directory offset
        // and data start.
        Put(header, 0, "KDMV"); Put(header, 4, 1); Put(header, 8, 1);
        Put(header, 12, capacity); Put(header, 20, GrainSectors); Put(header, 28, 1);
        Put(header, 36, 20); Put(header, 44, GtEntries);
        Put(header, 48, 0); Put(header, 56, gdOffset); Put(header, 64, overhead);
        // Byte 72 is the unclean-shutdown flag; the following bytes are the sparse header's
        // line-ending check characters.
        header[72] = 0; header[73] = (byte)'\n'; header[74] = (byte)' '; header[75] = (byte)'\r'; header[76] = (byte)'\n';
        fs.Position = 0;
        fs.Write(header, 0, header.Length);

        // Beschreibung direkt nach dem Kopf (ab Sektor 1, 20 Sektoren lang)
        long cyl = Math.Min(capacity / 16065, 65535);
        // parentCID ffffffff marks a disk without a parent, and the CID is drawn at random for
        // each file.
        string desc =
            "# Disk DescriptorFile\nversion=1\nCID=" + new Random().Next(0x10000000, int.MaxValue).ToString("x8") +
            "\nparentCID=ffffffff\ncreateType=\"monolithicSparse\"\n\n" +
            "# Extent description\nRW " + capacity + " SPARSE \"" + Path.GetFileName(path) + "\"\n\n" +
            "# The Disk Data Base\n#DDB\n\n" +
            "ddb.virtualHWVersion = \"8\"\nddb.adapterType = \"lsilogic\"\n" +
            "ddb.geometry.cylinders = \"" + cyl + "\"\nddb.geometry.heads = \"255\"\nddb.geometry.sectors = \"63\"\n" +
            "ddb.toolsVersion = \"0\"\n";
        var db = new byte[20 * 512];
        System.Text.Encoding.ASCII.GetBytes(desc).CopyTo(db, 0);
        // The stream is still at 512 after the header, so the descriptor fills sectors 1–20.
        fs.Write(db, 0, db.Length);

        // Grain-Zuordnung (Verzeichnis + Tabellen)
        var gd = new byte[(((long)numGts * 4) + 511) / 512 * 512];
        for (int i = 0; i < numGts; i++)
            BitConverter.GetBytes((uint)(gtOffset + (long)i * 4)).CopyTo(gd, i * 4);
        fs.Position = gdOffset * 512;
        fs.Write(gd, 0, gd.Length);

        var gtb = new byte[(long)numGts * GtEntries * 4];
        // The uint array is copied byte for byte, so the entries keep the host's byte order.
        Buffer.BlockCopy(gt, 0, gtb, 0, gtb.Length);
        fs.Position = gtOffset * 512;
        fs.Write(gtb, 0, gtb.Length);

        // Sets the length to the end of the last allocated grain, or to the metadata area when no
        // grain was written.
        fs.SetLength(next * 512);
        fs.Flush(true);
        fs.Dispose();
        fs = null;
    }

    public void Abort()
    {
        if (fs != null) { fs.Dispose(); fs = null; }
        try { File.Delete(path); } catch { }
    }

    public void Dispose() { if (fs != null) fs.Dispose(); }
}
