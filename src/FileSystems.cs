namespace DiskSnap;

using System;
using System.Collections.Generic;

/// <summary>Ein Volume, nachdem alle Verschachtelungen aufgelöst sind: LVM-LVs gelesen, LUKS-LVs entsperrt, direkte
/// Dateisysteme. <see cref="Read"/> ist dann der Klartext-Zugriff bis zum Dateisystem.</summary>
class BrowseTarget
{
    public string Label, Fs;
    public ReadFn Read;
    public long Length;
    public LuksVolume Locked;       // gesetzt: LUKS-LV, das noch entsperrt werden muss
}

static class FileSystems
{
    // ---- Erkennung anhand der Magic-Bytes ----

    /// <summary>Das Dateisystem einer Volume-Oberfläche (Bytes der ersten Sektoren), null bei Unbekanntem.</summary>
    public static string Detect(ReadFn read)
    {
        byte[] h = new byte[69632]; // reicht bis über den Btrfs-Superblock bei 64 KiB
        // If the full header cannot be read, only 4 KiB are tried, so the later tests that look
        // further in check the buffer length first.
        try { read(0, h, 0, h.Length); }
        catch { h = new byte[4096]; try { read(0, h, 0, h.Length); } catch { return null; } } // kleineres Volume
        // The first matching signature wins, so the order of these tests decides the result when
        // several signatures are present.
        if (FileArchive.IsArchive(h)) return "Dateisicherung";
        if (h[0] == 'L' && h[1] == 'U' && h[2] == 'K' && h[3] == 'S' && h[4] == 0xBA && h[5] == 0xBE)
            return (h[6] << 8 | h[7]) == 2 ? "LUKS2" : "LUKS1";
        // The LVM label may sit in any of the first four 512-byte sectors.
        for (int i = 0; i < 4; i++) if (System.Text.Encoding.ASCII.GetString(h, i * 512, 8) == "LABELONE"
                                       && System.Text.Encoding.ASCII.GetString(h, i * 512 + 24, 8) == "LVM2 001") return "LVM";
        if (System.Text.Encoding.ASCII.GetString(h, 3, 8) == "NTFS    ") return "NTFS";
        if (RefsVolume.IsRefs(h)) return "ReFS";
        if (System.Text.Encoding.ASCII.GetString(h, 0, 4) == "XFSB") return "XFS";
        if (h.Length >= 65608 && System.Text.Encoding.ASCII.GetString(h, 65600, 8) == "_BHRfS_M") return "Btrfs";
        // The ext magic is read little-endian at offset 56 of the superblock, which starts at byte
        // 1024.
        if (BitConverter.ToUInt16(h, 1024 + 56) == 0xEF53) return Ext4Volume.Variant(h, 1024);
        // Swap: Signaturtext am Ende der ersten Seite (Seitengröße 4 KiB … 64 KiB)
        if (h.Length >= 65536)
            foreach (int ps in new[] { 4096, 8192, 16384, 65536 })
                if (System.Text.Encoding.ASCII.GetString(h, ps - 10, 10) == "SWAPSPACE2") return "Linux-Swap";
        return null;
    }

    /// <summary>Liest die Volume-Bezeichnung aus dem Superblock von ext, XFS oder Btrfs; sonst "".</summary>
    public static string VolumeLabel(ReadFn read, string fs)
    {
        try
        {
            byte[] b;
            // A failed read and an unknown type both give an empty label.
            if (fs != null && fs.StartsWith("ext")) { b = new byte[2048]; read(0, b, 0, b.Length); return GetString(b, 1144, 16); }
            if (fs == "XFS") { b = new byte[512]; read(0, b, 0, b.Length); return GetString(b, 108, 12); }
            if (fs == "Btrfs") { b = new byte[4096]; read(65536, b, 0, b.Length); return GetString(b, 0x12B, 0x100); }
        }
        catch { }
        return "";
    }

    static string GetString(byte[] b, int off, int n)
    {
        string s = System.Text.Encoding.UTF8.GetString(b, off, n);
        int e = s.IndexOf('\0');
        // Cut at the first NUL, so an all-NUL field gives an empty string.
        return (e >= 0 ? s[..e] : s).Trim();
    }

    /// <summary>Anzeigename einer Partition: der Typname, bei allgemeinen Typnamen "Partition n".</summary>
    public static string PartitionName(PartitionInfo p, int index)
    {
        string t = p.TypeName ?? "";
        // index counts from 0, so index 1 yields "Partition 2".
        return t.Length == 0 || t == "Partition" || t.StartsWith("Linux") || t == "Basisdaten" || t.StartsWith("Typ ")
               || t == "NTFS/exFAT" || t == "LVM" || t == "LUKS"
            ? "Partition " + (index + 1) : t;
    }

