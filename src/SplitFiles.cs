/*
 * Writes and reads an image that may be stored as several part files: the first part under the
 * base name, and further parts as base.002, base.003 and so on, named by SplitReader.PartName.
 * SplitWriter starts a new part whenever the current one reaches the size limit. SplitReader
 * measures all consecutive parts when constructed and reads them back as one stream. For both
 * classes, a part number with no file ends the sequence, so any parts after a gap are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DiskSnap
{
    // Schreibt das Image in Teilen, die einzeln auf Datenträgern mit begrenzter Dateigröße
    // (z.B. FAT32-Massenspeicher) passen. Der erste Teil trägt den Basisnamen, die weiteren heißen Basisname.002, .003, …
    internal class SplitWriter : IImageWriter
    {
        private readonly string basePath;
        private readonly long partSize;
        private readonly List<string> parts = new List<string>();
        private FileStream current;
        private long posInPart;
        public long TotalWritten;

        public SplitWriter(string path, long maxPartSize)
        {
            basePath = path;
            // Zero or a negative limit means no splitting.
            partSize = maxPartSize <= 0 ? long.MaxValue : maxPartSize;
            // Vorhandene Teile mit derselben Kennung aufräumen, damit der Reader nicht irgendwann auf eine alte stößt:
            for (int i = 2; i < 10000; i++)
            {
                // Starts at 2; the base file itself is overwritten by FileMode.Create in OpenNext.
                string p = SplitReader.PartName(path, i);
                if (!File.Exists(p))
                {
                    break;
                }
                File.Delete(p);
            }
            OpenNext();
        }

        public List<string> Parts
        {
            get
            {
                return parts;
            }
        }
        public int PartCount
        {
            get
            {
                return parts.Count;
            }
        }
        /// <summary>
        /// Returns -1 because nothing is uploaded.
        /// </summary>
        public long Uploaded { get { return -1; } }
        long IImageWriter.TotalWritten { get { return TotalWritten; } }

        public void Finish()
        {
            Dispose();
        }
        public void Abort()
        {
            Dispose();
            // Deletes every part this writer created, including the base file, and ignores errors
            // on single files.
            foreach (string p in parts)
            {
                try
                {
                    File.Delete(p);
                }
                catch { }
            }
        }

        private void OpenNext()
        {
            if (current != null)
            {
                // Flush(true) writes the finished part through to disk before it is closed.
                current.Flush(true);
                current.Dispose();
            }
            // parts.Count + 1 is the number of the part being opened, so the first call creates
            // the base file.
            string name = SplitReader.PartName(basePath, parts.Count + 1);
            current = new FileStream(name, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
            parts.Add(name);
            posInPart = 0;
        }

        public void Write(byte[] buf, int off, int count)
        {
            while (count > 0)
            {
                // A new part is opened only when more data arrives, so an image ending exactly on
                // a boundary leaves no empty part. With a 100-byte limit, writing 250 bytes gives
                // the base file with 100 bytes, .002 with 100 and .003 with 50.
                if (posInPart >= partSize)
                {
                    OpenNext();
                }
                int n = (int)Math.Min(count, partSize - posInPart);
                current.Write(buf, off, n);
                posInPart += n;
                off += n;
                count -= n;
                TotalWritten += n;
            }
        }

        // Der Header steht im ersten Teil ganz am Anfang.
        public void RewriteHeader(byte[] header)
        {
            current.Flush(true);
            if (parts.Count == 1)
            {
                // While still in the first part, the header is written through the open stream and
                // the write position is restored afterwards.
                long pos = current.Position;
                current.Seek(0, SeekOrigin.Begin);
                current.Write(header, 0, header.Length);
                current.Flush(true);
                current.Seek(pos, SeekOrigin.Begin);
            }
            else
            {
                // A later part is open, so the closed first part is reopened just for the header
                // write.
                using (FileStream fs = new FileStream(parts[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Write(header, 0, header.Length);
                    fs.Flush(true);
                }
            }
        }

        public void Dispose()
        {
            if (current != null)
            {
                current.Flush(true);
                current.Dispose();
                current = null;
            }
        }
    }

    // Liest ein Image, auch wenn es aus Teilen besteht.
    internal class SplitReader : ISeqSource
    {
        public static string PartName(string basePath, int number)
        {
            // Number 1 is the base path itself; other numbers get a dot and at least three digits,
            // so 2 gives ".002" and 1000 gives ".1000".
            return number == 1 ? basePath : basePath + "." + number.ToString("000");
        }

        private readonly List<string> parts = new List<string>();
        private FileStream current;
        private int index = -1;
        private long length;
        private long position;

        public SplitReader(string path)
        {
            // Erst alle vorhandenen Teile ausmessen:
            for (int i = 1; ; i++)
            {
                string p = PartName(path, i);
                if (!File.Exists(p))
                {
                    break;
                }
                parts.Add(p);
                // Length is the sum of all part sizes, measured once here; the parts themselves
                // are opened one at a time.
                length += new FileInfo(p).Length;
            }
            if (parts.Count == 0)
            {
                throw new FileNotFoundException("Image nicht gefunden", path);
            }
            NextPart();
        }

        public int PartCount
        {
            get
            {
                return parts.Count;
            }
        }
        public long Length
        {
            get
            {
                return length;
            }
        }
        public long Position
        {
            get
            {
                return position;
            }
        }

        private bool NextPart()
        {
            if (current != null)
            {
                current.Dispose();
            }
            current = null;
            index++;
            if (index >= parts.Count)
            {
                return false;
            }
            current = new FileStream(parts[index], FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            return true;
        }

        public void ReadExactly(byte[] buf, int off, int count)
        {
            while (count > 0)
            {
                if (current == null)
                {
                    throw new EndOfStreamException("Image ist unvollständig (Datei endet zu früh).");
                }
                int n = current.Read(buf, off, count);
                // A zero-byte read means the current part is used up, so reading continues in the
                // next one.
                if (n == 0)
                {
                    NextPart();
                    continue;
                }
                off += n;
                count -= n;
                // Counts bytes delivered across all parts, which makes it the offset in the joined
                // image.
                position += n;
            }
        }

        public void Dispose()
        {
            if (current != null)
            {
                current.Dispose();
            }
            current = null;
        }
    }
}
