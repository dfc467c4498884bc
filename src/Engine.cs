/*
 * Writes .dsnap images block by block from a disk, RAID volume or other source, checks them
 * sequentially and converts them into virtual disks. Backup writes a header, one record per 1 MiB
 * block, an optional block-hash section, an index of record offsets and a 16-byte trailer. It then
 * rewrites the header with the final sizes and flags. Progress is shared with callers and updated
 * under its own lock, and Cancel takes effect at the next CheckCancel between blocks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DiskSnap;

/// <summary>Was eine Sicherung schreibt und woher sie liest.</summary>
internal sealed class BackupOptions
{
    public int DiskNumber = -1;             // physische Platte, wenn keine Source gegeben ist
    public IDiskSource Source;              // sonst: Image, Datei oder Ordnerquelle
    public string SourceTitle;
    public string ImagePath, Comment, ImagePassword, ParentPath, ExtraMeta;
    public bool UseVss, VerifyAfter, UsedOnly, ExcludeSwap;
    public int Kind;                        // 1 voll, 2 differentiell, 3 inkrementell (0: einzeln)
    public ImageHeader Result;              // der geschriebene Header
}

/// <summary>Ein Image als virtuelle Platte (vhdx, vhd, vmdk, qcow2, raw) ausschreiben.</summary>
internal sealed class ConvertOptions
{
    public string ImagePath, Format, TargetPath;
}

/// <summary>Die Image-Engine: schreibt, prüft und liest .dsnap-Images.</summary>
internal sealed class Engine
{
    /// <summary>
    /// Every block record starts with this value; Verify rejects a record without it.
    /// </summary>
    public const uint RecordMagic = 0x4B4E4253;
    public const int BlockSize = 1 << 20;           // teilt 2 MiB (Datenbeginn der Dateisicherung)

    /// <summary>Ein Blocksatz des Images; Data ist null bei übersprungenen, Null- und Vorgängerblöcken.</summary>
    public sealed class Chunk
    {
        public long Index;
        public byte Type;
        public uint Crc;
        public int Length;
        public byte[] Payload, Data;
    }

    /// <summary>Fortschritt des laufenden Vorgangs (der Server zeigt ihn an).</summary>
    public sealed class ProgressInfo
    {
        public string Phase = "";
        public long Done, Total, Written;
        public double Elapsed;
        public long Uploaded = -1, UploadTotal = -1;
    }

    public event Action<string> Logged;
    public readonly ProgressInfo Progress = new ProgressInfo();
    Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The field is volatile so that a Cancel from another thread is seen by the running loop.
    /// </summary>
    volatile bool cancel;
    IImageWriter writer;

    public void Log(string line) { Logged?.Invoke(line); }

    public void StartClock() { clock = Stopwatch.StartNew(); }

    public bool CancelRequested => cancel;

    /// <summary>Bricht den laufenden Vorgang beim nächsten Block ab.</summary>
    public void Cancel() { cancel = true; }

    public void CheckCancel()
    {
        if (cancel) throw new OperationCanceledException("Abgebrochen.");
    }

    /// <summary>
    /// Publishes a progress snapshot under the Progress lock. Uploaded comes from the active
    /// writer, and UploadTotal is set only when that writer reports an upload. A final report drops
    /// the writer reference.
    /// </summary>
    public void Report(string phase, long done, long total, long written, bool final)
    {
        lock (Progress)
        {
            Progress.Phase = phase; Progress.Done = done; Progress.Total = total; Progress.Written = written;
            Progress.Elapsed = clock.Elapsed.TotalSeconds;
            var w = writer;
            Progress.Uploaded = w == null ? -1 : w.Uploaded;
            Progress.UploadTotal = w == null || w.Uploaded < 0 ? -1 : w.TotalWritten;
            if (final) writer = null;
        }
    }

    // ---------------------------------------------------------------- Lesen

    /// <summary>Entschlüsselt und entpackt einen Blocksatz und prüft seine CRC-32.</summary>
    public static void Decode(Chunk c, ImageCrypto crypto)
    {
        byte[] data = c.Payload;
        // With encryption, Open returns the plaintext together with the CRC that Backup sealed
        // inside it, because the record head then carries 0.
        if (crypto != null) { data = crypto.Open(c.Index, c.Type, c.Payload, out uint crc); c.Crc = crc; }
        switch (c.Type)
        {
            // Blocks without stored data return before the CRC check.
            case ImageFormat.TypeSkip: case ImageFormat.TypeZero: case ImageFormat.TypeRef: c.Data = null; return;
            case ImageFormat.TypeRaw: c.Data = data; break;
            case ImageFormat.TypeDeflate:
                c.Data = new byte[c.Length];
                using (var z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                    z.ReadExactly(c.Data, 0, c.Length);
                break;
            case ImageFormat.TypeLz4:
                c.Data = new byte[c.Length];
                Lz4.Decompress(data, data.Length, c.Data, c.Length);
                break;
            default: throw new InvalidDataException("Block " + c.Index + ": unbekannter Blocktyp " + c.Type + ".");
        }
        // Length and CRC-32 are compared against the decompressed plaintext. Example: a last block
        // of 512 KiB needs Length 524288 and a CRC over exactly those bytes.
        if (c.Data.Length != c.Length || Crc32.Compute(c.Data, 0, c.Length) != c.Crc)
            throw new InvalidDataException("Block " + c.Index + ": Prüfsumme falsch – das Image ist beschädigt.");
    }

    /// <summary>Leseweg über ein Geräte-Handle: nur ganze, ausgerichtete Sektoren.</summary>
    public static ReadFn DeviceReader(SafeFileHandle h, int sectorSize)
    {
        return delegate (long offset, byte[] buf, int off, int count)
        {
            // Rounds the request out to whole sectors. Example: with 512-byte sectors, offset 1000
            // and count 100 read 512..1536 into a 1024-byte buffer and copy from position 488.
            long start = offset / sectorSize * sectorSize;
            long end = (offset + count + sectorSize - 1) / sectorSize * sectorSize;
            // An aligned request with off 0 reads straight into buf without a copy.
            if (start == offset && end == offset + count && off == 0) { Native.ReadAt(h, offset, buf, count); return; }
            var t = new byte[end - start];
            Native.ReadAt(h, start, t, t.Length);
            Buffer.BlockCopy(t, (int)(offset - start), buf, off, count);
        };
    }

    // ---------------------------------------------------------------- Sichern

    public void Backup(BackupOptions o)
    {
        StartClock();
        cancel = false;
        // Collects the device handles, RAID readers and shadow copies opened for reading; they are
        // disposed in finally.
        var keep = new List<IDisposable>();
        RandomImage parent = null;
        IImageWriter w = null;
        try
        {
            DiskInfo disk = null;
            ReadFn read;
            long size;
            int sectorSize;
            string title = o.SourceTitle;
            if (o.Source != null) { read = o.Source.Read; size = o.Source.Size; sectorSize = o.Source.SectorSize; }
            else
            {
                disk = Disks.EnumerateDisks().Find(d => d.Number == o.DiskNumber)
                    ?? throw new InvalidOperationException("Datenträger " + o.DiskNumber + " nicht gefunden.");
                read = DiskReader(disk, o.UseVss, keep);
                size = disk.Size; sectorSize = disk.SectorSize;
                title ??= disk.Title;
            }
            Log("Quelle: " + title + " (" + Util.Size(size) + ") → " + ImageStore.Display(o.ImagePath));

            // The block count is rounded up: 10.5 MiB gives 11 blocks, the last one 512 KiB.
            long count = (size + BlockSize - 1) / BlockSize;
            // With UsedOnly, unused blocks are written as skip records without being read.
            UsedMap used = o.UsedOnly ? UsedRanges(read, size, sectorSize, o.ExcludeSwap, title) : null;

            var h = new ImageHeader
            {
                SectorSize = sectorSize, DiskSize = size, ChunkSize = BlockSize, ChunkCount = count,
                Flags = ImageFormat.FlagCompressed | (o.UsedOnly ? ImageFormat.FlagUsedOnly : 0), Created = DateTime.Now, Kind = o.Kind, ImageId = Guid.NewGuid()
            };
            // A full or single backup is its own base; a chained one takes the base from its
            // parent below.
            h.BaseId = h.ImageId;
            h.Meta = (disk != null ? ImageHeader.BuildMeta(disk, o.Comment)
                : "computer=" + ImageHeader.Clean(Util.MachineName) + "\n" + (string.IsNullOrEmpty(o.Comment) ? "" : "comment=" + ImageHeader.Clean(o.Comment) + "\n"))
                + (o.ExtraMeta ?? "");
            byte[] parentHashes = null;
            if (o.Kind > 1)
            {
                parent = new RandomImage(o.ParentPath, null);
                var ph = parent.Header;
                // Unchanged blocks are found by comparing block hashes, so the parent must have
                // the same disk size and block size and carry hashes.
                if (ph.DiskSize != size || ph.ChunkSize != BlockSize || !ph.Chained || ph.HashOffset <= 0)
                    throw new InvalidDataException("Die Vorgänger-Sicherung passt nicht (andere Größe oder ohne Blockprüfsummen) – eine Vollsicherung ist nötig.");
                parentHashes = parent.ReadHashes();
                h.ParentId = ph.ImageId;
                // If the parent is a full backup (Kind 1), its own ID becomes the base; otherwise
                // the parent's BaseId is carried on.
                h.BaseId = ph.Kind == 1 ? ph.ImageId : ph.BaseId;
                h.ParentName = ImageStore.FileName(o.ParentPath);
                Log((o.Kind == 2 ? "Differentiell" : "Inkrementell") + " zu " + h.ParentName + ".");
            }
            ImageCrypto crypto = null;
            if (!string.IsNullOrEmpty(o.ImagePassword))
            {
                // Crypto state is created from the password and the header before the header is
                // serialized. It is registered under the image path, which Verify uses in
                // ImageKeys.Require.
                crypto = ImageCrypto.Create(o.ImagePassword, h);
                ImageKeys.Add(o.ImagePath, h, crypto);
            }

            w = ImageStore.Create(o.ImagePath, 0, size);
            lock (Progress) writer = w;
            // This first header lacks the final sizes, hash offset and complete flag;
            // RewriteHeader replaces it at the end.
            w.Write(h.ToBytes(crypto), 0, ImageFormat.HeaderSize);
            long pos = ImageFormat.HeaderSize, dataBytes = 0, readBytes = 0;
            var offsets = new long[count];
            var hashes = h.Chained ? new byte[count * ImageFormat.HashSize] : null;
            byte[] buf = new byte[BlockSize], packed = new byte[BlockSize], head = new byte[21];
            int[] types = new int[ImageFormat.MaxType + 1];
            VolBitmap usedBlocks = used?.ToBitmap();
            for (long i = 0; i < count; i++)
            {
                CheckCancel();
                int len = (int)Math.Min(BlockSize, size - i * BlockSize);
                byte type = ImageFormat.TypeSkip;
                uint crc = 0;
                byte[] payload = null;
                int payloadLen = 0;
                if (usedBlocks == null || usedBlocks.Used(i))
                {
                    read(i * BlockSize, buf, 0, len);
                    readBytes += len;
                    crc = Crc32.Compute(buf, 0, len);
                    bool same = false;
                    if (hashes != null)                       // nur Ketten tragen Blockprüfsummen
                    {
                        var slot = hashes.AsSpan((int)(i * ImageFormat.HashSize), ImageFormat.HashSize);
                        // The block's SHA-256, cut to HashSize bytes, fills its slot. A match with
                        // the parent's slot at the same index marks the block unchanged. Skipped
                        // blocks keep all-zero slots.
                        SHA256.HashData(buf.AsSpan(0, len)).AsSpan(0, ImageFormat.HashSize).CopyTo(slot);
                        same = parentHashes != null && slot.SequenceEqual(parentHashes.AsSpan((int)(i * ImageFormat.HashSize), ImageFormat.HashSize));
                    }
                    // An all-zero block is stored as zero even if it also matches the parent.
                    if (VirtualDisks.IsZero(buf, 0, len)) type = ImageFormat.TypeZero;
                    else if (same) type = ImageFormat.TypeRef;
                    else
                    {
                        dataBytes += len;
                        // Compression gets room for len - 1 bytes. Only a positive result is used;
                        // otherwise the block is stored raw.
                        int n = Lz4.Compress(buf, len, packed, len - 1);
                        if (n > 0) { type = ImageFormat.TypeLz4; payload = packed; payloadLen = n; }
                        else { type = ImageFormat.TypeRaw; payload = buf; payloadLen = len; }
                    }
                }
                types[type]++;
                if (crypto != null)
                {
                    // Sealing moves the CRC into the encrypted payload and changes payloadLen, so
                    // the head is built only afterwards.
                    payload = crypto.Seal(i, type, crc, payload, payloadLen);
                    payloadLen = payload.Length;
                    crc = 0;                                  // steht verschlüsselt im Satz
                }
                // The 21-byte record head holds the magic, the block index at 4, the type at 12,
                // the payload length at 13 and the CRC at 17.
                BitConverter.GetBytes(RecordMagic).CopyTo(head, 0);
                BitConverter.GetBytes(i).CopyTo(head, 4);
                head[12] = type;
                BitConverter.GetBytes(payloadLen).CopyTo(head, 13);
                BitConverter.GetBytes(crc).CopyTo(head, 17);
                w.Write(head, 0, 21);
                if (payloadLen > 0) w.Write(payload, 0, payloadLen);
                offsets[i] = pos;
                pos += 21 + payloadLen;
                // Done is clamped to size on the last, short block.
                Report("Sichern", (i + 1) * (long)BlockSize > size ? size : (i + 1) * BlockSize, size, pos, false);
            }

            if (hashes != null)
            {
                h.HashOffset = pos;
                // The hash table is sealed as a single payload, with HashNonce in place of a block
                // index.
                byte[] sec = crypto == null ? hashes : crypto.Seal(ImageCrypto.HashNonce, 238, Crc32.Compute(hashes, 0, hashes.Length), hashes, hashes.Length);
                pos += WriteSection(w, ImageFormat.HashMagic, count, sec);
            }
            // The index stores an 8-byte record offset per block. The trailer repeats the index
            // start and magic so the index can be found from the end of the file.
            long indexStart = pos;
            var idx = new byte[count * 8];
            for (long i = 0; i < count; i++) BitConverter.GetBytes(offsets[i]).CopyTo(idx, (int)(i * 8));
            pos += WriteSection(w, ImageFormat.IndexMagic, count, idx);
            var trailer = new byte[16];
            BitConverter.GetBytes(indexStart).CopyTo(trailer, 0);
            Encoding.ASCII.GetBytes(ImageFormat.IndexMagic).CopyTo(trailer, 8);
            w.Write(trailer, 0, 16);
            pos += 16;

            // StoredBytes counts every byte written, including the header, sections and trailer.
            h.StoredBytes = pos;
            h.DataBytes = dataBytes;
            h.Flags |= ImageFormat.FlagComplete;
            w.RewriteHeader(h.ToBytes(crypto));
            w.Finish();
            Report("Sichern", size, size, pos, true);
            Log("Gesichert: " + Util.Size(readBytes) + " gelesen, " + Util.Size(pos) + " gespeichert (" + (types[ImageFormat.TypeRaw] + types[ImageFormat.TypeLz4])
                + " Datenblöcke, " + types[ImageFormat.TypeRef] + " unverändert, " + types[ImageFormat.TypeZero] + " leer, " + types[ImageFormat.TypeSkip] + " ungenutzt).");
            o.Result = h;
            if (o.VerifyAfter) Verify(o.ImagePath);
        }
        catch
        {
            // Any failure aborts the writer (ignoring errors from Abort itself) and drops it from
            // progress reporting before rethrowing.
            if (w != null) try { w.Abort(); } catch { }
            lock (Progress) writer = null;
            throw;
        }
        finally
        {
            parent?.Dispose();
            // Disposal errors are swallowed so that the remaining handles are still closed.
            foreach (var k in keep) try { k.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The section head holds the ASCII magic at 0 and the entry count at 8. The return value is
    /// the total bytes written, so callers can advance pos.
    /// </summary>
    static long WriteSection(IImageWriter w, string magic, long count, byte[] body)
    {
        var head = new byte[16];
        Encoding.ASCII.GetBytes(magic).CopyTo(head, 0);
        BitConverter.GetBytes(count).CopyTo(head, 8);
        w.Write(head, 0, 16);
        w.Write(body, 0, body.Length);
        return 16 + body.Length;
    }

    /// <summary>
    /// Belegte Bereiche: ohne Partitionstabelle das ganze Volume, sonst je Partition; Flächen außerhalb
    /// der Partitionen bleiben erhalten.
    /// </summary>
    UsedMap UsedRanges(ReadFn read, long size, int sectorSize, bool excludeSwap, string title)
    {
        var map = new UsedMap(size, BlockSize);
        var ctx = new AnalyzeContext { Log = Log };
        var parts = PartitionTable.Parse(read, size, sectorSize, out string style);
        // RAW means there is no partition table: the whole source is one file system, and it is
        // kept entirely when no analyzer recognizes it.
        if (style == "RAW")
        {
            if (!FileSystems.Analyze(read, size, map.Mark, ctx, title)) map.Mark(0, size);
        }
        else
        {
            long covered = 0;
            int number = 0;
            foreach (var p in parts)
            {
                if (p.IsContainer) continue;
                // Space before each partition that is not yet covered, such as the partition
                // table, is kept. covered holds the furthest end seen, so overlapping partitions
                // leave no gap. Example: partitions spanning 1–101 MiB and 101–201 MiB keep 0–1
                // MiB and everything past 201 MiB.
                if (p.Offset > covered) map.Mark(covered, p.Offset - covered);
                covered = Math.Max(covered, p.Offset + p.Length);
                // start is copied in each iteration so the closures capture this partition's
                // offset.
                long start = p.Offset;
                ReadFn sub = (off, b, o, c) => read(start + off, b, o, c);
                string name = FileSystems.PartitionName(p, number++);
                // Unless swap is to be left out, a swap partition is kept whole without analysis.
                // With excludeSwap it goes through Analyze like any other partition.
                if (!excludeSwap && FileSystems.Detect(sub) == "Linux-Swap") { map.Mark(start, p.Length); continue; }
                // Analyzer offsets are relative to the partition and are shifted by start. A
                // partition that is not recognized is kept whole.
                if (!FileSystems.Analyze(sub, p.Length, (off, len) => map.Mark(start + off, len), ctx, name))
                    map.Mark(start, p.Length);
            }
            if (covered < size) map.Mark(covered, size - covered);
        }
        Log("Zu sichern: " + Util.Size(map.UsedBytes) + " von " + Util.Size(size) + ".");
        return map;
    }

    /// <summary>
    /// Liest eine physische Platte; mit VSS kommt jedes eingehängte Volume der Platte aus seiner
    /// Schattenkopie, wie WindowsFiles.ReadBase es für Ordner tut.
    /// </summary>
    ReadFn DiskReader(DiskInfo disk, bool vss, List<IDisposable> keep)
    {
        ReadFn direct;
        if (disk.Raid != null) { var raid = disk.Raid.Open(false); keep.Add(raid); direct = raid.Read; }     // Intel-RAID: über die Mitglieder
        else { var h = Native.Open(disk.Path, false); keep.Add(h); direct = DeviceReader(h, disk.SectorSize); }
        // Without VSS the whole disk is read directly.
        if (!vss) return direct;
        var areas = new List<(long Start, long Length, ReadFn Read)>();
        foreach (var (volume, start, length) in Disks.VolumesOn(disk.Number))
        {
            var shadow = ShadowCopy.TryCreate(volume, out string why);
            // A volume whose shadow copy cannot be created or opened is read from the live disk
            // instead.
            var sh = shadow == null ? null : Native.TryOpen(shadow.DevicePath, Native.GENERIC_READ);
            if (sh == null)
            {
                shadow?.Dispose();
                Log("Keine Schattenkopie von " + volume + " möglich (" + why + ") – lese direkt.");
                continue;
            }
            // The handle is added before the shadow copy, so Backup's finally closes it before
            // disposing the copy.
            keep.Add(sh); keep.Add(shadow);
            Log("Schattenkopie von " + volume + " angelegt.");
            areas.Add((start, length, DeviceReader(sh, disk.SectorSize)));
        }
        // Dispatches each read by offset. Inside a shadowed volume it reads from the shadow device
        // at the volume-relative offset; outside, it stops at the next volume start. Example: with
        // a volume at 1 MiB, reading 8192 bytes at 1 MiB − 4096 takes 4096 bytes directly, then
        // 4096 from the shadow at offset 0.
        return delegate (long offset, byte[] buf, int off, int count)
        {
            while (count > 0)
            {
                int n = count;
                ReadFn r = direct;
                long at = offset;
                foreach (var a in areas)
                    if (offset >= a.Start && offset < a.Start + a.Length) { r = a.Read; at = offset - a.Start; n = (int)Math.Min(n, a.Start + a.Length - offset); break; }
                    else if (a.Start > offset) n = (int)Math.Min(n, a.Start - offset);
                r(at, buf, off, n);
                offset += n; off += n; count -= n;
            }
        };
    }

    /// <summary>Liest ein Image von vorn bis hinten und prüft jeden Blocksatz.</summary>
    public void Verify(string path)
    {
        Log("Prüfe " + ImageStore.FileName(path) + " …");
        using var s = ImageStore.OpenSequential(path);
        var first = new byte[ImageFormat.HeaderSize];
        s.ReadExactly(first, 0, first.Length);
        var h = ImageHeader.Parse(first);
        // An encrypted image needs the key registered for this path.
        ImageCrypto crypto = h.Encrypted ? ImageKeys.Require(path, h) : null;
        var head = new byte[21];
        for (long i = 0; i < h.ChunkCount; i++)
        {
            CheckCancel();
            s.ReadExactly(head, 0, 21);
            int len = BitConverter.ToInt32(head, 13);
            // Each record must carry the magic and the expected index. Its payload length is
            // bounded by two blocks plus 64 bytes before the buffer is allocated.
            if (BitConverter.ToUInt32(head, 0) != RecordMagic || BitConverter.ToInt64(head, 4) != i || len < 0 || len > 2 * BlockSize + 64)
                throw new InvalidDataException("Prüfung fehlgeschlagen: Image beschädigt bei Block " + i + ".");
            var c = new Chunk { Index = i, Type = head[12], Crc = BitConverter.ToUInt32(head, 17), Payload = new byte[len],
                Length = (int)Math.Min(h.ChunkSize, h.DiskSize - i * (long)h.ChunkSize) };
            s.ReadExactly(c.Payload, 0, len);
            // Decode errors get a verify prefix; other exception types pass through unchanged.
            try { Decode(c, crypto); }
            catch (InvalidDataException e) { throw new InvalidDataException("Prüfung fehlgeschlagen: " + e.Message, e); }
            Report("Prüfen", Math.Min(h.DiskSize, (i + 1) * (long)h.ChunkSize), h.DiskSize, s.Position, false);
        }
        Log("Prüfung bestanden: " + h.ChunkCount + " Blöcke in Ordnung.");
    }

    // ---------------------------------------------------------------- Umwandeln

    /// <summary>Schreibt ein Image als virtuelle Platte aus; leere Bereiche bleiben ungeschrieben.</summary>
    public void Convert(ConvertOptions o)
    {
        StartClock();
        using var src = VirtualDisks.Open(o.ImagePath);
        // The target gets the source's size and sector size, and only nonzero 1 MiB blocks are
        // written to it.
        var w = VirtualDisks.Create(o.Format, o.TargetPath, src.Size, src.SectorSize);
        try
        {
            var buf = new byte[BlockSize];
            for (long at = 0; at < src.Size; at += BlockSize)
            {
                CheckCancel();
                int n = (int)Math.Min(BlockSize, src.Size - at);
                src.Read(at, buf, 0, n);
                if (!VirtualDisks.IsZero(buf, 0, n)) w.Write(at, buf, 0, n);
                Report("Umwandeln", at + n, src.Size, 0, false);
            }
            w.Finish();
        }
        catch { w.Abort(); throw; }
        finally { w.Dispose(); }
        Report("Umwandeln", src.Size, src.Size, 0, true);
        Log("Geschrieben: " + o.TargetPath + " (" + o.Format + ").");
    }
}
