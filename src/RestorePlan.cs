/*
 * Plans how a disk image is restored onto a target of a given size. Create reads the MBR or GPT
 * from the image and detects each partition's file system from its boot sector. Fit then shrinks
 * NTFS partitions that have spare room and shifts later partitions forward until everything ends
 * before the usable end of the target. Place is fed image chunks and redirects each byte range to
 * its destination, routing shrinking partitions through their NtfsShrink. Finish comes after all
 * data is placed, because it rereads moved boot sectors through the given reader before rewriting
 * the partition table for the new geometry.
 */
using System.Text;

namespace DiskSnap;

/// <summary>
/// Passt das Plattenbild an einen kleineren Datenträger an: NTFS-Partitionen mit
/// freiem Platz werden verkleinert, nachfolgende Partitionen rücken nach vorn, und
/// die Partitionstabelle (MBR oder GPT samt Sicherungskopie) wird an die neue
/// Geometrie angepasst. Datenträger-Signatur und Partitions-GUIDs bleiben unverändert.
/// </summary>
internal class RestorePlan
{
    /// <summary>
    /// Maps one partition from the image to the target; Entry is the slot index in the GPT entry
    /// array or the MBR table, so the new geometry is written back into the same slot.
    /// </summary>
    public class Part
    {
        public int Entry;
        public long SrcStart, SrcLen;   // Originalgeometrie (Byte im Abbild)
        public long DstStart, DstLen;   // Geometrie im Zieldatenträger (Byte)
        public NtfsShrink? Shrink;      // verkleinert NTFS im laufenden Strom
        /// <summary>
        /// Only a changed start counts as moved; a partition that is shrunk in place has Moved
        /// false, so callers also compare DstLen with SrcLen.
        /// </summary>
        public bool Moved => DstStart != SrcStart;
        public string Fs = "";
        public string Name = "";       // Name im GPT-Eintrag
    }
    public readonly List<Part> Parts = new();
    public readonly List<string> Changes = new();

    private bool gpt;
    /// <summary>
    /// Sector size taken from the image header; partition offsets and lengths are whole multiples
    /// of it.
    /// </summary>
    private int ss;
    private long target;
    /// <summary>
    /// Gap bytes below this offset are copied one to one by Place; it stays long.MaxValue when no
    /// partition moves or shrinks.
    /// </summary>
    private long identityLimit;
    private byte[] mbr = null!;
    private byte[] gptHeader = null!, gptEntries = null!;
    /// <summary>
    /// Copy buffer reused by every Emit call, so write must be done with its contents before
    /// returning.
    /// </summary>
    private byte[]? tmp;

    public static RestorePlan Create(RandomImage img, long targetSize, Action<string>? log)
    {
        RestorePlan p = new() { target = targetSize, ss = img.Header.SectorSize };
        p.ReadTable(img);
        // Without a table there is nothing to shrink or shift, so the plan cannot be built.
        if (p.Parts.Count == 0)
            throw new InvalidDataException("Das Image enthält keine lesbare Partitionstabelle – auf eine kleinere Platte kann nur mit Tabelle wiederhergestellt werden.");
        p.Fit(img, log);
        return p;
    }

    // ── Partitionstabelle einlesen ──────────────────────────────────────────

