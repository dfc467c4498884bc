/*
 * Provides random-access reads over a stored image, either across the local part files or over an
 * S3 object fetched in ranges. Both classes expose Length and Read(pos, buf, off, count), which
 * fills exactly count bytes or throws EndOfStreamException. Reads are serialized with a lock
 * because the file positions and the block cache hold mutable state.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiskSnap
{
    // Lokales Image aus einer oder mehreren (Split-)Dateien.
    internal sealed class FileRandomSource : IRandomSource
    {
        private readonly List<FileStream> parts = new List<FileStream>();
        /// <summary>
        /// starts[i] is the image offset of part i's first byte, which is the running sum of the
        /// lengths of the earlier parts.
        /// </summary>
        private readonly List<long> starts = new List<long>();
        private long total;

        public FileRandomSource(string path)
        {
            try
            {
                int n = 1;
                while (true)
                {
                    string p = SplitReader.PartName(path, n);
                    if (!File.Exists(p))
                    {
                        break;
                    }
                    FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
                    parts.Add(fs);
                    starts.Add(total);
                    total += fs.Length;
                    n++;
                }
                if (parts.Count == 0)
                {
                    throw new FileNotFoundException("Image nicht gefunden", path);
                }
            }
            catch
            {
                // Streams opened before the failure are closed before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public long Length { get { return total; } }

        public void Read(long pos, byte[] buf, int off, int count)
        {
            // Streams sind nicht parallel nutzbar.
            lock (parts)
            {
                while (count > 0)
                {
                    // Finds the last part whose start is at or before pos by scanning backwards.
                    // With parts of 100 and 50 bytes (starts 0 and 100), reading 20 bytes at
                    // offset 90 takes 10 bytes from part 0 at local offset 90. The loop then
                    // continues at pos 100 with part 1 at local offset 0.
                    int i = starts.Count - 1;
                    while (i > 0 && starts[i] > pos)
                    {
                        i--;
                    }
                    FileStream fs = parts[i];
                    long local = pos - starts[i];
                    // Positions past the end of the last part land here.
                    if (local >= fs.Length)
                    {
                        throw new EndOfStreamException("Image endet zu früh.");
                    }
                    fs.Position = local;
                    int n = fs.Read(buf, off, (int)Math.Min(count, fs.Length - local));
                    if (n <= 0)
                    {
                        throw new EndOfStreamException("Image endet zu früh.");
                    }
                    pos += n;
                    off += n;
                    count -= n;
                }
            }
        }

        public void Dispose()
        {
            foreach (FileStream fs in parts)
            {
                fs.Dispose();
            }
            parts.Clear();
        }
    }

    // Image in S3: blockweise per HTTP-Range holen; die zuletzt gelesenen Blöcke bleiben zwischengespeichert.
    internal sealed class S3RandomSource : IRandomSource
    {
        /// <summary>
        /// Blocks are 4 MiB; with at most 12 blocks cached, up to 48 MiB stay in memory.
        /// </summary>
        private const int BlockSize = 4 << 20;
        private readonly S3Client c;
        private readonly string key;
        private readonly long length;
        private readonly Dictionary<long, byte[]> cache = new Dictionary<long, byte[]>();
        private readonly LinkedList<long> order = new LinkedList<long>();

        public S3RandomSource(S3Client client, string k)
        {
            c = client;
            key = k;
            length = c.Head(key);
            if (length < 0)
            {
                throw new FileNotFoundException("Image im S3-Speicher nicht gefunden: " + key);
            }
        }

        public long Length { get { return length; } }

        public void Read(long pos, byte[] buf, int off, int count)
        {
            // Bounds are checked up front, so the loop never requests a block past the end of the
            // object.
            if (pos < 0 || pos + count > length)
            {
                throw new EndOfStreamException("Image endet zu früh.");
            }
            lock (cache)
            {
                while (count > 0)
                {
                    long blk = pos / BlockSize;
                    byte[] data;
                    if (!cache.TryGetValue(blk, out data))
                    {
                        long from = blk * BlockSize;
                        // The last block is shorter: for a 10 MiB object, block 2 starts at 8 MiB
                        // and holds 2 MiB.
                        data = new byte[(int)Math.Min(BlockSize, length - from)];
                        c.GetRange(key, from, data, 0, data.Length);
                        cache[blk] = data;
                        order.AddLast(blk);
                        // Eviction follows insertion order; a cache hit does not move a block, so
                        // the oldest fetched block goes first even if it was just used.
                        while (order.Count > 12)
                        {
                            cache.Remove(order.First.Value);
                            order.RemoveFirst();
                        }
                    }
                    int local = (int)(pos - blk * BlockSize);
                    int n = Math.Min(count, data.Length - local);
                    Buffer.BlockCopy(data, local, buf, off, n);
                    pos += n;
                    off += n;
                    count -= n;
                }
            }
        }

        public void Dispose()
        {
            cache.Clear();
        }
    }
}
