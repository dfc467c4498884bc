/*
 * Builds a QCOW2 version 3 image file from cluster-aligned writes and stores only clusters that
 * contain nonzero bytes. Write places data clusters in arrival order after cluster 0 and records
 * their file offsets in in-memory second-level tables. Finish then appends the used second-level
 * tables, the first-level table, and a reference-count table with its blocks. Only after all of
 * that does it fill cluster 0 with the header and close the file. Abort closes and deletes the
 * file instead.
 */
using System;
using System.IO;

namespace DiskSnap;

/// <summary>QCOW2: Null-Cluster werden als nicht vorhanden geführt (v3-Format).</summary>
internal class Qcow2Writer : IDiskWriter
{
    const int ClusterBits = 16, Cluster = 65536, L2Entries = Cluster / 8;
    /// <summary>
    /// Bit 63 is set on every table entry Finish writes, which marks the cluster as referenced
    /// exactly once.
    /// </summary>
    const long Copied = unchecked((long)0x8000000000000000UL);

    readonly string path;
    readonly long size;
    FileStream fs;
    readonly long[][] l2;
    /// <summary>
    /// File offset of the next free cluster; cluster 0 stays reserved for the header.
    /// </summary>
    long next = Cluster;

    public Qcow2Writer(string file, long size)
    {
        path = file;
        this.size = size;
        long clusters = (size + Cluster - 1) / Cluster;
        // Holds one slot per second-level table, and each table covers 8192 clusters (512 MiB).
        // For example, a 1 GiB disk has 16384 clusters and gets 2 slots, and each table is created
        // on the first write into its range.
        l2 = new long[(clusters + L2Entries - 1) / L2Entries][];
        // CreateNew makes construction fail if the file already exists.
        fs = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1024 * 1024);
    }

    public void Write(long offset, byte[] buf, int off, int count)
    {
        if (offset % Cluster != 0) throw new ArgumentException("QCOW2: unausgerichteter Schreibzugriff.");
        for (int p = 0; p < count; p += Cluster)
        {
            int len = Math.Min(Cluster, count - p);
            // All-zero chunks get no cluster and read back as zeros through their empty table
            // entry.
            if (VirtualDisks.IsZero(buf, off + p, len)) continue;
            long c = (offset + p) / Cluster;
            long[] t = l2[c / L2Entries] ?? (l2[c / L2Entries] = new long[L2Entries]);
            long at = t[c % L2Entries];
            // A cluster written again reuses its slot; a new one takes the next free cluster at
            // the end of the file.
            if (at == 0) { at = next; next += Cluster; t[c % L2Entries] = at; }
            fs.Position = at;
            fs.Write(buf, off + p, len);
            // A short final chunk is padded, so every data cluster occupies a whole cluster in the
            // file.
            if (len < Cluster) fs.Write(new byte[Cluster - len], 0, Cluster - len);
        }
    }

    public void Finish()
    {
        // Verzeichnis der zweiten Ebene benutzter Tabellen schreiben
        var l1 = new long[l2.Length];
        for (int i = 0; i < l2.Length; i++)
        {
            if (l2[i] == null) continue;
            var b = new byte[Cluster];
            for (int k = 0; k < L2Entries; k++)
                if (l2[i][k] != 0) VirtualDisks.PutBE64(b, k * 8, l2[i][k] | Copied);
            l1[i] = next | Copied;
            fs.Position = next;
            fs.Write(b, 0, Cluster);
            next += Cluster;
        }
        long l1Off = next;
        // The first-level table is padded to whole clusters, and at least one cluster is written
        // even when there are no tables.
        int l1Clusters = (int)((l1.Length * 8 + Cluster - 1) / Cluster);
        var l1raw = new byte[Math.Max(1, l1Clusters) * Cluster];
        for (int i = 0; i < l1.Length; i++) VirtualDisks.PutBE64(l1raw, i * 8, l1[i]);
        fs.Position = l1Off; fs.Write(l1raw, 0, l1raw.Length);
        next += l1raw.Length;

        // Freiraumverzeichnis: zuerst die Tabelle, dann ein Block je 32768 Cluster
        long perBlock = Cluster / 2;
        long blocks = 0, tableClusters = 0;
        long clusters;
        // The reference-count structures must count their own clusters, so the table and block
        // counts grow until they stop changing. For example, with next at 10 clusters the first
        // pass needs 1 block and 1 table cluster. The second pass counts 12 clusters, still needs
        // 1 of each, and stops.
        while (true)
        {
            clusters = next / Cluster + tableClusters + blocks;
            long needBlocks = (clusters + perBlock - 1) / perBlock;
            long needTable = (needBlocks * 8 + Cluster - 1) / Cluster;
            if (needBlocks == blocks && needTable == tableClusters) break;
            blocks = needBlocks; tableClusters = needTable;
        }
        long rcOff = next;
        long blocksOff = next + tableClusters * Cluster;
        var table = new byte[tableClusters * Cluster];
        // The blocks follow the table directly, so the block writes below continue from the stream
        // position the table write leaves.
        for (long i = 0; i < blocks; i++) VirtualDisks.PutBE64(table, (int)(i * 8), blocksOff + i * Cluster);
        fs.Position = rcOff; fs.Write(table, 0, table.Length);
        for (long i = 0; i < blocks; i++)
        {
            var b = new byte[Cluster];
            for (long j = 0; j < perBlock; j++)
            {
                long cluster = i * perBlock + j;
                if (cluster >= clusters) break;
                // Each 16-bit big-endian count is set to 1 for every cluster below the total,
                // including the header cluster, because next counts from offset 0.
                b[j * 2] = 0; b[j * 2 + 1] = 1; // Zähler 1
            }
            fs.Write(b, 0, Cluster);
        }

        // Kopf: in einem eigenen Block *nach* allem Übrigen, damit ein Abbruch kein korrektes Abbild vortäuscht
        var hdr = new byte[Cluster];
        hdr[0] = (byte)'Q'; hdr[1] = (byte)'F'; hdr[2] = (byte)'I'; hdr[3] = 0xFB;
        VirtualDisks.PutBE32(hdr, 4, 3);
        VirtualDisks.PutBE32(hdr, 20, ClusterBits);
        VirtualDisks.PutBE64(hdr, 24, size);
        VirtualDisks.PutBE32(hdr, 36, (uint)l2.Length);
        VirtualDisks.PutBE64(hdr, 40, l1Off);
        VirtualDisks.PutBE64(hdr, 48, rcOff);
        VirtualDisks.PutBE32(hdr, 56, (uint)tableClusters);
        VirtualDisks.PutBE32(hdr, 96, 4);          // Zähler-Breite: 16 Bit
        VirtualDisks.PutBE32(hdr, 100, 104);       // Länge des Kopfes
        fs.Position = 0; fs.Write(hdr, 0, Cluster);
        // Flush(true) pushes the data through to the disk before the stream is closed.
        fs.Flush(true);
        fs.Dispose();
        fs = null;
    }

    public void Abort()
    {
        if (fs != null) { fs.Dispose(); fs = null; }
        // Deletion errors are ignored, so Abort can run after a failure without throwing.
        try { System.IO.File.Delete(path); } catch { }
    }

    /// <summary>
    /// Closes the stream without deleting the file, so an image whose Finish never ran keeps a zero
    /// header cluster.
    /// </summary>
    public void Dispose() { if (fs != null) fs.Dispose(); }
}