    private void ReadTable(RandomImage img)
    {
        mbr = new byte[ss];
        img.ReadDisk(0, mbr, 0, ss);
        byte[] hdr = new byte[ss];
        img.ReadDisk(ss, hdr, 0, ss);

        // A GPT header in LBA 1 takes precedence; the MBR is then kept as the protective MBR and
        // only its 0xEE entry is resized later.
        if (Encoding.ASCII.GetString(hdr, 0, 8) == "EFI PART")
        {
            gpt = true;
            gptHeader = hdr;
            long entLba = BitConverter.ToInt64(hdr, 72);
            int entCount = BitConverter.ToInt32(hdr, 80);
            int entSize = BitConverter.ToInt32(hdr, 84);
            // Rejects entries under 128 bytes and counts outside 1 to 4096 before the count is
            // used to size a buffer.
            if (entSize < 128 || entCount <= 0 || entCount > 4096)
                throw new InvalidDataException("GPT unplausibel.");
            // Rounds the entry array up to whole sectors; 128 entries of 128 bytes with 512-byte
            // sectors give 16384 bytes, that is 32 sectors.
            gptEntries = new byte[(entCount * entSize + ss - 1) / ss * ss];
            img.ReadDisk(entLba * ss, gptEntries, 0, gptEntries.Length);
            for (int e = 0; e < entCount; e++)
            {
                int o = e * entSize;
                bool empty = true;
                // An all-zero partition type GUID in the first 16 bytes marks an unused slot.
                for (int i = 0; i < 16; i++) if (gptEntries[o + i] != 0) empty = false;
                if (empty) continue;
                // First and last LBA are both inclusive, hence the +1 when computing the length.
                long first = BitConverter.ToInt64(gptEntries, o + 32);
                long last = BitConverter.ToInt64(gptEntries, o + 40);
                Parts.Add(new Part
                {
                    Entry = e,
                    SrcStart = first * ss,
                    SrcLen = (last - first + 1) * ss,
                    DstStart = first * ss,
                    DstLen = (last - first + 1) * ss,
                    Name = Encoding.Unicode.GetString(gptEntries, o + 56, 72).TrimEnd('\0'),
                });
            }
        }
        else if (mbr[510] == 0x55 && mbr[511] == 0xAA)
        {
            // Four primary entries of 16 bytes start at offset 446; the type byte is at +4 and
            // type 0 means an empty slot.
            for (int e = 0; e < 4; e++)
            {
                int o = 446 + e * 16;
                byte st = mbr[o + 4];
                if (st == 0) continue;
                // Extended partition types are rejected instead of being followed into logical
                // drives.
                if (st is 0x05 or 0x0F or 0x85)
                    throw new NotSupportedException("Erweiterte MBR-Partitionen (logische Laufwerke) werden beim Verkleinern nicht unterstützt.");
                uint lba = BitConverter.ToUInt32(mbr, o + 8), cnt = BitConverter.ToUInt32(mbr, o + 12);
                Parts.Add(new Part { Entry = e, SrcStart = (long)lba * ss, SrcLen = (long)cnt * ss, DstStart = (long)lba * ss, DstLen = (long)cnt * ss });
            }
        }
        // Sorting by start lets Fit add up freed space in disk order; Entry still keeps the
        // original table slot.
        Parts.Sort((a, b) => a.SrcStart.CompareTo(b.SrcStart));

        // Dateisystem je Partition per Volume-Bootsektor erkennen
        foreach (var part in Parts)
        {
            byte[] b = new byte[512];
            img.ReadDisk(part.SrcStart, b, 0, 512);
            string oemId = Encoding.ASCII.GetString(b, 3, 8);
            // The OEM ID at byte 3 identifies NTFS, ReFS and BitLocker; FAT32 and FAT are found by
            // their type strings at 82 and 54. Any other volume keeps an empty name and is never
            // shrunk or patched.
            part.Fs = oemId == "NTFS    " ? "NTFS" : oemId.StartsWith("ReFS") ? "ReFS" : oemId.StartsWith("-FVE-FS-") ? "BitLocker" :
                Encoding.ASCII.GetString(b, 82, 5) == "FAT32" ? "FAT32" : Encoding.ASCII.GetString(b, 54, 3) == "FAT" ? "FAT" : "";
        }
    }

    /// <summary>Nutzbares Ende der Platte in Byte (Backup-GPT am letzten Sektor).</summary>
    private long UsableEnd
    {
        get
        {
            long targetSectors = target / ss;
            // MBR entries hold 32-bit LBAs, so the usable size is capped at 0xFFFFFFFF sectors.
            if (!gpt) return Math.Min(targetSectors, 0xFFFFFFFFL) * ss;
            // 1 Sektor Backup-Header + Platz für die Sicherungskopie der Einträge am Ende
            return (targetSectors - 1 - EntrySectors) * ss;
        }
    }
    /// <summary>
    /// Number of sectors taken by the entry array, which is also reserved for the backup copy at
    /// the end of the disk.
    /// </summary>
    private int EntrySectors => gptEntries.Length / ss;

