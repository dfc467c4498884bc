namespace DiskSnap;

using System;

/// <summary>Welche Bereiche einer Partition belegt sind – als Raster aus Granules fester Größe, 1 Bit pro Granule.</summary>
class UsedMap
{
    public readonly long Length;
    public readonly int Granule;
    readonly byte[] raw;   // 16-Byte-Kopf, dann 1 Bit pro Raster-Granule
    readonly long count;   // Anzahl Granules – einmal berechnet

    public UsedMap(long length, int granule)
    {
        Length = length;
        Granule = granule;
        // Rounds up so a partial last granule still counts: 10000 bytes at 4096 per granule give 3
        // granules.
        count = (length + granule - 1) / granule;
        // Bits start after the 16-byte head, so 3 granules need 16 + 1 = 17 bytes.
        raw = new byte[16 + (count + 7) / 8];
    }

    public void Mark(long offset, long length)
    {
        if (length <= 0) return;
        // Clamped to the grid, so anything past the end is dropped. With zero granules b is -1 and
        // nothing gets set.
        long a = Math.Max(0, offset) / Granule, b = Math.Min(count - 1, (offset + length - 1) / Granule);
        for (long k = a; k <= b; k++)
        {
            // Byte ganz überdeckt? Dann direkt schreiben statt Bit für Bit.
            if ((k & 7) == 0 && k + 8 <= b + 1) { raw[16 + (k >> 3)] = 0xFF; k += 7; continue; }
            raw[16 + (k >> 3)] |= (byte)(1 << (int)(k & 7));
        }
    }

    /// <summary>Die Summe der als belegt gemerkten Bereiche in Bytes.</summary>
    public long UsedBytes
    {
        // Capped at Length because the last granule may be partial: 3 granules of 4096 over 10000
        // bytes give 10000, not 12288.
        get { long n = 0; for (long k = 0; k < count; k++) if ((raw[16 + (k >> 3)] & (1 << (int)(k & 7))) != 0) n++; return Math.Min(Length, n * Granule); }
    }

    /// <summary>Das Raster als Bitmap mit der Granule-Größe als Clustergröße.</summary>
    public VolBitmap ToBitmap() { return new VolBitmap { ClusterSize = Granule, TotalClusters = count, Raw = raw }; }

    /// <summary>Markiert alle belegten Cluster einer Bitmap in zusammenhängenden Läufen statt einzeln.</summary>
    public static void MarkFromBitmap(VolBitmap b, MarkFn mark, long regionLength)
    {
        long runStart = -1;
        // Runs one step past the last cluster so that a run reaching the end is still closed and
        // marked.
        for (long c = 0; c <= b.TotalClusters; c++)
        {
            bool inRun = c < b.TotalClusters && b.Used(c);
            if (inRun && runStart < 0) runStart = c;
            else if (!inRun && runStart >= 0) { mark(runStart * b.ClusterSize, (c - runStart) * b.ClusterSize); runStart = -1; }
        }
        long endByte = b.TotalClusters * b.ClusterSize;
        if (endByte < regionLength) mark(endByte, regionLength - endByte);       // Clusterrest am Ende kommt mit
    }
}
