using Microsoft.Win32.SafeHandles;

namespace DiskSnap;

/// <summary>Die Image-Engine: schreibt, prüft und liest .dsnap-Images.</summary>
internal sealed class Engine
{
    /// <summary>
    /// Leseweg über ein Geräte-Handle: Geräte nehmen nur ganze, ausgerichtete Sektoren, deshalb
    /// wird auf Sektorgrenzen erweitert und der gewünschte Teil herauskopiert.
    /// </summary>
    public static ReadFn DeviceReader(SafeFileHandle h, int sectorSize)
    {
        return delegate (long offset, byte[] buf, int off, int count)
        {
            long start = offset / sectorSize * sectorSize;
            long end = (offset + count + sectorSize - 1) / sectorSize * sectorSize;
            if (start == offset && end == offset + count && off == 0) { Native.ReadAt(h, offset, buf, count); return; }
            var t = new byte[end - start];
            Native.ReadAt(h, start, t, t.Length);
            Buffer.BlockCopy(t, (int)(offset - start), buf, off, count);
        };
    }
}