    private void Fit(RandomImage img, Action<string>? log)
    {
        long highEnd = 0;
        foreach (var p in Parts) highEnd = Math.Max(highEnd, p.SrcStart + p.SrcLen);
        // Bytes by which the highest partition end exceeds the usable end; zero or less means no
        // partition needs to change.
        long need = highEnd - UsableEnd;
        identityLimit = long.MaxValue;
        if (need <= 0)
        {
            Changes.Add("Alle Partitionen passen unverändert; nur die Partitionstabelle wird an die Plattengröße angepasst.");
            return;
        }
        // MB-ausgerichtet reservieren
        need = (need + (1 << 20) - 1) / (1 << 20) * (1 << 20);

        List<Part> candidates = new();
        Dictionary<Part, long> reserve = new();
        List<string> noted = new();
        foreach (var p in Parts)
        {
            if (p.Fs != "NTFS") continue;
            long start = p.SrcStart;
            // MinimumSize reads the volume through offsets relative to the partition start. A
            // negative result marks it as unshrinkable, and the reason is added to the error
            // message if space runs short.
            long min = NtfsShrink.MinimumSize((off, buf, o, len) => img.ReadDisk(start + off, buf, o, len), out string why);
            if (min < 0) { noted.Add(Label(p) + ": " + why); continue; }
            // Spare room is rounded down to whole MiB; a 100 MiB partition needing 60.5 MiB can
            // give up 39 MiB.
            long canKeep = (p.SrcLen - min) / (1 << 20) * (1 << 20);
            if (canKeep > 0) { candidates.Add(p); reserve[p] = canKeep; }
        }
        // Partition mit dem meisten freien Platz zuerst anfassen, so bleiben
        // Änderungen auf möglichst wenige Geometrien beschränkt.
        candidates.Sort((a, b) => reserve[b].CompareTo(reserve[a]));
        long remaining = need;
        foreach (var p in candidates)
        {
            if (remaining <= 0) break;
            // Greedy cut: with 30 MiB needed and reserves of 20 and 15 MiB, the first partition
            // loses 20 MiB and the second 10 MiB.
            long cut = Math.Min(remaining, reserve[p]);
            p.DstLen = p.SrcLen - cut;
            remaining -= cut;
        }
        // Fails when all shrinkable room together cannot cover the shortfall, reporting what is
        // missing and any volumes that could not be measured.
        if (remaining > 0)
        {
            long got = need - remaining;
            throw new InvalidDataException(
                "Die Daten passen nicht auf den Zieldatenträger: Es fehlen " + Util.Size(remaining) +
                " (verkleinerbar sind nur " + Util.Size(got) + ", nötig wären " + Util.Size(need) + ")." +
                (noted.Count > 0 ? " Hinweis: " + string.Join("; ", noted) : ""));
        }

        // Partitionen an den Anfang rücken: DstStart = SrcStart - (verlorener Platz davor).
        long shift = 0;
        foreach (var p in Parts)
        {
            // shift sums the bytes freed by earlier partitions, so every gap between partitions
            // keeps its size; a partition after one shrunk by 10 MiB starts 10 MiB earlier.
            p.DstStart = p.SrcStart - shift;
            if (p.DstLen != p.SrcLen)
            {
                log?.Invoke("Plane Verkleinerung von " + Label(p) + " (" + Util.Size(p.SrcLen) + " → " + Util.Size(p.DstLen) + ") …");
                long start = p.SrcStart;
                ReadFn rd = (off, buf, o, len) => img.ReadDisk(start + off, buf, o, len);
                // The shrinker reads the source volume relative to its start and is given the new
                // length in bytes.
                p.Shrink = new NtfsShrink(rd, p.DstLen);
                shift += p.SrcLen - p.DstLen;
            }
        }

        // Byteidentität gilt nur bis zur ersten verschobenen Partition (danach nur noch
        // bis zum Backup-GPT).
        foreach (var x in Parts) if (x.Shrink != null || x.Moved) { identityLimit = x.SrcStart; break; }
        // Describes each shrunk or moved partition for the user; an unchanged layout adds no entry
        // here.
        foreach (var p in Parts)
        {
            if (p.Shrink != null) Changes.Add(Label(p) + ": " + Util.Size(p.SrcLen) + " → " + Util.Size(p.DstLen) + " (" + p.Shrink.Describe() + ")");
            else if (p.Moved) Changes.Add(Label(p) + ": rückt um " + Util.Size(p.SrcStart - p.DstStart) + " nach vorn");
        }
    }

    /// <summary>
    /// The number is the 1-based position in the start-sorted list, not the table slot.
    /// </summary>
    private string Label(Part p) => "Partition " + (Parts.IndexOf(p) + 1) + (p.Name.Length > 0 ? " „" + p.Name + "“" : "") + (p.Fs.Length > 0 ? " (" + p.Fs + ")" : "");

    // ── Daten abbilden ──────────────────────────────────────────────────────