    /// <summary>Macht einen Volumenname Dateisystem-tauglich (für Zielordner).</summary>
    public static string SafeName(string s)
    {
        char[] bad = System.IO.Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        // Doppelpunkt entfernen, damit ein Name wie "D:" keinen Laufwerkspfad ergibt.
        var clean = s.Replace(":", "");
        foreach (char ch in clean) sb.Append(Array.IndexOf(bad, ch) >= 0 ? '_' : ch);
        // '›' is the separator Targets puts between nested names. Trailing dots are dropped, so
        // "D: Daten." becomes "D Daten".
        var r = sb.ToString().Replace('›', '-').Trim().TrimEnd('.');
        return r.Length > 0 ? r : "Volume";
    }

    /// <summary>Ein Dateisystem, dessen Inhalt sich auflisten lässt: NTFS, ReFS, XFS, Btrfs, ext und die eigene
    /// Dateisicherung. LVM/LUKS werden über einen Leseweg dort hinein statt direkt betrachtet.</summary>
    public static bool CanBrowse(string fs)
        => fs == "NTFS" || fs == "ReFS" || fs == "XFS" || fs == "Btrfs"
        || fs == "Dateisicherung" || (fs != null && fs.StartsWith("ext"));

    // ---- Öffnen zum Auflisten ----

    public static IFileSystem Open(ReadFn read, Action<string> status, Func<bool> cancelled)
    {
        // Only the types accepted by CanBrowse open here. LVM, LUKS, swap and unknown volumes
        // reach the exception.
        string fs = Detect(read);
        if (fs == "NTFS") { var n = new NtfsVolume(read); n.Load(status, cancelled); return n; }
        if (fs != null && fs.StartsWith("ext")) { var e = new Ext4Volume(read); e.Load(); return e; }
        if (fs == "ReFS") { var r = new RefsVolume(read); r.Load(status, cancelled); return r; }
        if (fs == "XFS") { var x = new XfsVolume(read); x.Load(); return x; }
        if (fs == "Btrfs") { var b = new BtrfsVolume(read); b.Load(); return b; }
        if (fs == "Dateisicherung") { var a = new FileArchive(read); a.Load(); return a; }
        throw new System.IO.InvalidDataException("Dateisystem wird nicht unterstützt.");
    }

    /// <summary>Seitengröße der Swap-Fläche (0, falls nicht als Swap erkennbar).</summary>
    public static int SwapPageSize(ReadFn read)
    {
        var h = new byte[65536];
        // Needs a full 64 KiB read. A smaller or unreadable volume gives 0, and the swap case then
        // marks zero bytes.
        try { read(0, h, 0, h.Length); } catch { return 0; }
        foreach (int ps in new[] { 4096, 8192, 16384, 65536 })
            if (System.Text.Encoding.ASCII.GetString(h, ps - 10, 10) == "SWAPSPACE2") return ps;
        return 0;
    }

    /// <summary>Als Swap erkannte Partitionen sind inhaltsfrei: nur der Kopfbereich gesichert. LVM/LUKS werden
    /// an ihre eigene Auswertung weitergereicht. Jeder erkannte, aber nicht sauber auswertbare Datenträger: alle
    /// Sektoren. Liefert false bei Unbekanntem; das Volume läuft dann auf Volllesung.</summary>
    public static bool Analyze(ReadFn read, long length, MarkFn mark, AnalyzeContext ctx, string name)
    {
        // Bounds recursion through nested LVM and LUKS. Past the limit the volume counts as
        // unknown and is read in full.
        if (ctx.Depth > 6) return false;
        string fs = Detect(read);
        if (fs == null) return false;
        string why = null;
        try
        {
            switch (fs)
            {
                case "Linux-Swap": mark(0, SwapPageSize(read)); ctx.Log($"{name}: Linux-Swap – nur Kopfbereich gesichert."); return true;
                // Depth is restored in finally, so an exception in the nested analysis cannot
                // leave it raised.
                case "LVM": ctx.Depth++; try { return Lvm.Analyze(read, length, mark, ctx, name); } finally { ctx.Depth--; }
                case "LUKS1": case "LUKS2": ctx.Depth++; try { return LuksVolume.Analyze(read, length, mark, ctx, name); } finally { ctx.Depth--; }
                case "XFS": if (XfsVolume.Analyze(read, length, mark, out why)) { ctx.Log($"{name}: XFS – nur belegte Bereiche."); return true; } break;
                case "NTFS": { var bm = NtfsVolume.BuildBitmap(read, out why); if (bm != null) { UsedMap.MarkFromBitmap(bm, mark, length); ctx.Log($"{name}: NTFS – nur belegte Bereiche (ohne Windows gelesen)."); return true; } } break;
                case "Btrfs": if (BtrfsVolume.Analyze(read, length, mark, out why)) { ctx.Log($"{name}: Btrfs – nur belegte Chunks."); return true; } break;
                case "Dateisicherung": if (FileArchive.Analyze(read, mark, out why)) return true; break;
                default:
                    if (fs.StartsWith("ext"))
                    {
                        var bmExt = Ext4Volume.BuildBitmap(read, out why);
                        if (bmExt != null) { UsedMap.MarkFromBitmap(bmExt, mark, length); ctx.Log($"{name}: {fs} – nur belegte Bereiche."); return true; }
                        break;
                    }
                    // A detected name that no case handles returns false without a log line.
                    return false;
            }
        }
        catch (Exception ex) { why = ex.Message; }
        // Reached when an analysis failed or threw. The recognised volume is then saved in full
        // and still counts as analysed.
        ctx.Log($"{name}: {fs} – alle Sektoren, weil {why ?? "unbekannt"}.");
        mark(0, length);
        return true;
    }

