/*
 * Opens a finished image file for reading at arbitrary disk offsets. The constructor parses the
 * header, fetches the cached key for encrypted images and checks the chunk count against the file
 * size. It then builds the table of record positions, from the trailing index or by scanning every
 * record, and for chained backups opens the parent image recursively. ReadDisk splits a byte range
 * into chunks and reads each through a small FIFO cache, resolving reference chunks in the parent.
 * Reads on one instance are serialised by a single lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap
{
    // ============ wahlfreier Zugriff auf eine (ggf. verschlüsselte) Imagedatei ==========
    // Eine vollständige Kopie der Offsets liegt im Index am Dateiende; fehlt er, wird die
    // Datei einmal durchgelaufen.
    internal class RandomImage : IDisposable
    {
        public ImageHeader Header;
        /// <summary>
        /// Owned by this instance and disposed with it.
        /// </summary>
        public RandomImage Parent;                 // Vorgänger bei differenziellen Sicherungen
        public readonly string Path;
        private IRandomSource src;                 // lokale Datei oder S3-Objekt
        /// <summary>
        /// records[i] is the file offset of chunk i's 21-byte record head.
        /// </summary>
        private long[] records;
        private ImageCrypto crypto;                 // gesetzt, wenn Header.Encrypted = true
        /// <summary>
        /// Eviction is first-in first-out: a cache hit does not move a chunk back in the queue.
        /// </summary>
        private const int CacheBlocks = 24;
        private readonly System.Collections.Generic.Dictionary<long, byte[]> cache =
            new System.Collections.Generic.Dictionary<long, byte[]>();
        private readonly System.Collections.Generic.Queue<long> cacheOrder = new System.Collections.Generic.Queue<long>();
        /// <summary>
        /// Guards the source, the cache and the record reads. ReadDisk holds it while GetChunk
        /// calls GetResolved, which takes it again; C# locks allow the same thread to re-enter.
        /// </summary>
        private readonly object sync = new object();

        public RandomImage(string path, Action<string> status)
        {
            Path = path;
            // Any failure disposes whatever was opened so far, parent included, before the
            // exception is rethrown.
            try
            {
                src = ImageStore.OpenRandom(path);
                byte[] first = new byte[ImageFormat.HeaderSize];
                src.Read(0, first, 0, first.Length);
                Header = ImageHeader.Parse(first);
                // An incomplete image is rejected before a key is looked up.
                if (!Header.Complete) throw new InvalidDataException("Das Image ist unvollständig.");
                // The key must already be in ImageKeys, for example through UnlockChain; otherwise
                // this throws.
                if (Header.Encrypted) crypto = ImageKeys.Require(path, Header);
                // Runs before the index is built, so the sizes of the records array and of the
                // index are bounded by the file size.
                CheckLayout();
                // The trailing index is tried first; the full scan runs only when it is missing or
                // inconsistent.
                if (!LoadIndex()) ScanIndex(status);
                if (Header.Chained && Header.ParentId != Guid.Empty)
                {
                    string parentPath = ImageStore.Sibling(path, Header.ParentName);
                    if (status != null) status("Öffne Vorgänger " + Header.ParentName + " …");
                    // The recursion opens the whole chain. Only a missing parent file gets the
                    // friendlier message; other errors pass through unchanged.
                    try { Parent = new RandomImage(parentPath, status); }
                    catch (FileNotFoundException)
                    {
                        throw new FileNotFoundException("Die Vorgänger-Sicherung „" + Header.ParentName +
                            "“ fehlt – ohne sie ist diese Sicherung nicht lesbar.");
                    }
                    // The parent is matched by GUID, so a different file with the expected name is
                    // refused.
                    if (Parent.Header.ImageId != Header.ParentId)
                        throw new InvalidDataException("„" + Header.ParentName + "“ ist nicht die passende " +
                            "Vorgänger-Sicherung (andere Kette).");
                }
            }
            catch { Dispose(); throw; }
        }

        // --- RandomAccess-ähnlicher Zugriff auf ein Bytefenster ----------------------------
        private void ReadFile(long pos, byte[] buf, int off, int count) { src.Read(pos, buf, off, count); }

        // jeder Block belegt mindestens seinen 21-Byte-Satzkopf hinter dem Header
        private void CheckLayout()
        {
            // Every chunk needs at least its 21-byte record head. Example: a file 2100 bytes
            // longer than the header allows at most 100 chunks.
            long avail = Math.Max(0, src.Length - ImageFormat.HeaderSize);
            if (Header.ChunkSize <= 0 || Header.ChunkCount < 0 || Header.ChunkCount > avail / 21)
                throw new InvalidDataException("Image-Header ist beschädigt (Blockanzahl).");
        }

        /// <summary>
        /// The last 16 bytes hold the index start offset and the magic. The index itself begins
        /// with the magic and the chunk count, followed by one 8-byte offset per chunk. Any
        /// mismatch returns false, so the caller falls back to scanning.
        /// </summary>
        private bool LoadIndex()
        {
            long len = src.Length;
            // A file this short cannot hold an index behind the header.
            if (len < ImageFormat.HeaderSize + 48) return false;
            byte[] tail = new byte[16];
            ReadFile(len - 16, tail, 0, 16);
            if (Encoding.ASCII.GetString(tail, 8, 8) != ImageFormat.IndexMagic) return false;
            long idxStart = BitConverter.ToInt64(tail, 0);
            if (idxStart < ImageFormat.HeaderSize || idxStart > len - 32) return false;
            byte[] hdr = new byte[16];
            ReadFile(idxStart, hdr, 0, 16);
            long count = BitConverter.ToInt64(hdr, 8);
            if (Encoding.ASCII.GetString(hdr, 0, 8) != ImageFormat.IndexMagic || count != Header.ChunkCount) return false;
            // The count must fit in the bytes between the index entries and the trailer, and the
            // byte array must stay within int range.
            if (count > (len - 32 - idxStart) / 8 || count > int.MaxValue / 8) return false;
            byte[] raw = new byte[count * 8];
            ReadFile(idxStart + 16, raw, 0, raw.Length);
            long[] loaded = new long[count];
            for (long i = 0; i < count; i++)
            {
                long r = BitConverter.ToInt64(raw, (int)(i * 8));
                // Each offset must lie behind the header and leave room for a full record head
                // before the end of the file.
                if (r < ImageFormat.HeaderSize || r > len - 21) return false;
                loaded[i] = r;
            }
            records = loaded;
            return true;
        }

        private void ScanIndex(Action<string> status)
        {
            // Walks the records in order from the end of the header. Each record must carry the
            // record magic, its own index at byte 4 and a non-negative payload length at byte 13.
            // The next record starts at p + 21 + length.
            records = new long[Header.ChunkCount];
            long p = ImageFormat.HeaderSize;
            byte[] rec = new byte[21];
            for (long i = 0; i < Header.ChunkCount; i++)
            {
                records[i] = p;
                ReadFile(p, rec, 0, rec.Length);
                if (BitConverter.ToUInt32(rec, 0) != Engine.RecordMagic || BitConverter.ToInt64(rec, 4) != i ||
                    BitConverter.ToInt32(rec, 13) < 0)
                    throw new InvalidDataException("Image beschädigt bei Block " + i + ".");
                p += 21 + BitConverter.ToInt32(rec, 13);
                // Progress is reported every 4096 chunks.
                if (status != null && (i & 0xFFF) == 0)
                    status("Lese Blockverzeichnis … " + (i * 100 / Header.ChunkCount) + " %");
            }
        }

        // Block lesen, Referenzblöcke (Typ 4) im Vorgängerimage auflösen, Prüfung
        public Engine.Chunk GetResolved(long idx)
        {
            // A reference chunk takes its type and data from the parent, recursively, so
            // references that span several images resolve down to real data. The index, CRC and
            // length stay those of this image's record. Parent.GetResolved takes the parent's own
            // lock.
            lock (sync)
            {
                Engine.Chunk c = ReadChunk(idx);
                if (c.Type == ImageFormat.TypeRef)
                {
                    if (Parent == null) throw new InvalidDataException(
                        "Block " + idx + " verweist auf eine fehlende Vorgänger-Sicherung.");
                    Engine.Chunk p = Parent.GetResolved(idx);
                    c.Type = p.Type;
                    c.Data = p.Data;
                }
                return c;
            }
        }

        private Engine.Chunk ReadChunk(long idx)
        {
            if (idx < 0 || idx >= records.Length)
                throw new InvalidDataException("Block " + idx + " liegt außerhalb des Images.");
            byte[] rec = new byte[21];
            ReadFile(records[idx], rec, 0, rec.Length);
            // Record head: type at byte 12, payload length at 13, CRC at 17. The length must not
            // reach past the end of the file.
            int payloadLen = BitConverter.ToInt32(rec, 13);
            if (payloadLen < 0 || payloadLen > src.Length - records[idx] - 21)
                throw new InvalidDataException("Image beschädigt bei Block " + idx + ".");
            Engine.Chunk c = new Engine.Chunk();
            c.Index = idx; c.Type = rec[12];
            c.Crc = BitConverter.ToUInt32(rec, 17);
            // The last chunk can be shorter than ChunkSize. Example: ChunkSize 1 MiB and disk size
            // 2.5 MiB give idx 2 a length of 0.5 MiB.
            c.Length = (int)Math.Min(Header.ChunkSize, Header.DiskSize - idx * (long)Header.ChunkSize);
            c.Payload = new byte[payloadLen];
            if (c.Payload.Length > 0) ReadFile(records[idx] + 21, c.Payload, 0, c.Payload.Length);
            // crypto is null for unencrypted images.
            Engine.Decode(c, crypto);
            return c;
        }

        private byte[] GetChunk(long idx)
        {
            byte[] d;
            // Cached arrays are returned as they are, not copied; ReadDisk copies out of them and
            // never writes into them.
            if (cache.TryGetValue(idx, out d)) return d;
            d = GetResolved(idx).Data;
            cache[idx] = d; cacheOrder.Enqueue(idx);
            while (cacheOrder.Count > CacheBlocks) cache.Remove(cacheOrder.Dequeue());
            return d;
        }

        public void ReadDisk(long offset, byte[] buf, int off, int count)
        {
            lock (sync)
            {
                while (count > 0)
                {
                    // Example: ChunkSize 65536, offset 70000, count 100000 → idx 1, inBlock 4464,
                    // n 61072; the next pass reads idx 2 from 0 for the remaining 38928 bytes.
                    long idx = offset / Header.ChunkSize;
                    int inBlock = (int)(offset % Header.ChunkSize);
                    int n = Math.Min(count, Header.ChunkSize - inBlock);
                    // Offsets past the last chunk, and chunks whose data is null, read as zeros.
                    byte[] d = idx < Header.ChunkCount ? GetChunk(idx) : null;
                    if (d == null) Array.Clear(buf, off, n);
                    else Buffer.BlockCopy(d, inBlock, buf, off, n);
                    offset += n; off += n; count -= n;
                }
            }
        }

        // Blockprüfsummen der differenziellen Sicherung (Herkunft der einzelnen Blöcke)
        public byte[] ReadHashes()
        {
            if (!Header.Chained || Header.HashOffset <= 0)
                throw new InvalidDataException("Die Sicherung enthält keine Blockprüfsummen.");
            byte[] head = new byte[16];
            ReadFile(Header.HashOffset, head, 0, 16);
            if (Encoding.ASCII.GetString(head, 0, 8) != ImageFormat.HashMagic || BitConverter.ToInt64(head, 8) != Header.ChunkCount)
                throw new InvalidDataException("Blockprüfsummen der Sicherung sind beschädigt.");
            // Bounds the count so that 4 + rawLen + TagSize still fits in an int and the hash list
            // fits within the file after its 16-byte head.
            if (Header.ChunkCount < 0 || Header.ChunkCount > (int.MaxValue - 4 - ImageCrypto.TagSize) / ImageFormat.HashSize ||
                Header.ChunkCount * ImageFormat.HashSize > src.Length - Header.HashOffset - 16)
                throw new InvalidDataException("Blockprüfsummen der Sicherung sind beschädigt.");
            int rawLen = (int)(Header.ChunkCount * ImageFormat.HashSize);
            if (crypto == null)
            {
                byte[] data = new byte[rawLen];
                ReadFile(Header.HashOffset + 16, data, 0, rawLen);
                return data;
            }
            // An encrypted hash list is stored as one sealed block: 4 CRC bytes, the hashes and
            // the tag, opened under HashNonce. The CRC it carries is discarded.
            byte[] sealed_ = new byte[4 + rawLen + ImageCrypto.TagSize];
            ReadFile(Header.HashOffset + 16, sealed_, 0, sealed_.Length);
            return crypto.Open(ImageCrypto.HashNonce, 238, sealed_, out _);
        }

        /// <summary>
        /// The parent is disposed first, and both fields are set to null, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose() { if (Parent != null) { Parent.Dispose(); Parent = null; } if (src != null) { src.Dispose(); src = null; } }
    }
}