    /// <summary>
    /// Bildet einen Abschnitt des Abbilds (ab diskOff) auf den Zieldatenträger ab
    /// und reicht die Daten an der jeweiligen Zielposition an write weiter.
    /// </summary>
    public void Place(long diskOff, byte[] data, int len, WriteFn write)
    {
        // data[0..len) holds image bytes starting at diskOff. Each loop pass handles either one
        // run inside a partition or one gap, so a chunk crossing a boundary is split.
        long end = diskOff + len;
        long pos = diskOff;
        while (pos < end)
        {
            Part? cur = null;
            foreach (var p in Parts) if (pos >= p.SrcStart && pos < p.SrcStart + p.SrcLen) { cur = p; break; }
            if (cur == null)
            {
                // freier Platz / Bootbereich / Partitionstabelle
                long next = end;
                foreach (var p in Parts) if (p.SrcStart > pos) next = Math.Min(next, p.SrcStart);
                // Gap bytes are written only below identityLimit and UsableEnd; gap bytes beyond
                // either are skipped, but pos still advances to the next partition.
                long limit = Math.Min(identityLimit, UsableEnd);
                long keepEnd = Math.Min(next, limit);
                if (keepEnd > pos)
                    Emit(write, pos, data, (int)(pos - diskOff), (int)(keepEnd - pos));
                pos = next;
            }
            else
            {
                long segEnd = Math.Min(end, cur.SrcStart + cur.SrcLen);
                int count = (int)(segEnd - pos);
                if (cur.Shrink != null)
                {
                    long baseIdx = pos - diskOff;
                    Part pp = cur;
                    // Offsets passed to the shrinker are relative to the old partition start; its
                    // callback returns a position relative to the new start and an index into this
                    // run, which baseIdx turns back into an index into data.
                    cur.Shrink.Place(pos - cur.SrcStart, count, (dstRel, idx, cnt) =>
                        Emit(write, pp.DstStart + dstRel, data, (int)(baseIdx + idx), cnt));
                }
                else
                {
                    // A partition that only moved is copied at the same relative offset from its
                    // new start.
                    Emit(write, cur.DstStart + (pos - cur.SrcStart), data, (int)(pos - diskOff), count);
                }
                pos = segEnd;
            }
        }
    }

    private void Emit(WriteFn write, long dst, byte[]? data, int idx, int count)
    {
        // The buffer grows to at least 1 MiB; a null source writes zeros instead of copying.
        if (tmp == null || tmp.Length < count) tmp = new byte[Math.Max(count, 1 << 20)];
        if (data == null) Array.Clear(tmp, 0, count);
        else Buffer.BlockCopy(data, idx, tmp, 0, count);
        write(dst, tmp, count);
    }

    // ── Abschluss ───────────────────────────────────────────────────────────

    public void Finish(ReadFn read, WriteFn write)
    {
        foreach (var p in Parts)
        {
            long dstStart = p.DstStart;
            if (p.Shrink != null)
            {
                // The shrinker gets a writer relative to the new partition start plus that start
                // as an LBA.
                p.Shrink.Finish((off, buf, len) => write(dstStart + off, buf, len), dstStart / ss);
            }
            else if (p.Moved)
            {
                // Volume-Bootsektor: versteckte Sektoren nachziehen und ggf. Sicherung
                if (p.Fs == "NTFS" || p.Fs == "FAT32" || p.Fs == "FAT") PatchHiddenSectors(read, write, p);
            }
        }
        // The table is written last, after all volume fixes.
        if (gpt) WriteGpt(write);
        else WriteMbr(write);
    }

    /// <summary>Stimmt die versteckten-Sektoren-Felder (und die FAT32-Sicherung) am
    /// verschobenen Volume-Bootsektor auf die neue Partitionsposition ab.</summary>
    private void PatchHiddenSectors(ReadFn read, WriteFn write, Part p)
    {
        // The hidden-sectors field at boot-sector offset 28 is 32 bits, so the new start LBA is
        // capped at 0xFFFFFFFF.
        uint hidden = (uint)Math.Min(p.DstStart / ss, 0xFFFFFFFFL);
        List<long> boots = new() { p.DstStart };
        byte[] b = new byte[ss];
        read(p.DstStart, b, 0, ss);
        // NTFS keeps its backup boot sector at the sector number stored as total sectors at offset
        // 40.
        if (p.Fs == "NTFS") boots.Add(p.DstStart + BitConverter.ToInt64(b, 40) * ss);
        else if (p.Fs == "FAT32")
        {
            int sectors = BitConverter.ToUInt16(b, 50);
            // FAT32 names its backup boot sector at offset 50; only values from 1 to 31 are
            // accepted.
            if (sectors > 0 && sectors < 32) boots.Add(p.DstStart + (long)sectors * ss);
        }
        foreach (var off in boots)
        {
            // Sectors that would lie past the partition's new end are skipped.
            if (off + ss > p.DstStart + p.DstLen) continue;
            read(off, b, 0, ss);
            // Only sectors ending with the 55 AA signature are patched, so the rest stay as they
            // are.
            if (b[510] != 0x55 || b[511] != 0xAA) continue;
            BitConverter.GetBytes(hidden).CopyTo(b, 28);
            write(off, b, ss);
        }
    }

