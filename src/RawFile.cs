/*
 * Exposes a raw disk image as a readable disk source and writes raw images as sparse files. The
 * reader clamps every read to the configured size and fills anything past that size, or past end
 * of file, with zeros, so callers always get a full buffer. The writer skips all-zero chunks so
 * they stay holes, and only Finish sets the final length. Abort deletes the partial file instead.
 */
namespace DiskSnap;

using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>Rohabbild als Quelle (.img/.dd/.raw o.ä.).</summary>
internal class RawFileSource : IDiskSource
{
    private readonly FileStream fs;
    private readonly long size;

    /// <summary>
    /// A non-negative length caps the visible size below the file length; the default -1 uses the
    /// whole file.
    /// </summary>
    public RawFileSource(string path, long length = -1)
    {
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
        size = length >= 0 ? length : fs.Length;
    }

    public long Size => size;
    public int SectorSize => 512;
    public string Kind => "Rohabbild";

    public void Read(long offset, byte[] buf, int off, int count)
    {
        // The lock keeps the Position assignment and the reads that follow together when several
        // threads share the stream.
        lock (fs)
        {
            int got = 0;
            if (offset < size)
            {
                fs.Position = offset;
                // Example: size 1000, offset 900 and count 512 give want 100; the remaining 412
                // bytes are zeroed below.
                int want = (int)Math.Min((long)count, size - offset);
                while (got < want)
                {
                    int n = fs.Read(buf, off + got, want - got);
                    if (n <= 0) break;
                    got += n;
                }
            }
            if (got < count) Array.Clear(buf, off + got, count - got);
        }
    }

    public void Dispose() => fs.Dispose();
}

/// <summary>Rohabbild zum Schreiben – mit Windows-Dünnvergabe, damit eine 2-TB-
/// Platte mit 50 GB Daten nur 50 GB Datei wird.</summary>
internal class RawSparseWriter : IDiskWriter
{
    private readonly string path;
    private readonly long size;
    private FileStream fs;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr i, int il,
        IntPtr o, int ol, out int r, IntPtr ov);

    public RawSparseWriter(string file, long size)
    {
        path = file;
        this.size = size;
        // CreateNew throws if the file already exists, so an existing image is not overwritten.
        fs = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 1 << 20);
        DeviceIoControl(fs.SafeFileHandle, 0x000900C4 /* FSCTL_SET_SPARSE */,
            IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
    }

    public void Write(long offset, byte[] buf, int off, int count)
    {
        if (VirtualDisks.IsZero(buf, off, count)) return;     // Lücke im dünnen Gebiet stehen lassen
        fs.Position = offset;
        fs.Write(buf, off, count);
    }

    public void Finish()
    {
        // Skipped zero chunks at the end leave the file short, so the length is set to the full
        // disk size here.
        fs.SetLength(size);
        fs.Flush(true);
        fs.Dispose();
        fs = null;
    }

    public void Abort()
    {
        if (fs != null) { fs.Dispose(); fs = null; }
        // The stream is closed first, because it shares the file only for reading and would block
        // the delete.
        try { File.Delete(path); } catch { }
    }

    public void Dispose() { if (fs != null) fs.Dispose(); }
}
