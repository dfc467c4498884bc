/*
 * Compresses and decompresses raw LZ4 blocks with unsafe pointer code. Compress hashes each 4-byte
 * window into a per-thread table of recent positions and writes sequences of token, literal run,
 * two-byte offset and extra match length, returning -1 as soon as the output could pass the limit.
 * Decompress walks the same sequence format and checks every length and offset against both
 * buffers before copying.
 */
using System;
using System.IO;

namespace DiskSnap;

/// <summary>
/// LZ4-Block-Kompression im Raw-Format.
/// </summary>
static class Lz4
{
    /// <summary>
    /// The table has 1 &lt;&lt; 16 = 65536 slots.
    /// </summary>
    const int HashLog = 16;
    const int MinMatch = 4;
    /// <summary>
    /// The last 5 bytes are always written as literals, and no match is started within the last 12.
    /// </summary>
    const int LastLiterals = 5;
    const int MfLimit = 12;
    /// <summary>
    /// Largest distance that fits the two-byte offset.
    /// </summary>
    const int MaxOffset = 65535;
    /// <summary>
    /// One table per thread, so parallel calls do not share state; each call clears it.
    /// </summary>
    [ThreadStatic]
    static int[] table;

    /// <summary>
    /// Komprimiert <paramref name="len"/> Bytes in <paramref name="dst"/>.
    /// Gibt -1 zurück, wenn die Ausgabe nicht unter <paramref name="limit"/> Bytes bleibt.
    /// </summary>
    public static unsafe int Compress(byte[] src, int len, byte[] dst, int limit)
    {
        if (len < 0 || len > src.Length) throw new ArgumentOutOfRangeException("len");
        var ht = table ?? (table = new int[1 << HashLog]);
        Array.Clear(ht, 0, ht.Length);
        // The output bound is the smaller of the limit and the buffer length.
        int d = Math.Min(limit, dst.Length);
        fixed (byte* s = src) fixed (byte* o = dst) fixed (int* h = ht)
        {
            int ip = 0, anchor = 0, op = 0;
            int matchFrom = len - MfLimit, matchTo = len - LastLiterals;
            while (ip < matchFrom)
            {
                uint v = *(uint*)(s + ip);
                // 2,654,435,761 als negativer Int, vorzeichenlos verschoben.
                int slot = (int)(v * 2654435761u >> (32 - HashLog));
                int cand = h[slot];
                h[slot] = ip;
                // Rejects a candidate that is not earlier, is too far back, or whose four bytes
                // differ from a hash collision.
                if (cand >= ip || ip - cand > MaxOffset || *(uint*)(s + cand) != v)
                {
                    // ohne Treffer wächst die Schrittweite
                    ip += 1 + ((ip - anchor) >> 6);
                    continue;
                }
                // Treffer rückwärts verlängern
                while (ip > anchor && cand > 0 && s[ip - 1] == s[cand - 1]) { ip--; cand--; }
                int n = MinMatch;
                bool found = false;
                // Compares 8 bytes at a time; on a difference the zero low-order bytes of the XOR
                // are counted to find where they start to differ.
                while (ip + n + 8 <= matchTo)
                {
                    ulong df = (ulong)(*(long*)(s + ip + n) ^ *(long*)(s + cand + n));
                    if (df != 0)
                    {
                        while ((df & 0xFF) == 0) { df >>= 8; n++; }
                        found = true;
                        break;
                    }
                    n += 8;
                }
                if (!found)
                    while (ip + n < matchTo && s[ip + n] == s[cand + n]) n++;

                int literals = ip - anchor;
                // Worst-case size of this sequence is checked before anything is written.
                if (op + 1 + literals / 255 + 1 + literals + 2 + (n - MinMatch) / 255 + 1 > d) return -1;
                int tok = op++;
                // Literal runs of 15 or more set the nibble to 15 and add bytes of 255 plus a
                // rest, e.g. 300 literals give 15, 255, 30.
                if (literals >= 15)
                {
                    o[tok] = 0xF0;
                    int rest = literals - 15;
                    for (; rest >= 255; rest -= 255) o[op++] = 255;
                    o[op++] = (byte)rest;
                }
                else o[tok] = (byte)(literals << 4);
                Copy(s + anchor, o + op, literals, src.Length - anchor, dst.Length - op);
                op += literals;
                int off = ip - cand;
                o[op++] = (byte)off;
                o[op++] = (byte)(off >> 8);
                // The match length is stored minus the 4-byte minimum, with the same 15/255
                // extension as the literals.
                int ml = n - MinMatch;
                if (ml >= 15)
                {
                    o[tok] |= 0x0F;
                    ml -= 15;
                    for (; ml >= 255; ml -= 255) o[op++] = 255;
                    o[op++] = (byte)ml;
                }
                else o[tok] |= (byte)ml;
                ip += n;
                anchor = ip;
                // Tabelle an der Fundstelle fortschreiben
                if (ip - 2 < matchFrom) h[(int)((*(uint*)(s + ip - 2) * 2654435761u) >> (32 - HashLog))] = ip - 2;
            }
            // The remaining bytes form the final, literal-only sequence, which Decompress
            // recognises by the end of its input.
            int rem = len - anchor;
            if (op + 1 + rem / 255 + 1 + rem > d) return -1;
            if (rem >= 15)
            {
                o[op++] = 0xF0;
                int rest = rem - 15;
                for (; rest >= 255; rest -= 255) o[op++] = 255;
                o[op++] = (byte)rest;
            }
            else o[op++] = (byte)(rem << 4);
            Copy(s + anchor, o + op, rem, src.Length - anchor, dst.Length - op);
            // Returns the total compressed size.
            return op + rem;
        }
    }