    private void WriteGpt(WriteFn write)
    {
        long lastLba = target / ss - 1;
        int entSize = BitConverter.ToInt32(gptHeader, 84);
        byte[] ents = (byte[])gptEntries.Clone();
        foreach (var p in Parts)
        {
            int o = p.Entry * entSize;
            // New first and inclusive last LBA are written into the copied entries; the other
            // entry fields stay unchanged.
            BitConverter.GetBytes(p.DstStart / ss).CopyTo(ents, o + 32);
            BitConverter.GetBytes((p.DstStart + p.DstLen) / ss - 1).CopyTo(ents, o + 40);
        }
        int eCount = BitConverter.ToInt32(gptHeader, 80);
        // The entry CRC covers entCount × entSize bytes, not the padding up to a full sector.
        uint eCrc = Crc32.Compute(ents, 0, eCount * entSize);
        int hsz = BitConverter.ToInt32(gptHeader, 12);
        byte[] primary = (byte[])gptHeader.Clone();
        // Primary header: current LBA 1, backup LBA, last usable LBA, entry array at LBA 2 and the
        // entry CRC; the header CRC is computed over the size at offset 12 with its own field
        // zeroed.
        BitConverter.GetBytes(1L).CopyTo(primary, 24);
        BitConverter.GetBytes(lastLba).CopyTo(primary, 32);
        // Last usable LBA lies just before the backup entries: with 1,000,000 sectors and 32 entry
        // sectors, lastLba is 999999, backup entries start at 999967 and the last usable sector is
        // 999966, matching UsableEnd.
        BitConverter.GetBytes(lastLba - EntrySectors - 1).CopyTo(primary, 48);
        BitConverter.GetBytes(2L).CopyTo(primary, 72);
        BitConverter.GetBytes(eCrc).CopyTo(primary, 88);
        BitConverter.GetBytes(0u).CopyTo(primary, 16);
        BitConverter.GetBytes(Crc32.Compute(primary, 0, hsz)).CopyTo(primary, 16);
        // The backup header swaps current and backup LBA, points to the entries stored just before
        // it, and gets its own CRC.
        byte[] backup = (byte[])primary.Clone();
        BitConverter.GetBytes(lastLba).CopyTo(backup, 24);
        BitConverter.GetBytes(1L).CopyTo(backup, 32);
        BitConverter.GetBytes(lastLba - EntrySectors).CopyTo(backup, 72);
        BitConverter.GetBytes(0u).CopyTo(backup, 16);
        BitConverter.GetBytes(Crc32.Compute(backup, 0, hsz)).CopyTo(backup, 16);

        byte[] mbrOut = (byte[])mbr.Clone();
        for (int e = 0; e < 4; e++)
        {
            // Only the protective 0xEE entry is resized to cover the disk, capped at 32 bits.
            if (mbrOut[446 + e * 16 + 4] != 0xEE) continue;
            BitConverter.GetBytes((uint)Math.Min(lastLba, 0xFFFFFFFFL)).CopyTo(mbrOut, 446 + e * 16 + 12);
        }

        write(2L * ss, ents, ents.Length);
        write(1L * ss, primary, ss);
        write((lastLba - EntrySectors) * ss, ents, ents.Length);
        write(lastLba * ss, backup, ss);
        write(0, mbrOut, ss);
    }

    private void WriteMbr(WriteFn write)
    {
        byte[] mbrOut = (byte[])mbr.Clone();
        foreach (var p in Parts)
        {
            int o = 446 + p.Entry * 16;
            // Start and length fit in 32 bits because UsableEnd limits MBR targets to 0xFFFFFFFF
            // sectors.
            BitConverter.GetBytes((uint)(p.DstStart / ss)).CopyTo(mbrOut, o + 8);
            BitConverter.GetBytes((uint)(p.DstLen / ss)).CopyTo(mbrOut, o + 12);
            // Changed entries get FE FF FF as start and end CHS, leaving the LBA fields to hold
            // the geometry.
            if (p.Moved || p.DstLen != p.SrcLen)
            {
                // CHS-Adressen sind wertlos – LBA-Formatmarkierung setzen
                mbrOut[o + 1] = 0xFE; mbrOut[o + 2] = 0xFF; mbrOut[o + 3] = 0xFF;
                mbrOut[o + 5] = 0xFE; mbrOut[o + 6] = 0xFF; mbrOut[o + 7] = 0xFF;
            }
        }
        write(0, mbrOut, ss);
    }
}
