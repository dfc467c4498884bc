/*
 * Moves images to and from S3. S3SeqSource streams an object from start to end and reopens the
 * request at the current offset after connection errors. S3Writer uploads an image as a multipart
 * upload: it keeps the first FirstPart bytes in memory and sends every later full buffer as parts
 * 2, 3 and so on, using background tasks with at most MaxParallel running at once. Errors from
 * those tasks are stored and rethrown on the next Write, Flush or Finish. Finish waits for all
 * parts, then uploads the retained first buffer as part 1, so RewriteHeader can change the header
 * until then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace DiskSnap
{
    // Liest ein Image aus S3 am Stück; bei abgebrochener Verbindung wird ab der aktuellen Stelle neu angefordert.
    internal sealed class S3SeqSource : ISeqSource
    {
        private readonly S3Client c;
        private readonly string key;
        private readonly long length;
        /// <summary>
        /// The open response and its stream; both are null before the first read and after every
        /// Close, which makes the next read reopen at pos.
        /// </summary>
        private HttpWebResponse resp;
        private Stream stream;
        private long pos;

        public S3SeqSource(S3Client client, string k)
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
        public long Position { get { return pos; } }

        public void ReadExactly(byte[] buf, int off, int count)
        {
            // Counts consecutive failures; a successful read resets it, so only six failures in a
            // row escape.
            int retries = 0;
            while (count > 0)
            {
                // A read that needs bytes past the object's length fails at once instead of
                // requesting an empty range.
                if (pos >= length)
                {
                    throw new EndOfStreamException("Image ist unvollständig (Datei endet zu früh).");
                }
                try
                {
                    if (stream == null)
                    {
                        resp = c.OpenFrom(key, pos);
                        stream = resp.GetResponseStream();
                    }
                    int n = stream.Read(buf, off, count);
                    if (n <= 0)
                    {
                        // An early end of the response body becomes an IOException so that it
                        // takes the same reconnect path.
                        throw new IOException("Verbindung beendet.");
                    }
                    pos += n;
                    off += n;
                    count -= n;
                    retries = 0;
                }
                catch (Exception ex) when (ex is IOException || ex is WebException)
                {
                    Close();
                    retries++;
                    if (retries > 5)
                    {
                        throw;
                    }
                    // The wait grows linearly: 1, 2, 3, 4 and 5 seconds before the second through
                    // sixth attempts.
                    Thread.Sleep(1000 * retries);
                }
            }
        }

        private void Close()
        {
            // Errors while closing are ignored because the connection is being discarded.
            try
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            catch { }
            try
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }
            catch { }
            stream = null;
            resp = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    // Schreibt ein Image als mehrteiliges Hochladen nach S3. Der erste Teil bleibt im Speicher, damit der Header
    // am Ende noch umgeschrieben werden kann; er wird zuletzt hochgeladen.
    internal sealed class S3Writer : IImageWriter
    {
        private readonly S3Client c;
        private readonly string key;
        private int partSize;
        private string uploadId;
        private byte[] first;
        private byte[] current;
        /// <summary>
        /// Fill levels of first and current; total counts every byte accepted so far.
        /// </summary>
        private int firstLen;
        private int curLen;
        private long total;
        private Exception failure;
        private bool done;
        private long uploaded;
        private long uploadedAtLog;
        private double lastLog;
        /// <summary>
        /// Part 1 is reserved for the first buffer, so streamed parts start at 2.
        /// </summary>
        private int nextPart = 2;
        /// <summary>
        /// Maps part number to ETag; the sorted order is what CompleteMultipart receives.
        /// </summary>
        private readonly SortedDictionary<int, string> etags = new SortedDictionary<int, string>();
        private readonly List<Task> running = new List<Task>();
        private readonly Stopwatch upClock = Stopwatch.StartNew();
        /// <summary>
        /// Bytes sent so far for each part still uploading, which Uploaded adds for progress.
        /// </summary>
        private readonly Dictionary<int, long> inflight = new Dictionary<int, long>();

        public S3Writer(S3Client client, string k, long sizeHint)
        {
            c = client;
            key = k;
            first = new byte[FirstPart];
            partSize = PartSize(2);
            S3Client.Log("S3: Hochladen in Teilen ab " + Util.Size(FirstPart) + " (bei sehr großen Images wachsend), bis zu " + MaxParallel + " gleichzeitig.");
        }

        private static int FirstPart
        {
            get
            {
                return Util.LowMemory ? 8 << 20 : 16 << 20;
            }
        }

        // Ab je 1000 Teilen verdoppelt sich die Teilgröße, höchstens bis 1 GB.
        private static int PartSize(int part)
        {
            // Parts 2–1001 use FirstPart, parts 1002–2001 use twice that, and so on, with the
            // shift stopping at 6. With a 16 MiB first part, part 2500 gets 16 MiB << 2 = 64 MiB,
            // and parts from 6002 onward get 1 GiB; with 8 MiB the cap is 512 MiB. The growth
            // keeps very large images within the 10,000 parts S3 allows.
            return (int)Math.Min(1L << 30, (long)FirstPart << Math.Min(6, Math.Max(0, part - 2) / 1000));
        }

        private static int MaxParallel
        {
            get
            {
                return Util.LowMemory ? 2 : 3;
            }
        }

        public long TotalWritten { get { return total; } }
        public int PartCount { get { return 1; } }

        public long Uploaded
        {
            get
            {
                // Bytes of completed parts plus the bytes already sent for parts still uploading.
                long sum = Interlocked.Read(ref uploaded);
                lock (inflight)
                {
                    foreach (long sent in inflight.Values)
                    {
                        sum += sent;
                    }
                }
                return sum;
            }
        }

        private T Track<T>(int part, Func<T> upload, long len)
        {
            // The progress callback is a static on S3Client; it records this part's sent bytes in
            // inflight and is cleared in the finally block.
            S3Client.SendProgress = sent =>
            {
                lock (inflight)
                {
                    inflight[part] = sent;
                }
            };
            try
            {
                T result = upload();
                // Bytes are counted only once the upload returns; on an exception, the in-flight
                // entry is dropped and nothing is added.
                Interlocked.Add(ref uploaded, len);
                return result;
            }
            finally
            {
                S3Client.SendProgress = null;
                lock (inflight)
                {
                    inflight.Remove(part);
                }
            }
        }

        public void Write(byte[] buf, int off, int count)
        {
            ThrowIfFailed();
            while (count > 0)
            {
                // The first FirstPart bytes go to the retained buffer; part buffers are allocated
                // only after it is full.
                if (firstLen < first.Length)
                {
                    int n = Math.Min(count, first.Length - firstLen);
                    Buffer.BlockCopy(buf, off, first, firstLen, n);
                    firstLen += n;
                    off += n;
                    count -= n;
                    total += n;
                }
                else
                {
                    if (current == null)
                    {
                        // Allocated lazily, with the size for the part number about to be used.
                        current = new byte[partSize];
                        curLen = 0;
                    }
                    int n = Math.Min(count, current.Length - curLen);
                    Buffer.BlockCopy(buf, off, current, curLen, n);
                    curLen += n;
                    off += n;
                    count -= n;
                    total += n;
                    if (curLen == current.Length)
                    {
                        Flush();
                    }
                }
            }
        }

        private void Flush()
        {
            if (current == null || curLen == 0)
            {
                return;
            }
            // The multipart upload starts only when a second part exists; smaller images never
            // start one.
            if (uploadId == null)
            {
                uploadId = c.StartMultipart(key);
            }
            double now = upClock.Elapsed.TotalSeconds;
            // Logs at most once a minute, and the first pass only sets the baseline. For example,
            // 600 MiB uploaded over 60 s is logged as 10 MiB/s.
            if (now - lastLog >= 60)
            {
                long up = Interlocked.Read(ref uploaded);
                if (lastLog > 0)
                {
                    S3Client.Log("S3: " + Util.Size(up) + " hochgeladen, zuletzt " + Util.Size((long)((up - uploadedAtLog) / (now - lastLog))) + "/s.");
                }
                lastLog = now;
                uploadedAtLog = up;
            }
            // Warten, bis ein Platz für einen weiteren gleichzeitigen Teil frei ist:
            while (true)
            {
                // At most MaxParallel uploads run at once, so buffered memory stays near FirstPart
                // plus that many parts plus the one being filled.
                lock (running)
                {
                    running.RemoveAll(t => t.IsCompleted);
                    if (running.Count < MaxParallel)
                    {
                        break;
                    }
                }
                if (S3Client.Cancelled())
                {
                    throw new OperationCanceledException("Vom Benutzer abgebrochen.");
                }
                Thread.Sleep(20);
            }
            // A background failure found while waiting stops the write here, before another part
            // is started.
            ThrowIfFailed();
            byte[] data = current;
            int len = curLen;
            int part = nextPart++;
            if (part > 10000)
            {
                throw new IOException("Das Image ist zu groß für das Hochladen in Teilen (mehr als 10.000 Teile).");
            }
            // The buffer is handed to the task and not reused; the next Write allocates a fresh
            // buffer sized for the next part.
            current = null;
            curLen = 0;
            partSize = PartSize(nextPart);
            Task task = Task.Factory.StartNew(() =>
            {
                try
                {
                    string etag = Track(part, () => c.UploadPart(key, uploadId, part, data, len), len);
                    lock (etags)
                    {
                        etags[part] = etag;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // Failures are only recorded here; the writing thread sees them through
                    // ThrowIfFailed.
                    failure = ex;
                }
                catch (Exception ex)
                {
                    failure = new IOException("Teil " + part + " (" + Util.Size(len) + ") ließ sich auch nach mehreren Versuchen nicht hochladen: " + ex.Message, ex);
                }
            }, TaskCreationOptions.LongRunning);
            lock (running)
            {
                running.Add(task);
            }
        }

        private void ThrowIfFailed()
        {
            if (failure == null)
            {
                return;
            }
            // A failure caused by cancelling is reported as a cancellation, not as an upload
            // error.
            if (failure is OperationCanceledException || S3Client.Cancelled())
            {
                throw new OperationCanceledException("Vom Benutzer abgebrochen.");
            }
            throw new IOException("S3-Upload fehlgeschlagen: " + failure.Message, failure);
        }

        public void RewriteHeader(byte[] header)
        {
            // This works only because part 1 is uploaded last; the header must fit inside the
            // first buffer.
            Buffer.BlockCopy(header, 0, first, 0, header.Length);
        }

        public void Finish()
        {
            // Repeated calls after a success do nothing.
            if (done)
            {
                return;
            }
            // Passt alles in den ersten Teil, genügt ein einfaches Hochladen:
            if (uploadId == null && current == null)
            {
                Track(1, () =>
                {
                    c.Put(key, first, 0, firstLen);
                    return true;
                }, firstLen);
                done = true;
                return;
            }
            // Sends the partly filled last buffer, if any; when only the first buffer had been
            // full before, this is also what starts the multipart upload.
            Flush();
            Task[] pending;
            lock (running)
            {
                pending = running.ToArray();
            }
            // Every part must finish before part 1 is sent and the upload completed, and a failure
            // in any part surfaces in ThrowIfFailed.
            Task.WaitAll(pending);
            ThrowIfFailed();
            etags[1] = Track(1, () => c.UploadPart(key, uploadId, 1, first, firstLen), firstLen);
            c.CompleteMultipart(key, uploadId, etags);
            done = true;
        }

        public void Abort()
        {
            // Abort never throws; every error is swallowed.
            try
            {
                Task[] pending;
                lock (running)
                {
                    pending = running.ToArray();
                }
                try
                {
                    Task.WaitAll(pending);
                }
                catch { }
                if (uploadId != null)
                {
                    c.AbortMultipart(key, uploadId);
                }
                // An upload that already completed is undone by deleting the object.
                if (done)
                {
                    S3Client.Cleanup(() => c.Delete(key));
                }
            }
            catch { }
        }

        public void Dispose()
        {
            first = null;
            current = null;
        }
    }
}
