namespace DiskSnap;

/// <summary>Ein Datenträger: physische Platte, RAID-Volume oder der Inhalt eines Images.</summary>
internal sealed class DiskInfo
{
    public int Number;
    public string Path = "";
    public string Model = "", Serial = "", Bus = "", Style = "";
    public long Size;
    public int SectorSize = 512;
    public List<PartitionInfo> Partitions = new List<PartitionInfo>();
    public IDiskSource Source;              // Leseweg, wenn der Datenträger kein Gerät ist (Image, Datei)
    public ImsmVolume Raid;                 // Intel-RAID-Volume statt einer einzelnen Platte
    public string RaidMemberOf;             // physische Platte, die zu einem RAID-Volume gehört

    public string Title => Model + " (" + Util.Size(Size) + ")";
}

/// <summary>Eine Partition mit Lage, Typname und – soweit eingehängt – ihrem Volume.</summary>
internal sealed class PartitionInfo
{
    public int Number;
    public long Offset, Length;
    public string TypeName = "";
    public bool IsContainer;                // erweiterte MBR-Partition mit logischen Laufwerken
    public VolumeInfo Volume;

    /// <summary>Anzeige in Metadaten: Laufwerk und Bezeichnung des Volumes, sonst der Typname.</summary>
    public string Display => Volume != null && Volume.Letter.Length > 0
        ? Volume.Letter + " " + Volume.Label + " (" + TypeName + ")" : TypeName;
}

/// <summary>Das eingehängte Volume einer Partition (Windows).</summary>
internal sealed class VolumeInfo
{
    public string Letter = "", Label = "";
    public long TotalBytes, FreeBytes;
}

/// <summary>Belegungsbitmap eines Volumes: 16-Byte-Kopf, dann 1 Bit pro Cluster.</summary>
internal sealed class VolBitmap
{
    public int ClusterSize;
    public long TotalClusters;
    public byte[] Raw;

    public bool Used(long cluster) => (Raw[16 + (cluster >> 3)] & (1 << (int)(cluster & 7))) != 0;
}
