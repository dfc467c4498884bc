/*
 * Decompresses LZO1X data in the layout stored in Btrfs extents. BtrfsDecompress reads the total
 * length, then walks length-prefixed segments, skipping to the next sector when fewer than 4 bytes
 * remain in the current one, and hands each segment to Decompress, which appends to one shared
 * output buffer. Decompress is a state machine over literal runs and back-references; Copy and
 * CopyMatch do the bounds-checked moves.
 */
using System.IO;

namespace DiskSnap;

/// <summary>
/// LZO1X-Dekomprimierer, speziell für Btrfs.
/// </summary>
static class Lzo
{
    /// <summary>
    /// Dekomprimiert einen LZO-komprimierten Btrfs-Extent: Gesamtlänge, dann Segmente,
    /// deren Längenangaben nicht über Sektorgrenzen reichen.
    /// </summary>
    public static byte[] BtrfsDecompress(byte[] src, int ramBytes, int sectorSize)
    {
        if (src.Length < 4) throw new InvalidDataException("LZO-Daten zu kurz.");
        int total = System.BitConverter.ToInt32(src, 0);
        // A total larger than the input is clamped to the input length.
        if (total > src.Length) total = src.Length;
        var output = new byte[ramBytes];
        int pos = 4, written = 0;
        // Stops when the total is used up or the output is full.
        while (pos + 4 <= total && written < ramBytes)
        {
            // E.g. sector size 4096 and pos 4094 leave 2 bytes, so reading jumps to 4096.
            int pageLeft = sectorSize - (pos % sectorSize);
            if (pageLeft < 4)
            {
                pos += pageLeft;
                continue;
            }
            int sLen = System.BitConverter.ToInt32(src, pos);
            pos += 4;
            if (sLen <= 0 || pos + sLen > src.Length) throw new InvalidDataException("LZO-Segment beschädigt.");
            // Each segment writes directly after the previous one in the shared output.
            written += Decompress(src, pos, sLen, output, written);
            pos += sLen;
        }
        return output;
    }

    /// <summary>Dekomprimiert ab input[start] bis zur Endmarkierung und gibt die Zahl geschriebener Bytes zurück.</summary>
    public static int Decompress(byte[] input, int start, int length, byte[] output, int outStart)
    {
        int ip = start;
        int end = start + length;
        int op = outStart;

        // Ein frischer Stream beginnt immer mit Literalen.
        int state;
        int t;
        // A first byte above 17 starts with a literal run of that value minus 17; runs shorter
        // than 4 are copied in state 3.
        if (input[ip] > 17)
        {
            t = input[ip++] - 17;
            if (t < 4) state = 3; else { Copy(input, ref ip, output, ref op, t); state = 1; }
        }
        else { t = 0; state = 0; }

        while (true)
        {
            if (state == 0)
            {
                // Literale
                if (ip >= end) throw new InvalidDataException("LZO: Eingabe endet unerwartet.");
                t = input[ip++];
                if (t >= 16) { state = 2; continue; }
                if (t == 0)
                {
                    // Each zero byte adds 255, e.g. bytes 0, 0, 5 give 275 and 278 literals are
                    // copied.
                    while (input[ip] == 0) { t += 255; ip++; }
                    t += 15 + input[ip++];
                }
                Copy(input, ref ip, output, ref op, t + 3);
                state = 1;
                continue;
            }
            else if (state == 1)
            {
                t = input[ip++];
                if (t >= 16) { state = 2; continue; }
                // M1-Verweis direkt nach einem Literallauf
                int back = op - 2049 - (t >> 2) - (input[ip++] << 2);
                CopyMatch(output, ref op, back, 3);
                // The low two bits of the byte two positions back give 0 to 3 trailing literals.
                t = input[ip - 2] & 3;
                state = t == 0 ? 0 : 3;
                continue;
            }
            else if (state == 3)
            {
                Copy(input, ref ip, output, ref op, t);
                t = input[ip++];
                state = 2;
                continue;
            }

            // Verweis (state == 2)
            int m;
            if (t >= 64)
            {
                // E.g. t = 96 gives a 4-byte match; the distance is 1 plus bits 2 to 4 of t plus
                // the next byte times 8.
                m = op - 1 - ((t >> 2) & 7) - (input[ip++] << 3);
                t = (t >> 5) - 1;
                CopyMatch(output, ref op, m, t + 2);
            }
            else if (t >= 32)
            {
                t &= 31;
                if (t == 0)
                {
                    while (input[ip] == 0) { t += 255; ip++; }
                    t += 31 + input[ip++];
                }
                // Length comes from the low 5 bits plus 2; the distance from the next two bytes
                // with their low two bits dropped.
                m = op - 1 - ((input[ip] >> 2) + (input[ip + 1] << 6));
                ip += 2;
                CopyMatch(output, ref op, m, t + 2);
            }
            else if (t >= 16)
            {
                // Bit 3 adds 16384 to the distance; a resulting distance of zero is the end
                // marker.
                m = op - ((t & 8) << 11);
                t &= 7;
                if (t == 0)
                {
                    while (input[ip] == 0) { t += 255; ip++; }
                    t += 7 + input[ip++];
                }
                m -= (input[ip] >> 2) + (input[ip + 1] << 6);
                ip += 2;
                if (m == op) return op - outStart; // Endmarkierung
                m -= 0x4000;
                CopyMatch(output, ref op, m, t + 2);
            }
            else
            {
                // Plain 2-byte match at a short distance.
                m = op - 1 - (t >> 2) - (input[ip++] << 2);
                CopyMatch(output, ref op, m, 2);
            }
            t = input[ip - 2] & 3;
            state = t == 0 ? 0 : 3;
        }
    }

    static void Copy(byte[] input, ref int ip, byte[] output, ref int op, int n)
    {
        if (ip + n > input.Length || op + n > output.Length) throw new InvalidDataException("LZO: Daten beschädigt.");
        System.Buffer.BlockCopy(input, ip, output, op, n);
        ip += n;
        op += n;
    }

    // Überlappend, darum Byte für Byte
    static void CopyMatch(byte[] output, ref int op, int m, int n)
    {
        // Byte by byte so overlapping sources repeat their pattern, e.g. distance 1 and length 5
        // writes the last byte five times.
        if (m < 0 || op + n > output.Length) throw new InvalidDataException("LZO: ungültiger Verweis.");
        for (int i = 0; i < n; i++) output[op++] = output[m++];
    }
}