    /// <summary>Alle lesbaren Volumes einer Partition; LVM wird dabei geöffnet und aufgelöst.</summary>
    public static List<BrowseTarget> Targets(ReadFn read, long length, string label, int depth)
    {
        var list = new List<BrowseTarget>();
        // Same depth bound as Analyze, counted once per nested LV.
        if (depth > 6) return list;
        string fs = Detect(read);
        if (fs == null) return list;
        // LVs that are not readable are skipped. Each LV's label is its parent label plus " › "
        // and its name.
        if (fs == "LVM")
        {
            foreach (var lv in Lvm.Volumes(read, length))
                if (lv.Readable) list.AddRange(Targets(lv.Read, lv.Length, label + " › " + lv.Name, depth + 1));
        }
        else if (fs.StartsWith("LUKS"))
            list.Add(new BrowseTarget { Label = label, Fs = fs, Read = read, Length = length, Locked = new LuksVolume(read, length) });
        else if (CanBrowse(fs))
        {
            var lab = VolumeLabel(read, fs);
            // The volume label is appended in quotes unless the label already contains it,
            // ignoring case: "Partition 2" with "data" gives "Partition 2 „data“".
            list.Add(new BrowseTarget { Label = lab.Length > 0 && label.IndexOf(lab, StringComparison.OrdinalIgnoreCase) < 0
                ? label + " „" + lab + "“" : label, Fs = fs, Read = read, Length = length });
        }
        return list;
    }
}

/// <summary>Schreibt Cluster-Läufe (logischer Start, physischer Start oder negativ für Sparse, Länge) fortlaufend:
/// Lücken zwischen den Läufen als Nullen, danach Nullen bis zur Zielgröße.</summary>
static class RunCopier
{
    public static void Copy(ReadFn read, int clusterSize, List<long[]> runs, long size, long valid, System.IO.Stream output,
        Action<long> progress, Func<bool> cancelled)
    {
        var buf = new byte[1 << 20];
        long pos = 0, emittedClusters = 0;
        foreach (var run in runs)
        {
            if (pos >= size) break;
            // Runs are taken in logical order. The clusters between the previous run's end and
            // this run's start become zeros: a start of 10 after 4 emitted clusters of 4096 bytes
            // gives 24576 zero bytes. An overlapping run gives a negative gap and no zeros.
            long gap = (run[0] - emittedClusters) * clusterSize;
            if (gap > 0) { long z = Math.Min(gap, size - pos); WriteZeros(output, z, buf); pos += z; progress?.Invoke(z); }
            long len = run[2] * clusterSize;
            for (long done = 0; done < len && pos < size; )
            {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                // Bounded by the 1 MiB buffer, the rest of the run and the target size, so the
                // cast to int cannot overflow.
                int n = (int)Math.Min(Math.Min(buf.Length, len - done), size - pos);
                if (run[1] < 0 || pos >= valid) System.Array.Clear(buf, 0, n);      // Sparse-Bereich oder Rest hinter dem gültigen Ende
                else
                {
                    read(run[1] * clusterSize + done, buf, 0, n);
                    // Only the bytes from valid onward are cleared; the bytes before it keep the
                    // data just read.
                    if (pos + n > valid) Array.Clear(buf, (int)(valid - pos), (int)(pos + n - valid));   // Rest des letzten Clusters
                }
                output.Write(buf, 0, n);
                done += n; pos += n;
                progress?.Invoke(n);
            }
            // The end comes from the run itself even when size cut the run short.
            emittedClusters = run[0] + run[2];
        }
        if (pos < size) { WriteZeros(output, size - pos, buf); progress?.Invoke(size - pos); }   // Rest bis zur Zielgröße
    }

    /// <summary>
    /// Clears the whole buffer first because it may still hold data from the last read.
    /// </summary>
    static void WriteZeros(System.IO.Stream s, long count, byte[] buf)
    { System.Array.Clear(buf, 0, buf.Length); while (count > 0) { int n = (int)Math.Min(buf.Length, count); s.Write(buf, 0, n); count -= n; } }
}
