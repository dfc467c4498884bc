/*
 * Shrinks an NTFS volume so that every file lies below a new, smaller cluster count, working
 * through read and write callbacks rather than on the mounted volume. The constructor reads the
 * boot sector and MFT record 0, scans every MFT record for runs past the new end, gives those
 * clusters free space below it, and patches the affected records and a new bitmap in memory. Place
 * then translates byte ranges of the source into destination offsets during copying. Finish writes
 * the patched records, mirror, bitmap and both boot sectors. Everything must go through the
 * constructor first, because it fills the records dictionary, the move tables and the new run
 * lists that Place and Finish depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap {

// Macht eine ruhende NTFS-Partition kleiner, sodass am Ende des Volumes unbenutzter
// Platz liegt. Die Dateien belegen danach nur noch den vorderen Teil des Volumes.
// Alles geschieht auf der Kopie: Metadaten umziehen, MFT-Spiegel,
// Bitmap und Partitionsboot-Sektoren anpassen, belegte Daten an freie Stellen verlegen.
internal class NtfsShrink
{
    readonly ReadFn read;
    /// <summary>
    /// First 512 bytes of the source boot sector; Finish copies them into the new boot sectors.
    /// </summary>
    byte[] boot;
    public readonly int Bps, ClusterSize, RecordSize;
    public readonly long OldClusters, NewClusters, NewSectors;
    public long UsedClusters;
    public long MovedClusters;
    readonly VolBitmap bitmap;
    readonly List<long[]> mftRuns;
    /// <summary>
    /// Fixed-up (plain) copies of MFT records that must be rewritten, keyed by record number.
    /// ScanMft fills this, Rewrite patches the arrays in place, and Finish writes them back.
    /// </summary>
    readonly Dictionary<long, byte[]> records = new Dictionary<long, byte[]>();
    /// <summary>
    /// Runs of the MFT, its mirror and the bitmap taken from the already rewritten records 0, 1 and
    /// 6, so they point at the new cluster positions.
    /// </summary>
    List<long[]> newMftRuns, mirrRuns, bitmapRuns;
    // Datei-Umzug: aufsteigend nach Quelle sortierte Zielbereiche
    long[] moveSrc, moveDst, moveLen;
    /// <summary>
    /// New volume bitmap sized for NewClusters, padded to whole 8-byte units.
    /// </summary>
    byte[] newBitmap;

    // geschätzte kleinste mögliche neue Größe (in Bytes)
    public static long MinimumSize(ReadFn read, out string why)
    {
        why = null;
        VolBitmap bmp = NtfsVolume.BuildBitmap(read, out why);
        if (bmp == null) return -1;
        long used = CountUsed(bmp, bmp.TotalClusters) * bmp.ClusterSize;
        // Belegtes plus ~2 % Reserve, mind. 256 MB, plus 1 MB Boot-Bereich
        long reserve = Math.Max(256L << 20, used / 50);
        return used + reserve + (1 << 20);
    }

    public NtfsShrink(ReadFn source, long newSizeBytes)
    {
        read = source;
        boot = new byte[512];
        read(0, boot, 0, 512);
        if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ")
            throw new InvalidDataException("Keine NTFS-Partition.");
        // Boot sector offset 11 holds the sector size and offset 13 the sectors per cluster.
        Bps = BitConverter.ToUInt16(boot, 11);
        int spc = boot[13];
        // Values above 128 are a negative power of two; for example 0xF4 (244) gives 1 << 12
        // sectors per cluster, while 8 with 512-byte sectors gives 4096-byte clusters.
        ClusterSize = Bps * (spc <= 128 ? spc : 1 << (256 - spc));
        OldClusters = BitConverter.ToInt64(boot, 40) * Bps / ClusterSize;
        sbyte enc = (sbyte)boot[64];
        // Positive values count clusters; negative ones are a power of two, so -10 gives 1024-byte
        // records.
        RecordSize = enc > 0 ? enc * ClusterSize : 1 << (-enc);

        NewSectors = newSizeBytes / Bps;
        // letzter Sektor wird vom Sicherungsboot am Volumeende gebraucht
        NewClusters = ((NewSectors - 1) * Bps) / ClusterSize;
        if (NewClusters >= OldClusters) throw new ArgumentException("Die neue Größe ist nicht kleiner.");

        bitmap = NtfsVolume.BuildBitmap(read, out string bmpWhy);
        if (bitmap == null) throw new InvalidDataException("NTFS lässt sich nicht verkleinern: " + bmpWhy + ".");
        UsedClusters = CountUsed(bitmap, OldClusters);

        // --- MFT-Datensatz 0 lesen, die MFT-Läufe stehen darin ------------------------------
        byte[] rec = new byte[RecordSize];
        // Boot offset 48 holds the first cluster of the MFT.
        read(BitConverter.ToInt64(boot, 48) * ClusterSize, rec, 0, RecordSize);
        if (!NtfsVolume.Fixup(rec)) throw new InvalidDataException("MFT ist beschädigt.");
        // Type 0x20 is the attribute list; with one, record 0 would not hold all MFT runs.
        if (FindAttr(rec, 0x20, null) >= 0)
            throw new NotSupportedException("Die MFT ist zu stark zerstückelt (Attributliste) – Verkleinern wird nicht unterstützt.");
        // The unnamed 0x80 data attribute must be non-resident (byte 8 nonzero) to carry runs;
        // offset 48 of it holds the real data size.
        int dataAt = FindAttr(rec, 0x80, "");
        if (dataAt < 0 || rec[dataAt + 8] == 0) throw new InvalidDataException("MFT-Lage nicht lesbar.");
        mftRuns = Runs(rec, dataAt);
        long mftSize = BitConverter.ToInt64(rec, dataAt + 48);

        // --- alle Datensätze durchsehen: Lage der Daten ---------------------------------------
        // Datensätze mit Daten im abgeschnittenen Bereich werden gemerkt und später umgeschrieben,
        // die betroffenen Bereiche bekommen neuen Platz.
        List<long[]> segs = new List<long[]>();
        ScanMft(mftSize, segs);
        Allocate(segs);

        // --- neue Metadaten ------------------------------------------------------------------
        long newBitmapBytes = ((NewClusters + 7) / 8 + 7) / 8 * 8;
        // The byte arrays are modified in place, so the dictionary itself is not changed during
        // the loop.
        foreach (var kv in records) Rewrite(kv.Key, kv.Value, newBitmapBytes);
        // Records 0, 1 and 6 are always stored, because ScanMft marks them critical and therefore
        // dirty.
        newMftRuns = Runs(records[0], FindAttr(records[0], 0x80, ""));
        mirrRuns = Runs(records[1], FindAttr(records[1], 0x80, ""));
        bitmapRuns = Runs(records[6], FindAttr(records[6], 0x80, ""));

        newBitmap = new byte[newBitmapBytes];
        // Bitmap data starts at offset 16 of Raw, as in CountUsed; only the part for the new
        // cluster count is copied.
        Buffer.BlockCopy(bitmap.Raw, 16, newBitmap, 0, (int)Math.Min(newBitmapBytes, (NewClusters + 7) / 8));
        // Padding bits past NewClusters are set so those clusters are never handed out.
        for (long c = NewClusters; c < newBitmapBytes * 8; c++) newBitmap[c >> 3] |= (byte)(1 << (int)(c & 7)); // alles hinter dem Ende gilt als belegt
        // Move destinations were free in the old bitmap and are now occupied.
        for (int i = 0; i < moveSrc.Length; i++)
            for (long c = moveDst[i]; c < moveDst[i] + moveLen[i]; c++) newBitmap[c >> 3] |= (byte)(1 << (int)(c & 7));
    }

    /// <summary>
    /// Counts set bits in whole bytes by clearing the lowest set bit per step, then checks the
    /// remaining tail clusters one by one.
    /// </summary>
    static long CountUsed(VolBitmap b, long clusters)
    {
        long n = 0;
        long full = Math.Min(clusters, b.TotalClusters) / 8;
        for (long i = 0; i < full; i++)
        {
            int v = b.Raw[16 + i];
            while (v != 0) { v &= v - 1; n++; }
        }
        for (long c = full * 8; c < Math.Min(clusters, b.TotalClusters); c++)
            if (b.Used(c)) n++;
        return n;
    }

    /// <summary>
    /// Reads the MFT in batches of about 1 MiB through its old runs. Records 0, 1, 3, 6 and 8 are
    /// critical: if damaged they abort the shrink, and they are always kept because Rewrite changes
    /// them. Other records are kept only if a non-resident run reaches past NewClusters. Records
    /// without the FILE signature, without the in-use bit at offset 22, or failing fixup are
    /// skipped.
    /// </summary>
    void ScanMft(long mftSize, List<long[]> segs)
    {
        long count = mftSize / RecordSize;
        int batch = Math.Max(1, (1 << 20) / RecordSize);
        byte[] buf = new byte[RecordSize * batch];
        byte[] rec = new byte[RecordSize];
        for (long first = 0; first < count; first += batch)
        {
            int n = (int)Math.Min(batch, count - first);
            ReadMft(mftRuns, first * RecordSize, buf, n * RecordSize);
            for (int k = 0; k < n; k++)
            {
                long recNo = first + k;
                Buffer.BlockCopy(buf, k * RecordSize, rec, 0, RecordSize);
                bool critical = recNo == 0 || recNo == 1 || recNo == 3 || recNo == 6 || recNo == 8;
                if (rec[0] != 'F' || rec[1] != 'I' || rec[2] != 'L' || rec[3] != 'E'
                    || (BitConverter.ToUInt16(rec, 22) & 1) == 0 || !NtfsVolume.Fixup(rec))
                {
                    if (critical) throw new InvalidDataException("NTFS-Systemdatensatz " + recNo + " ist beschädigt.");
                    continue;
                }
                bool dirty = critical;
                foreach (int a in Attributes(rec))
                {
                    if (rec[a + 8] == 0) continue;
                    // The $Bad stream spans the whole volume and is truncated by Rewrite instead
                    // of moved.
                    if (recNo == 8 && AttrName(rec, a) == "$Bad") continue; // $BadClus
                    foreach (long[] run in Runs(rec, a))
                    {
                        // Sparse runs (negative start) and runs ending at or below the new end
                        // need nothing.
                        if (run[1] < 0 || run[1] + run[2] <= NewClusters) continue;
                        if (run[1] + run[2] > OldClusters)
                            throw new InvalidDataException("Datensatz " + recNo + " verweist hinter das Volume-Ende.");
                        // Only the part past the end moves; for example, a run at 900 of 200
                        // clusters with NewClusters 1000 gives the segment {1000, 100}.
                        long lo = Math.Max(run[1], NewClusters);
                        segs.Add(new long[] { lo, run[1] + run[2] - lo });
                        dirty = true;
                    }
                }
                // Cloned because rec is reused for the next record.
                if (dirty) records[recNo] = (byte[])rec.Clone();
            }
        }
    }

    // Eingesammelte Bereiche im abgeschnittenen Teil auf freie Plätze im verkleinerten Teil legen
    void Allocate(List<long[]> segs)
    {
        // After sorting, any overlap means two runs claim the same clusters; touching segments are
        // merged.
        segs.Sort((a, b) => a[0].CompareTo(b[0]));
        var merged = new List<long[]>();
        foreach (long[] s in segs)
        {
            if (merged.Count > 0)
            {
                var last = merged[merged.Count - 1];
                if (s[0] < last[0] + last[1])
                    throw new InvalidDataException("Zwei Dateien belegen dieselben Cluster – bitte das Dateisystem zuerst prüfen (chkdsk).");
                if (s[0] == last[0] + last[1]) { last[1] += s[1]; continue; }
            }
            merged.Add(new long[] { s[0], s[1] });
        }
        long total = 0;
        foreach (long[] m in merged) total += m[1];
        MovedClusters = total;

        // freie Bereiche vor dem neuen Ende (die Partition wird kleiner, der hintere Teil geht damit verloren)
        var free = new List<long[]>();
        long freeTotal = 0;
        for (long c = 0; c < NewClusters;)
        {
            // Whole bytes of 0xFF are skipped eight clusters at a time; free runs likewise skip
            // zero bytes.
            if ((c & 7) == 0 && c + 8 <= NewClusters && bitmap.Raw[16 + (c >> 3)] == 0xFF) { c += 8; continue; }
            if (bitmap.Used(c)) { c++; continue; }
            long st = c;
            while (c < NewClusters && !bitmap.Used(c))
            {
                if ((c & 7) == 0 && c + 8 <= NewClusters && bitmap.Raw[16 + (c >> 3)] == 0) { c += 8; continue; }
                c++;
            }
            free.Add(new long[] { st, c - st });
            freeTotal += c - st;
        }
        if (freeTotal < total)
            throw new InvalidDataException("Zu wenig freier Platz im verkleinerten NTFS ("
                + Util.Size(total * ClusterSize) + " müssten verlegt werden, frei sind " + Util.Size(freeTotal * ClusterSize) + ").");

        // größte Stücke zuerst, jeweils in die kleinste passende Lücke
        free.Sort((a, b) => a[1].CompareTo(b[1]));
        var moves = new List<long[]>();
        merged.Sort((a, b) => b[1].CompareTo(a[1]));
        foreach (long[] m in merged)
        {
            long src = m[0], len = m[1];
            while (len > 0)
            {
                int fi = FirstAtLeast(free, len);
                long[] f = free[fi < free.Count ? fi : free.Count - 1];
                free.Remove(f);
                long got = Math.Min(len, f[1]);
                moves.Add(new long[] { src, f[0], got });
                src += got; len -= got;
                if (f[1] > got)
                {
                    long[] rest = new long[] { f[0] + got, f[1] - got };
                    int ri = FirstAtLeast(free, rest[1]);
                    free.Insert(ri, rest);
                }
            }
        }

        // Sorting by source lets MoveTarget and Remap binary-search the tables.
        moves.Sort((a, b) => a[0].CompareTo(b[0]));
        moveSrc = new long[moves.Count]; moveDst = new long[moves.Count]; moveLen = new long[moves.Count];
        for (int i = 0; i < moves.Count; i++) { moveSrc[i] = moves[i][0]; moveDst[i] = moves[i][1]; moveLen[i] = moves[i][2]; }
    }

    // das kleinste freie Stück, das mindestens `len` Cluster hat
    static int FirstAtLeast(List<long[]> free, long len)
    {
        int lo = 0, hi = free.Count;
        while (lo < hi) { int m = (lo + hi) / 2; if (free[m][1] < len) lo = m + 1; else hi = m; }
        return lo;
    }

    // neue Lage eines alten Clusters (-1, wenn unverändert)
    long MoveTarget(long c)
    {
        int lo = 0, hi = moveSrc.Length - 1, pos = -1;
        while (lo <= hi) { int m = (lo + hi) / 2; if (moveSrc[m] <= c) { pos = m; lo = m + 1; } else hi = m - 1; }
        if (pos < 0 || c >= moveSrc[pos] + moveLen[pos]) return -1;
        return moveDst[pos] + (c - moveSrc[pos]);
    }

    // Datenläufe mit alten Cluster-Nummern auf die neuen umrechnen (in neue Cluster, ggf. aufgeteilt)
    List<long[]> Remap(List<long[]> runs)
    {
        var res = new List<long[]>();
        foreach (long[] run in runs)
        {
            if (run[1] < 0) { res.Add(run); continue; }
            long vcn = run[0], lcn = run[1], len = run[2];
            while (len > 0)
            {
                long nlcn, k;
                if (lcn < NewClusters) { nlcn = lcn; k = Math.Min(len, NewClusters - lcn); }
                else
                {
                    int lo = 0, hi = moveSrc.Length - 1, pos = -1;
                    while (lo <= hi) { int m = (lo + hi) / 2; if (moveSrc[m] <= lcn) { pos = m; lo = m + 1; } else hi = m - 1; }
                    if (pos < 0 || lcn >= moveSrc[pos] + moveLen[pos]) throw new InvalidOperationException("Cluster " + lcn + " hat kein Ziel.");
                    nlcn = moveDst[pos] + (lcn - moveSrc[pos]); k = Math.Min(len, moveSrc[pos] + moveLen[pos] - lcn);
                }
                var last = res.Count > 0 ? res[res.Count - 1] : null;
                if (last != null && last[1] >= 0 && last[0] + last[2] == vcn && last[1] + last[2] == nlcn) last[2] += k;
                else res.Add(new long[] { vcn, nlcn, k });
                vcn += k; lcn += k; len -= k;
            }
        }
        return res;
    }

    // ein Datensatz wird angepasst: Bitmap-Größe, $BadClus, Volume-Flags, Datenläufe
    void Rewrite(long recNo, byte[] r, long bitmapBytes)
    {
        int at = BitConverter.ToUInt16(r, 20);
        while (at + 16 <= BitConverter.ToInt32(r, 24))
        {
            uint type = BitConverter.ToUInt32(r, at);
            if (type == 0xFFFFFFFF) break;
            int len = BitConverter.ToInt32(r, at + 4);
            if (len <= 0) break;
            if (r[at + 8] == 0)
            {
                // $VOLUME_INFORMATION: Dirty-Flag setzen, damit Chkdsk den Datenträger prüft
                if (recNo == 3 && type == 0x70)
                {
                    int vAt = at + BitConverter.ToUInt16(r, at + 20);
                    // Bit 0 of the flags in the resident value is set.
                    r[vAt + 10] |= 0x0001;
                }
            }
            else
            {
                long firstVcn = BitConverter.ToInt64(r, at + 16);
                var runs = Runs(r, at);
                bool isBad = recNo == 8 && type == 0x80 && AttrName(r, at) == "$Bad";
                List<long[]> mapped;
                if (isBad)
                {
                    // $Bad umfasst das ganze Volume – es wird auf die neue Größe gekürzt
                    if (firstVcn != 0) throw new NotSupportedException("$BadClus ist aufgeteilt – Verkleinern wird nicht unterstützt.");
                    var cut = new List<long[]>();
                    long allocated = 0;
                    foreach (long[] run in runs)
                    {
                        // Runs starting at or after NewClusters are dropped, and the last kept run
                        // is shortened to end there.
                        if (run[0] >= NewClusters) break;
                        long k = Math.Min(run[2], NewClusters - run[0]);
                        cut.Add(new long[] { run[0], run[1], k });
                        if (run[1] >= 0) allocated += k;
                    }
                    long nclu = NewClusters * ClusterSize;
                    // Offset 24 is the last VCN; 40, 48 and 56 are the allocated, real and
                    // initialized sizes, all set to the new volume size in bytes.
                    BitConverter.GetBytes(NewClusters - 1).CopyTo(r, at + 24);
                    BitConverter.GetBytes(nclu).CopyTo(r, at + 40);
                    BitConverter.GetBytes(nclu).CopyTo(r, at + 48);
                    BitConverter.GetBytes(nclu).CopyTo(r, at + 56);
                    // With the compressed or sparse flag and a long enough header, offset 64 holds
                    // the size actually allocated, here the non-sparse clusters kept.
                    if ((BitConverter.ToUInt16(r, at + 12) & 0x8001) != 0 && BitConverter.ToUInt16(r, at + 32) >= 72)
                        BitConverter.GetBytes(allocated * ClusterSize).CopyTo(r, at + 64);
                    mapped = cut;
                }
                else mapped = Remap(runs);

                // $Bitmap: neue Größe
                if (recNo == 6 && type == 0x80 && r[at + 9] == 0 && firstVcn == 0)
                {
                    // Only the real and initialized sizes change; the allocated size stays and
                    // must already cover the new bitmap.
                    if (bitmapBytes > BitConverter.ToInt64(r, at + 40))
                        throw new InvalidDataException("$Bitmap ist unplausibel klein.");
                    BitConverter.GetBytes(bitmapBytes).CopyTo(r, at + 48);
                    BitConverter.GetBytes(bitmapBytes).CopyTo(r, at + 56);
                }

                // Unchanged runs keep their encoding; len is still valid here because nothing
                // moved.
                if (!isBad && SameRuns(runs, mapped)) { at += len; continue; }
                if (!ReplaceRuns(r, at, EncodeRuns(mapped)))
                    throw new NotSupportedException("Im MFT-Datensatz " + recNo + " ist kein Platz für die neue Lage der Daten (Datei zu stark zerstückelt).");
            }
            at += BitConverter.ToInt32(r, at + 4);
        }
    }

    // Zerlegt ein Datenstück entlang der alten und neuen Cluster und gibt es an die richtige Stelle
    public void Place(long srcOff, int len, Action<long, int, int> emit)
    {
        long end = srcOff + len;
        long pos = srcOff;
        long runStart = -1, runSrc = 0; int runLen = 0;
        while (pos < end)
        {
            long cluster = pos / ClusterSize;
            long cend = Math.Min(end, (cluster + 1) * ClusterSize);
            int piece = (int)(cend - pos);
            long target = -1;
            if (cluster < NewClusters)
            {
                if (bitmap.Used(cluster)) target = pos; // bleibt stehen (nur noch der vordere Teil ist die Partition)
            }
            else if (cluster < OldClusters)
            {
                long t = MoveTarget(cluster);
                if (t >= 0) target = t * ClusterSize + (pos - cluster * ClusterSize);
            }
            // zusammenhängende Zielstücke im selben Lauf zusammenfassen
            if (target >= 0 && runLen > 0 && runStart + runLen == target) runLen += piece;
            else
            {
                if (runLen > 0) emit(runStart, (int)runSrc, runLen);
                runLen = 0;
                if (target >= 0) { runStart = target; runSrc = pos - srcOff; runLen = piece; }
            }
            pos = cend;
        }
        if (runLen > 0) emit(runStart, (int)runSrc, runLen);
    }

    // angepasste Metadaten, neue Bitmap und Boot-Sektoren schreiben
    public void Finish(WriteFn write, long hiddenSectors)
    {
        foreach (var kv in records)
        {
            // Protect works on a clone, so the stored plain record stays unchanged.
            byte[] img = Protect(kv.Value);
            WriteMapped(write, newMftRuns, kv.Key * RecordSize, img);
            // Only records 0 to 3 are mirrored.
            if (kv.Key < 4) WriteMapped(write, mirrRuns, kv.Key * RecordSize, img);
        }
        long bitmapPhys = 0;
        foreach (long[] r in bitmapRuns) if (r[1] >= 0) bitmapPhys += r[2] * ClusterSize;
        // The buffer covers at least the bitmap's physical allocation, so clusters past the new
        // bitmap are written as zeros.
        byte[] bmp = new byte[Math.Max(bitmapPhys, (newBitmap.Length + ClusterSize - 1) / ClusterSize * ClusterSize)];
        Buffer.BlockCopy(newBitmap, 0, bmp, 0, newBitmap.Length);
        // Bitmap über ihre Läufe schreiben
        foreach (long[] r in bitmapRuns)
        {
            if (r[1] < 0) continue;
            long o = r[0] * ClusterSize;
            if (o >= bmp.Length) break;
            int n = (int)Math.Min(r[2] * ClusterSize, bmp.Length - o);
            byte[] b = new byte[n];
            Buffer.BlockCopy(bmp, (int)o, b, 0, n);
            write(r[1] * ClusterSize, b, n);
        }

        byte[] bs = new byte[Bps];
        Buffer.BlockCopy(boot, 0, bs, 0, Math.Min(512, Bps));
        // For sectors larger than 512 bytes, the rest of the sector is read from the source.
        if (Bps > 512) read(512, bs, 512, Bps - 512);
        // 0x28 holds the total sectors, set one below NewSectors to leave room for the backup
        // copy; 0x30 and 0x38 hold the MFT and mirror start clusters.
        BitConverter.GetBytes(NewSectors - 1).CopyTo(bs, 0x28);
        BitConverter.GetBytes(LcnOf(newMftRuns, 0)).CopyTo(bs, 0x30);
        BitConverter.GetBytes(LcnOf(mirrRuns, 0)).CopyTo(bs, 0x38);
        // The hidden-sector field is only four bytes wide, so larger values leave the old value.
        if (hiddenSectors <= uint.MaxValue) BitConverter.GetBytes((uint)hiddenSectors).CopyTo(bs, 0x1C);
        write(0, bs, Bps);
        // Sicherungsboot am Ende der (jetzt kürzeren) Partition
        write((NewSectors - 1) * Bps, bs, Bps);
    }

    public string Describe()
    {
        return "NTFS verkleinert: " + Util.Size(OldClusters * ClusterSize) + " → " + Util.Size(NewClusters * ClusterSize)
            + ", belegt " + Util.Size(UsedClusters * ClusterSize)
            + (MovedClusters > 0 ? ", " + Util.Size(MovedClusters * ClusterSize) + " verlegt" : "")
            + (LcnOf(newMftRuns, 0) != LcnOf(mftRuns, 0) ? " (auch die MFT)" : "")
            + ", " + records.Count + " Datensätze angepasst";
    }

    /// <summary>
    /// Throws if the VCN falls in no run or only in a sparse one.
    /// </summary>
    static long LcnOf(List<long[]> runs, long vcn)
    {
        foreach (long[] r in runs)
            if (vcn >= r[0] && vcn < r[0] + r[2] && r[1] >= 0) return r[1] + (vcn - r[0]);
        throw new InvalidDataException("Cluster " + vcn + " der MFT nicht zugeordnet.");
    }

    // Bytes einer MFT-/Spiegelstelle über ihre Datenläufe schreiben
    void WriteMapped(WriteFn write, List<long[]> runs, long byteOff, byte[] data)
    {
        int doneAll = 0;
        while (doneAll < data.Length)
        {
            long vcn = (byteOff + doneAll) / ClusterSize;
            int inCluster = (int)((byteOff + doneAll) % ClusterSize);
            int chunk = Math.Min(data.Length - doneAll, ClusterSize - inCluster);
            byte[] part = new byte[chunk];
            Buffer.BlockCopy(data, doneAll, part, 0, chunk);
            write(LcnOf(runs, vcn) * ClusterSize + inCluster, part, chunk);
            doneAll += chunk;
        }
    }
    /// <summary>
    /// Reads up to the end of the covering run at once; sparse or unmapped clusters are filled with
    /// zeros.
    /// </summary>
    void ReadMft(List<long[]> runs, long byteOff, byte[] buf, int len)
    {
        int done = 0;
        while (done < len)
        {
            long vcn = (byteOff + done) / ClusterSize;
            int inCluster = (int)((byteOff + done) % ClusterSize);
            long lcn = -1, runEnd = vcn + 1;
            foreach (long[] r in runs)
            {
                if (vcn < r[0] || vcn >= r[0] + r[2]) continue;
                lcn = r[1] < 0 ? -1 : r[1] + (vcn - r[0]);
                runEnd = r[0] + r[2];
                break;
            }
            int chunk = (int)Math.Min(len - done, (runEnd - vcn) * (long)ClusterSize - inCluster);
            if (lcn < 0) Array.Clear(buf, done, chunk); else read(lcn * ClusterSize + inCluster, buf, done, chunk);
            done += chunk;
        }
    }

    // ---- Attribut-Helfer ------------------------------------------------------------------
    static List<int> Attributes(byte[] r)
    {
        var list = new List<int>();
        int at = BitConverter.ToUInt16(r, 20), used = Math.Min(BitConverter.ToInt32(r, 24), r.Length);
        while (at + 16 <= used)
        {
            if (BitConverter.ToUInt32(r, at) == 0xFFFFFFFF) break;
            int len = BitConverter.ToInt32(r, at + 4);
            if (len <= 0 || at + len > used) break;
            list.Add(at);
            at += len;
        }
        return list;
    }
    static int FindAttr(byte[] r, uint type, string name)
    {
        foreach (int at in Attributes(r))
        {
            if (BitConverter.ToUInt32(r, at) != type) continue;
            if (name == null || AttrName(r, at) == name) return at;
        }
        return -1;
    }
    static string AttrName(byte[] r, int pos)
    {
        // Byte 9 holds the name length in UTF-16 characters and offset 10 its position.
        int n = r[pos + 9];
        return n == 0 ? "" : Encoding.Unicode.GetString(r, pos + BitConverter.ToUInt16(r, pos + 10), n * 2);
    }
    static List<long[]> Runs(byte[] r, int pos)
    {
        var runs = new List<long[]>();
        // Offset 0x20 points to the mapping pairs, which end at the attribute length; the starting
        // VCN at 0x10 is the base.
        NtfsVolume.DecodeRuns(r, pos + BitConverter.ToUInt16(r, pos + 0x20), pos + BitConverter.ToInt32(r, pos + 4), BitConverter.ToInt64(r, pos + 0x10), runs);
        return runs;
    }
    static bool SameRuns(List<long[]> a, List<long[]> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i][0] != b[i][0] || a[i][1] != b[i][1] || a[i][2] != b[i][2]) return false;
        return true;
    }

    // Datenläufe als Mapping-Paare (Länge, Versatz) kodieren. Versatz relativ zum vorigen Lauf.
    internal static byte[] EncodeRuns(List<long[]> runs)
    {
        var outb = new List<byte>();
        long prev = 0;
        foreach (long[] r in runs)
        {
            byte[] len = Signed(r[2]);
            if (r[1] < 0)
            {
                outb.Add((byte)len.Length);
                outb.AddRange(len);
            }
            else
            {
                byte[] off = Signed(r[1] - prev);
                // Only non-sparse runs advance the base for the next relative offset.
                prev = r[1];
                outb.Add((byte)((off.Length << 4) | len.Length));
                outb.AddRange(len);
                outb.AddRange(off);
            }
        }
        outb.Add(0);
        return outb.ToArray();
    }
    static byte[] Signed(long v)
    {
        int n = 1;
        while (n < 8 && (v < -(1L << (8 * n - 1)) || v > (1L << (8 * n - 1)) - 1)) n++;
        var b = new byte[n];
        for (int i = 0; i < n; i++) b[i] = (byte)(v >> (8 * i));
        return b;
    }

    // neuen Mapping-Teil einsetzen und nachfolgende Attribute verschieben
    static bool ReplaceRuns(byte[] r, int pos, byte[] mp)
    {
        int oldEnd = BitConverter.ToInt32(r, pos + 4);
        int start = BitConverter.ToUInt16(r, pos + 0x20);
        int used = BitConverter.ToInt32(r, 24), cap = BitConverter.ToInt32(r, 28);
        int newEnd = (start + mp.Length + 7) / 8 * 8;
        int delta = newEnd - oldEnd;
        if (used + delta > Math.Min(cap, r.Length)) return false;
        Array.Copy(r, pos + oldEnd, r, pos + newEnd, used - (pos + oldEnd));
        Array.Clear(r, pos + start, newEnd - start);
        Buffer.BlockCopy(mp, 0, r, pos + start, mp.Length);
        BitConverter.GetBytes(newEnd).CopyTo(r, pos + 4);
        BitConverter.GetBytes(used + delta).CopyTo(r, 24);
        if (delta < 0) Array.Clear(r, used + delta, -delta);
        return true;
    }

    static byte[] Protect(byte[] plain)
    {
        byte[] img = (byte[])plain.Clone();
        int usa = BitConverter.ToUInt16(img, 4), n = BitConverter.ToUInt16(img, 6);
        ushort usn = (ushort)(BitConverter.ToUInt16(img, usa) + 1);
        if (usn == 0 || usn == 0xFFFF) usn = 1;
        BitConverter.GetBytes(usn).CopyTo(img, usa);
        for (int i = 1; i < n; i++)
        {
            int at = i * 512 - 2;
            if (at + 1 >= img.Length) break;
            img[usa + i * 2] = img[at];
            img[usa + i * 2 + 1] = img[at + 1];
            img[at] = (byte)usn; img[at + 1] = (byte)(usn >> 8);
        }
        return img;
    }
}
}
