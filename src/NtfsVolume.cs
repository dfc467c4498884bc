/*
 * Reads an NTFS volume through a read callback that takes byte offsets. It either loads the whole
 * directory tree for browsing and copying, or, in BuildBitmap, fetches only the cluster allocation
 * bitmap for a full image. Both paths turn the boot sector into cluster and record sizes, read MFT
 * record 0, and use that record's $DATA runlist to reach every other record. Load reads the whole
 * MFT into an array indexed by record number, folds extension records into their base entry, and
 * then hangs each named entry under its parent, with record 5 as Root. CopyFile then writes
 * resident data directly, non-resident data through VCN-sorted runs, and compressed data one
 * compression unit at a time through Lznt1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap;

// NTFS: Stammverzeichnis = MFT-Datensatz 5.
class NtfsVolume : IFileSystem {
    private readonly ReadFn read;
    /// <summary>
    /// Both sizes are set from the boot sector by Load or BuildBitmap. MftRecord, ParseRecord and
    /// every copy path depend on them being set first.
    /// </summary>
    public int ClusterSize, RecordSize;
    public long TotalClusters = 0;
    public FsEntry Root;
    /// <summary>
    /// Only entries that Load actually attaches to a parent directory are counted, so orphans and
    /// nameless records are left out.
    /// </summary>
    public int FileCount = 0, DirCount = 0;
    /// <summary>
    /// Scratch copy of one record, allocated on first use with the RecordSize current at that
    /// moment and reused for every record after that.
    /// </summary>
    private byte[]? tmpRecord;

    public NtfsVolume(ReadFn reader) {
        read = reader;
    }

    FsEntry IFileSystem.Root => Root;

    public string Summary => $"{FileCount:N0} Dateien in {DirCount:N0} Ordnern";

    /// <summary>
    /// Files and empty directories get a fresh empty list rather than null.
    /// </summary>
    public List<FsEntry> Children(FsEntry dir) => dir.Children ?? [];

    public bool MayHaveSubdirs(FsEntry dir) {
        if (dir.Children == null) return false;
        // Returns true as soon as one child is a directory without IsSystem set. Plain files never
        // count.
        foreach (var c in dir.Children) if (c.IsDir && !c.IsSystem) return true;
        return false;
    }

    // --- Vollbackup: $Bitmap statt pro Datei Cluster zählen ---------------

    public static VolBitmap? BuildBitmap(ReadFn read, out string? why) {
        why = null;
        var v = new NtfsVolume(read);
        var b = new byte[512]; read(0, b, 0, 512);

        // Bytes per sector times sectors per cluster. A value above 128 is read as a negative
        // power of two: 8 gives 512 * 8 = 4096, while 0xF4 gives 1 << 12 sectors.
        v.ClusterSize = BitConverter.ToUInt16(b, 11) * (b[13] <= 128 ? b[13] : 1 << (256 - b[13]));
        // Total sectors converted to clusters. For example, 1,000,000 sectors of 512 bytes with
        // 4096-byte clusters gives 125,000 clusters.
        var blocks = v.ClusterSize > 0 ? BitConverter.ToInt64(b, 40) * BitConverter.ToUInt16(b, 11) / v.ClusterSize : 0;
        var mft = BitConverter.ToInt64(b, 48);
        var raw = (sbyte)b[64];
        // A positive value counts clusters per record, and a negative one is a power-of-two byte
        // size. For example, 0xF6 is -10, which gives 1 << 10 = 1024 bytes.
        v.RecordSize = raw > 0 ? raw * v.ClusterSize : 1 << -raw;
        if (BitConverter.ToUInt16(b, 11) < 512 || v.ClusterSize <= 0 || blocks <= 0 || v.RecordSize < 512) { why = "NTFS-Bootsektor unplausibel"; return null; }

        // MFT selbst (Datensatz 0, $DATA)
        var rec0 = new byte[v.RecordSize];
        read(mft * v.ClusterSize, rec0, 0, v.RecordSize);
        if (!Fixup(rec0)) { why = "MFT beschädigt"; return null; }
        var mft0 = new FsEntry();
        // mftOnly skips names and timestamps. Only the $DATA size and runs of the MFT itself are
        // needed here.
        v.ParseAttributes(rec0, mft0, mftOnly: true);
        if (mft0.Runs == null) { why = "MFT-Lage nicht lesbar"; return null; }

        // $Volume (Datensatz 3): Dirty-Bit prüfen, bevor die Bitmap gelesen wird
        var rec3 = v.MftRecord(mft0.Runs, 3);
        var flags = rec3 == null ? -1 : VolumeFlags(rec3);
        if (flags < 0) { why = "$Volume nicht lesbar"; return null; }
        // Bit 0 of the volume flags is the dirty flag. A volume that is marked dirty is refused
        // before any bitmap is built.
        if ((flags & 0x0001) != 0) { why = "NTFS ist als „dirty“ markiert – Windows wurde nicht sauber heruntergefahren"; return null; }

        // $Bitmap (Datensatz 6, $DATA)
        var rec6 = v.MftRecord(mft0.Runs, 6);
        if (rec6 == null) { why = "$Bitmap nicht lesbar"; return null; }
        var bmp = new FsEntry();
        v.ParseAttributes(rec6, bmp);
        // One bit per cluster, rounded up. 125,000 clusters need 15,625 bytes, and 125,001
        // clusters need 15,626.
        var nbyte = (blocks + 7) / 8;
        if (bmp.Size < nbyte) { why = "$Bitmap zu klein"; return null; }

        // Runs in VCN-Reihenfolge bringen
        var ms = new MemoryStream((int)Math.Min(bmp.Size, int.MaxValue));
        if (bmp.NonResident) {
            var runs = new List<long[]>(bmp.Runs);
            // Runs are appended in attribute order, which can differ from VCN order when several
            // segments exist, so they are sorted by starting VCN before copying.
            runs.Sort((a, b) => a[0].CompareTo(b[0]));
            RunCopier.Copy(read, v.ClusterSize, runs, bmp.Size, bmp.Size, ms, null, null);
        } else {  // resident
            ms.Write(bmp.Resident!, 0, bmp.Resident!.Length);
        }

        // die ersten 16 Bytes bleiben vor der eigentlichen Bitmap frei
        var whole = new byte[16 + nbyte];
        // The bitmap starts at offset 16 of whole, and the 16 bytes before it stay zero. Only
        // nbyte bytes are taken, even if $Bitmap is longer.
        Buffer.BlockCopy(ms.GetBuffer(), 0, whole, 16, (int)nbyte);
        return new VolBitmap { ClusterSize = v.ClusterSize, TotalClusters = blocks, Raw = whole };
    }

    // MFT-Datensatz über die Runs der MFT lesen, clusterweise.
    private byte[]? MftRecord(List<long[]> mftRuns, long recNo) {
        var r = new byte[RecordSize];
        // A record can span several clusters or sit inside one, so its byte position is mapped
        // cluster by cluster. With 1024-byte records and 512-byte clusters, record 6 starts at
        // byte 6144, which is VCN 12, and needs two reads.
        var pos = recNo * RecordSize;
        for (var done = 0; done < RecordSize; ) {
            var vcn = (pos + done) / ClusterSize;
            var off = (int)((pos + done) % ClusterSize);
            var lcn = -1L;
            foreach (var run in mftRuns) if (vcn >= run[0] && vcn < run[0] + run[2] && run[1] >= 0) { lcn = run[1] + vcn - run[0]; break; }
            // A VCN that lies in a sparse run or in no run at all makes the record unreadable.
            if (lcn < 0) return null;
            var n = Math.Min(RecordSize - done, ClusterSize - off);
            read(lcn * ClusterSize + off, r, done, n);
            done += n;
        }
        // The update sequence fixup runs once on the assembled record. A torn record returns null.
        return Fixup(r) ? r : null;
    }

    private static int VolumeFlags(byte[] r) {  // $VOLUME_INFORMATION (0x70), resident: Flags bei Wert+0x0A
        // The first attribute offset is at 20 and the bytes in use are at 24, clipped to the
        // buffer. Both the 0xFFFFFFFF end marker and a non-positive length stop the walk, so a
        // damaged record cannot loop forever.
        uint attr = BitConverter.ToUInt16(r, 20);
        int end = Math.Min(BitConverter.ToInt32(r, 24), r.Length);
        while (attr + 24 <= end) {
            var type = BitConverter.ToUInt32(r, (int)attr);
            if (type == 0xFFFFFFFF) break;
            var alen = BitConverter.ToInt32(r, (int)attr + 4);
            if (alen <= 0) break;
            // Only a resident attribute is accepted here. Its value offset is at attribute+20, and
            // the flags sit 10 bytes into that value.
            if (type == 0x70 && r[attr + 8] == 0) {
                var v = (int)(attr + BitConverter.ToUInt16(r, (int)attr + 20));
                return BitConverter.ToUInt16(r, v + 10);
            }
            attr += (uint)alen;
        }
        return -1;
    }

    // --- IFileSystem ---------------------------------------------------------

    public static bool IsNtfs(ReadFn reader) {
        var boot = new byte[512]; reader(0, boot, 0, 512);
        // The OEM ID at bytes 3 to 10 must be exactly "NTFS" followed by four spaces.
        return Encoding.ASCII.GetString(boot, 3, 8) == "NTFS    ";
    }

    public void Load(Action<string>? status, Func<bool>? cancelled) {
        // --- Bootsektor
        var boot = new byte[512];
        read(0, boot, 0, 512);
        if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") throw new InvalidDataException("Keine NTFS-Partition.");
        var bps = BitConverter.ToUInt16(boot, 11);
        var spc = boot[13];
        ClusterSize = bps * (spc <= 128 ? spc : 1 << (256 - spc));
        // Sectors times bytes per sector gives the byte size, which is then divided into clusters.
        TotalClusters = BitConverter.ToInt64(boot, 40) * bps / ClusterSize;
        var mftStart = BitConverter.ToInt64(boot, 48);
        var raw = (sbyte)boot[64];
        RecordSize = raw > 0 ? raw * ClusterSize : 1 << -raw;

        // --- MFT-Datensatz 0
        var rec0 = new byte[RecordSize];
        read(mftStart * ClusterSize, rec0, 0, RecordSize);
        if (!Fixup(rec0)) throw new InvalidDataException("MFT ist beschädigt.");
        var mft = new FsEntry();
        ParseAttributes(rec0, mft, true);
        if (mft.Runs == null) throw new InvalidDataException("MFT-Lage nicht lesbar.");
        // Anzahl der Datensätze: höchstens so viele, wie die Runs der MFT und das Volume fassen
        long covered = 0;
        // Each run's length is capped at the volume size, and sparse runs count too. This bounds
        // how many records the runs can actually hold.
        foreach (var run in mft.Runs) covered += Math.Max(0, Math.Min(run[2], TotalClusters));
        // The record count is the smaller of the $DATA size and the covered bytes, each divided by
        // RecordSize. For example, a size of 262144 with 1024-byte records allows 256, but 50
        // covered clusters of 4096 bytes allow only 200, so total is 200.
        long total = Math.Min(mft.Size / RecordSize, Math.Max(0, Math.Min(covered, TotalClusters)) * ClusterSize / RecordSize);
        total = Math.Max(0, total);

        // --- MFT lesen
        var all = new FsEntry?[total];
        var buf = new byte[1024 * 1024];
        long done = 0;
        // A record split between two fragments: its first part stays at the start of buf.
        int carry = 0;
        // This sort changes mft.Runs in place, so records are numbered in VCN order.
        mft.Runs.Sort((a, b) => a[0].CompareTo(b[0]));
        foreach (var run in mft.Runs) {
            var runBytes = run[2] * ClusterSize;
            for (long o = 0; o < runBytes && done < total;) {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                // A read fills only the space left after any carried bytes, and never goes beyond
                // the current run.
                var n = (int)Math.Min(buf.Length - carry, runBytes - o);
                // A sparse run reads as zeros. Those records fail the FILE signature check in
                // ParseRecord and are skipped.
                if (run[1] < 0) Array.Clear(buf, carry, n);
                else read(run[1] * ClusterSize + o, buf, carry, n);
                o += n;
                n += carry;
                // For example, with 1024-byte records, no carry and a 1536-byte fragment, one
                // record is parsed and 512 bytes are moved to the front to be completed by the
                // next fragment.
                carry = n % RecordSize;
                // done serves both as the record number passed to ParseRecord and as the loop
                // bound.
                for (var p = 0; p + RecordSize <= n && done < total; p += RecordSize, done++) ParseRecord(buf, p, done, all);
                Buffer.BlockCopy(buf, n - carry, buf, 0, carry);
                // Math.Max keeps the percentage from dividing by zero when the MFT holds no
                // records.
                status?.Invoke($"Lese Dateiverzeichnis … {done * 100 / Math.Max(1, total)} %");
            }
        }

        // --- Baum bauen
        for (long i = 0; i < total; i++) {
            var e = all[i];
            // Record 5 is skipped because the root names itself as its own parent and would
            // otherwise become its own child.
            if (e == null || e.Name == null || i == 5) continue;
            // An entry is attached only under an existing directory record. Orphans and entries
            // whose parent is out of range are dropped from the tree.
            if (e.Parent < 0 || e.Parent >= total || all[e.Parent] == null || !all[e.Parent]!.IsDir) continue;
            var p = all[e.Parent]!;
            (p.Children ??= []).Add(e);
            if (e.IsDir) DirCount++; else FileCount++;
        }
        // Root is missing when there are fewer than six records or record 5 was never parsed, and
        // in that case the next line throws.
        Root = all.Length > 5 ? all[5]! : null!;
        if (Root == null) throw new InvalidDataException("Stammverzeichnis nicht gefunden.");
        // The root's own name is cleared.
        Root.Name = "";
    }

    // --- Dateiinhalt kopieren -------------------------------------------------
    public void CopyFile(FsEntry e, Stream output, Action<long>? progress, Func<bool>? cancelled) {
        // Problem is set outside this code. Any entry carrying one is refused before anything is
        // written.
        if (e.Problem != null) throw new NotSupportedException(e.Problem);
        if (!e.NonResident) {  // Inhalt liegt im MFT-Datensatz
            if (e.Resident != null) output.Write(e.Resident, 0, e.Resident.Length);
            // For resident data, progress reports the full Size in a single call.
            progress?.Invoke(e.Size); return;
        }
        var runs = new List<long[]>(e.Runs ?? []);
        runs.Sort((a, b) => a[0].CompareTo(b[0]));
        // Bytes beyond the initialized size are not read as data. For example, Size 10000 with
        // InitSize 4096 gives valid = 4096. An InitSize below zero means the whole Size is treated
        // as valid.
        var valid = e.InitSize >= 0 ? Math.Min(e.InitSize, e.Size) : e.Size;
        if (e.Compressed) { CopyCompressed(e, runs, output, valid, progress, cancelled); return; }
        RunCopier.Copy(read, ClusterSize, runs, e.Size, valid, output, progress, cancelled);
    }
    private static long WriteZeros(Stream s, long count, byte[] buf) {
        long left = count;
        // The buffer is cleared here because the caller's buffer may still hold data.
        Array.Clear(buf, 0, buf.Length);  // Puffer muss tatsächlich auf Null sein
        while (left > 0) { var n = (int)Math.Min(buf.Length, left); s.Write(buf, 0, n); left -= n; }
        return count;
    }

    private void CopyCompressed(FsEntry e, List<long[]> runs, Stream output,
                                long valid, Action<long>? progress, Func<bool>? cancelled) {
        // ein Puffer für die gelesene, einer für die entpackte Kompressionseinheit
        if (e.CompUnit > 30 || ((long)ClusterSize << e.CompUnit) > Array.MaxLength)
            throw new InvalidDataException("Kompressionseinheit unplausibel.");
        var cu = 1 << e.CompUnit;
        // For example, CompUnit 4 with 4096-byte clusters gives 16 clusters per unit, which is 64
        // KiB.
        var cuBytes = cu * ClusterSize;
        var unit = new byte[cuBytes];
        var expanded = new byte[cuBytes];
        long done = 0;
        for (long vcn = 0; done < e.Size; vcn += cu) {
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
            var stored = 0;
            for (var v = vcn; v < vcn + cu; v++) {
                // Mapped clusters are packed to the front of unit, and sparse ones are skipped.
                // stored counts how many were read.
                var l = LcnOf(runs, v);
                if (l < 0) continue;
                read(l * ClusterSize, unit, stored * ClusterSize, ClusterSize);
                stored++;
            }
            byte[] src;
            // A unit with no stored clusters is a hole and becomes zeros. A unit with every
            // cluster stored is raw, uncompressed data. Anything in between is LZNT1-compressed.
            if (stored == 0) {
                Array.Clear(expanded, 0, cuBytes); src = expanded;
            } else if (stored == cu) {
                // nicht gepackte Einheit: roh, direkt aus dem Puffer schreiben
                src = unit;
            } else {
                Array.Clear(expanded, 0, cuBytes);
                // Only the stored bytes are decompressed, so stale bytes left in unit from an
                // earlier unit are never read.
                Lznt1.Decompress(unit, stored * ClusterSize, expanded);
                src = expanded;
            }
            var n = (int)Math.Min(cuBytes, e.Size - done);
            if (done + n > valid)  // hinter InitSize: Nullen
                Array.Clear(src, (int)Math.Max(0, valid - done), (int)(done + n - Math.Max(done, valid)));
            output.Write(src, 0, n);
            done += n;
            progress?.Invoke(n);
        }
    }

    private static long LcnOf(List<long[]> runs, long vcn) {
        // This is a linear scan over the runs. Both a sparse run and a VCN that no run covers
        // return -1.
        foreach (var r in runs) if (vcn >= r[0] && vcn < r[0] + r[2]) return r[1] < 0 ? -1 : r[1] + vcn - r[0];
        return -1;
    }

    private void ParseRecord(byte[] block, int off, long recNo, FsEntry?[] all) {
        var r = tmpRecord ??= new byte[RecordSize];
        // The record is copied into scratch space because Fixup rewrites it in place.
        Buffer.BlockCopy(block, off, r, 0, RecordSize);
        if (r[0] != 'F' || r[1] != 'I' || r[2] != 'L' || r[3] != 'E') return;
        var flags = BitConverter.ToUInt16(r, 22);
        if ((flags & 1) == 0) return;  // FILE_RECORD_IN_USE
        if (!Fixup(r)) return;

        // The low 48 bits hold the base record number. Zero marks a base record, and any other
        // value marks an extension whose attributes are merged into that base's entry.
        var baseRec = BitConverter.ToInt64(r, 32) & 0xFFFFFFFFFFFF;
        var inode = baseRec == 0 ? recNo : baseRec;
        if (inode >= all.Length) return;
        // The entry is created by whichever record arrives first, so an extension record that
        // comes before its base still lands in the right entry.
        var e = all[inode]; if (e == null) all[inode] = e = new FsEntry { Id = inode };
        if (baseRec == 0) e.IsDir = (flags & 2) != 0;   // nur der Basissatz trägt die Flags
        ParseAttributes(r, e);
    }

    internal static bool Fixup(byte[] r) {
        var usaOfs = BitConverter.ToUInt16(r, 4);
        var usaCount = BitConverter.ToUInt16(r, 6);
        // usaCount includes the sequence number itself, and a header pointing outside the record
        // is rejected.
        if (usaOfs + usaCount * 2L > r.Length || usaCount < 1) return false;
        for (var i = 1; i < usaCount; i++) {
            // The last two bytes of every 512-byte sector must match the sequence number before
            // they are replaced from the array. For example, a 1024-byte record with count 3
            // checks bytes 510 and 1022. Because this rewrites those bytes, a second fixup on the
            // same buffer fails.
            var end = i * 512 - 2;
            if (end + 1 >= r.Length) break;
            if (r[end] != r[usaOfs] || r[end + 1] != r[usaOfs + 1]) return false;
            r[end] = r[usaOfs + i * 2];
            r[end + 1] = r[usaOfs + i * 2 + 1];
        }
        return true;
    }

    private void ParseAttributes(byte[] r, FsEntry e, bool mftOnly = false) {
        uint attr = BitConverter.ToUInt16(r, 20);
        int end = Math.Min(BitConverter.ToInt32(r, 24), r.Length);
        // The walk needs the 16-byte common header and stops when an attribute would pass the
        // bytes in use.
        while (attr + 16 <= end) {
            var type = BitConverter.ToUInt32(r, (int)attr);
            if (type == 0xFFFFFFFF) break;
            var alen = BitConverter.ToInt32(r, (int)attr + 4);
            if (alen <= 0 || attr + alen > end) break;
            var nonres = r[attr + 8] != 0;
            var nameLen = r[attr + 9];
            var attrFlags = BitConverter.ToUInt16(r, (int)attr + 12);

            if (!nonres) {
                var vlen = BitConverter.ToInt32(r, (int)attr + 16);
                var vofs = (int)(attr + BitConverter.ToUInt16(r, (int)attr + 20));
                // A value that would overrun its attribute is skipped, but the walk still moves on
                // to the next attribute.
                if (vofs + vlen > attr + alen) { attr += (uint)alen; continue; }
                switch (type) {
                    case 0x10 when vlen >= 36 && !mftOnly: {  // STANDARD_INFORMATION
                        e.Modified = FileTime(BitConverter.ToInt64(r, vofs + 8));
                        e.Attributes = BitConverter.ToUInt32(r, vofs + 32);
                        // Both STANDARD_INFORMATION and the $DATA flags can set Encrypted. Neither
                        // one clears it.
                        if ((e.Attributes & 0x4000) != 0) e.Encrypted = true;  // verschlüsselt
                        break;
                    }
                    case 0x30 when vlen >= 66 && !mftOnly: ParseFileName(r, vofs, e); break;  // FILE_NAME
                    case 0x80 when nameLen == 0:  // $DATA (unbenannt = Dateninhalt)
                        e.Resident = new byte[vlen];
                        Buffer.BlockCopy(r, vofs, e.Resident, 0, vlen);
                        e.Size = vlen; break;
                    case 0xC0 when vlen >= 4:  // REPARSE_POINT
                        e.ReparseTag = BitConverter.ToUInt32(r, vofs); break;
                }
            } else if (type == 0x80 && nameLen == 0) {  // $DATA
                var start = BitConverter.ToInt64(r, (int)attr + 16);
                var runOfs = BitConverter.ToUInt16(r, (int)attr + 32);
                e.NonResident = true;
                // Only the segment that starts at VCN 0 holds the sizes and the compression unit.
                // Later segments add runs only.
                if (start == 0) {  // Erweiterungssätze zählen nicht
                    e.CompUnit = BitConverter.ToUInt16(r, (int)attr + 34);
                    e.Size = BitConverter.ToInt64(r, (int)attr + 48);
                    e.InitSize = BitConverter.ToInt64(r, (int)attr + 56);
                    e.Compressed = (attrFlags & 1) != 0 && e.CompUnit > 0;
                    if ((attrFlags & 0x4000) != 0) e.Encrypted = true;  // verschlüsselt
                }
                e.Runs ??= [];
                // Each segment is decoded from its own starting VCN, so runs from several records
                // line up once they are sorted.
                DecodeRuns(r, (int)(attr + runOfs), (int)(attr + alen), start, e.Runs);
            }
            attr += (uint)alen;
        }
    }

    private static void ParseFileName(byte[] r, int v, FsEntry e) {
        var ns = r[v + 65];
        var len = r[v + 64];
        // The name length is in UTF-16 characters at +64, the namespace is at +65, and the name
        // starts at +66.
        if (v + 66 + len * 2 > r.Length) return;
        // Ein DOS-Name (Namensraum 2) wird nur genommen, solange kein anderer da ist.
        if (e.Name != null && (ns == 2 || e.NameSpace != 2)) return;
        e.Name = Encoding.Unicode.GetString(r, v + 66, len * 2);
        e.NameSpace = ns;
        e.Parent = BitConverter.ToInt64(r, v) & 0xFFFFFFFFFFFF;
        // The FILE_NAME time is used only when STANDARD_INFORMATION has not already set Modified.
        if (e.Modified == DateTime.MinValue) e.Modified = FileTime(BitConverter.ToInt64(r, v + 16));
    }

    /// <summary>
    /// The value counts 100-nanosecond ticks since 1601 UTC. Non-positive values and values that
    /// cannot be converted give DateTime.MinValue.
    /// </summary>
    private static DateTime FileTime(long ft) { try { return ft > 0 ? DateTime.FromFileTimeUtc(ft).ToLocalTime() : DateTime.MinValue; } catch { return DateTime.MinValue; } }

    /// <summary>Runlist eines nicht-residenten Attributs dekodieren.</summary>
    internal static void DecodeRuns(byte[] r, int pos, int end, long vcn, List<long[]> runs) {
        // Offsets are signed deltas from the previous run's LCN, starting at 0 in each call.
        long lcn = 0;
        while (pos < end && r[pos] != 0) {
            // The low nibble gives the byte count of the length field, and the high nibble gives
            // the byte count of the offset field.
            int lenSize = r[pos] & 0x0F, ofsSize = r[pos] >> 4; pos++;
            if (lenSize == 0 || pos + lenSize + ofsSize > end) break;
            long len = 0;
            for (var i = 0; i < lenSize; i++) len |= (long)r[pos + i] << (8 * i);
            pos += lenSize;
            // A run with no offset bytes is sparse. It is stored with LCN -1 and leaves the
            // running LCN unchanged.
            if (ofsSize == 0) { runs.Add([vcn, -1, len]); }  // Lücke
            else {
                long ofs = 0;
                for (var i = 0; i < ofsSize; i++) ofs |= (long)r[pos + i] << (8 * i);
                // The offset is sign-extended. For example, header 0x21 with bytes 10 00 01 gives
                // a run of 16 clusters at LCN 256, and a following 0x11 08 F0 gives an offset of
                // -16, so LCN 240.
                if ((r[pos + ofsSize - 1] & 0x80) != 0) ofs |= -1L << (8 * ofsSize);
                pos += ofsSize; lcn += ofs;
                runs.Add([vcn, lcn, len]);  // [VCN, LCN, Länge]
            }
            vcn += len;
        }
    }
}

// --- LZNT1-Dekompression
static class Lznt1 {
    public static void Decompress(byte[] src, int srcLen, byte[] dst) {
        int i = 0, o = 0;
        while (i + 2 <= srcLen && o < dst.Length) {
            var hdr = src[i] | (src[i + 1] << 8); i += 2;
            if (hdr == 0) break;
            // Bits 0 to 11 hold the chunk's data length minus one, and bit 15 marks the chunk as
            // compressed.
            var raw = (hdr & 0x0FFF) + 1;
            var endpos = Math.Min(i + raw, srcLen);
            var destart = o;
            if ((hdr & 0x8000) == 0) {  // unkomprimierter Block
                var k = Math.Min(endpos - i, dst.Length - o); Buffer.BlockCopy(src, i, dst, o, k); o += k;
            } else {
                while (i < endpos && o < dst.Length) {
                    byte flag = src[i++];
                    for (var bit = 0; bit < 8 && i < endpos && o < dst.Length; bit++) {
                        // Each flag bit chooses the next token: 0 copies one literal byte, and 1
                        // reads a two-byte back-reference.
                        if ((flag & (1 << bit)) == 0) { dst[o++] = src[i++]; continue; }
                        if (i + 2 > endpos) { i = endpos; break; }
                        var t = src[i] | (src[i + 1] << 8); i += 2;
                        int shift = 0;
                        // The offset field widens as output inside the chunk grows. At position
                        // 100, q goes 99, 49, 24, giving shift 3, which leaves a 9-bit length and
                        // a 7-bit offset.
                        for (var q = o - destart - 1; q >= 16; q >>= 1) shift++;
                        int len = (t & (0xFFF >> shift)) + 3, off = (t >> (12 - shift)) + 1;
                        var src2 = o - off;
                        if (src2 < destart) return;  // Verweis vor den Blockanfang
                        // Copying byte by byte lets an overlapping reference repeat a pattern.
                        // Offset 1 with length 5 repeats the last byte five times.
                        for (var k = 0; k < len && o < dst.Length; k++) dst[o++] = dst[src2 + k];
                    }
                }
            }
            i = endpos;
            // A chunk that decompresses to fewer than 4096 bytes still takes a full 4 KiB of
            // output. The skipped bytes keep whatever dst already held, which the caller has
            // cleared to zero.
            if (o - destart < 4096 && i + 2 <= srcLen) o = destart + 4096;  // kurzer Block: Rest der 4 KiB bleibt Null
        }
    }
}