    /// <summary>Kopiert n Bytes bei einem beliebigen Wert von n.</summary>
    static unsafe void Copy(byte* from, byte* to, int n, int have, int room)
    {
        // Kurze Literale: 16 Bytes am Stück, wenn Quelle und Ziel genug Platz haben
        if (n <= 16 && have >= 16 && room >= 16)
        {
            *(long*)to = *(long*)from;
            *(long*)(to + 8) = *(long*)(from + 8);
            return;
        }
        Buffer.MemoryCopy(from, to, room, n);
    }

    /// <summary>
    /// Dekomprimiert genau <paramref name="dlen"/> Bytes. Pufferlängen sind Pflicht,
    /// damit beschädigte Daten keine Array-Grenzen übersteigen.
    /// </summary>
    public static unsafe void Decompress(byte[] src, int slen, byte[] dst, int dlen)
    {
        // Counts must fit their buffers, otherwise the data counts as corrupt.
        if (slen < 0 || slen > src.Length || dlen < 0 || dlen > dst.Length) throw new InvalidDataException();
        fixed (byte* s = src) fixed (byte* o = dst)
        {
            int ip = 0, op = 0, iend = slen, oend = dlen;
            while (true)
            {
                if (ip >= iend) throw new InvalidDataException();
                int token = s[ip++];
                int literals = token >> 4;
                if (literals == 15)
                {
                    int v;
                    // Extension bytes add up while each is 255; the check against the output
                    // length stops the sum before it can overflow.
                    do { if (ip >= iend || literals > oend) throw new InvalidDataException(); v = s[ip++]; literals += v; } while (v == 255);
                }
                if (literals > oend - op || literals > iend - ip) throw new InvalidDataException();
                Buffer.MemoryCopy(s + ip, o + op, oend - op, literals);
                ip += literals;
                op += literals;
                // Letzte Sequenz besteht nur aus Literalen
                if (ip >= iend) break;
                if (iend - ip < 2) throw new InvalidDataException();
                int off = s[ip] | (s[ip + 1] << 8);
                ip += 2;
                int mlen = token & 15;
                if (mlen == 15)
                {
                    int v;
                    do { if (ip >= iend || mlen > oend) throw new InvalidDataException(); v = s[ip++]; mlen += v; } while (v == 255);
                }
                mlen += MinMatch;
                // The offset must point into bytes already written and the match must fit the
                // output.
                if (off == 0 || off > op || mlen > oend - op) throw new InvalidDataException();
                byte* mp = o + op - off, ep = o + op;
                // Überlappende Vorlage
                if (off >= 8)
                {
                    int i = 0;
                    // With a distance of at least 8, each 8-byte read lies wholly in bytes already
                    // written.
                    for (; i + 8 <= mlen; i += 8) *(long*)(ep + i) = *(long*)(mp + i);
                    for (; i < mlen; i++) ep[i] = mp[i];
                }
                else
                    for (int i = 0; i < mlen;)
                    {
                        // Shorter distances copy growing pieces from the same start, e.g. distance
                        // 2 and length 10 copy 2, then 4, then 4 bytes.
                        int n = Math.Min(off + i, mlen - i);
                        Buffer.MemoryCopy(mp, ep + i, n, n);
                        i += n;
                    }
                op += mlen;
            }
            // The block must fill exactly dlen bytes.
            if (op != oend) throw new InvalidDataException();
        }
    }
}
