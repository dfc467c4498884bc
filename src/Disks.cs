/*
 * Lists the physical disks through Win32 device I/O. Each \\.\PhysicalDriveN that opens and
 * reports a geometry becomes a DiskInfo with its partitions. Mounted volumes found by VolumesOn
 * are attached to the partition that starts at the same byte offset. Intel RAID volumes discovered
 * from that list are appended last, and helper members turn bus and partition type codes into
 * names.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DiskSnap;

/// <summary>Die physischen Platten dieses Rechners (Windows) und die Namen der Partitionstypen.</summary>
internal static class Disks
{
    /// <summary>Windows: \\.\PhysicalDriveN mit Größe, Modell, Seriennummer, Bus und Partitionen, dann die
    /// Intel-RAID-Volumes. Anderswo gibt es keine Platten zu sichern: die Liste ist leer.</summary>
    public static List<DiskInfo> EnumerateDisks()
    {
        var list = new List<DiskInfo>();
        if (!Util.IsWindows) return list;
        // Drive numbers 0 to 63 are probed. A number that fails to open or returns too short a
        // geometry is skipped rather than ending the scan.
        for (int n = 0; n < 64; n++)
        {
            string path = @"\\.\PhysicalDrive" + n;
            using var h = Native.TryOpen(path, Native.GENERIC_READ);
            if (h == null) continue;
            var geo = Native.Ioctl(h, Native.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 256);
            if (geo == null || geo.Length < 32) continue;
            // In DISK_GEOMETRY_EX, the bytes per sector are at offset 20 and the disk size in
            // bytes at 24.
            var d = new DiskInfo { Number = n, Path = path, SectorSize = BitConverter.ToInt32(geo, 20), Size = BitConverter.ToInt64(geo, 24) };
            var q = new byte[12];                          // StorageDeviceProperty, PropertyStandardQuery
            var desc = Native.Ioctl(h, Native.IOCTL_STORAGE_QUERY_PROPERTY, q, 1024);
            if (desc != null && desc.Length >= 32)
            {
                // The descriptor fields at 12, 16 and 24 are offsets to the vendor, product and
                // serial strings; 28 holds the bus type.
                string vendor = Text(desc, 12), product = Text(desc, 16);
                d.Model = (vendor + " " + product).Trim();
                d.Serial = Text(desc, 24);
                d.Bus = BusName(BitConverter.ToInt32(desc, 28));
            }
            if (d.Model.Length == 0) d.Model = "Platte " + n;
            // A partition table that cannot be parsed leaves the disk listed with style "?" and no
            // partitions.
            try { d.Partitions = PartitionTable.Parse(Engine.DeviceReader(h, d.SectorSize), d.Size, d.SectorSize, out d.Style); }
            catch { d.Style = "?"; }
            foreach (var (vol, start, _) in VolumesOn(n))
                if (d.Partitions.Find(p => p.Offset == start) is PartitionInfo part) part.Volume = Volume(vol);
            list.Add(d);
        }
        list.AddRange(Imsm.Discover(list));
        return list;
    }

    /// <summary>Laufwerksbuchstabe, Bezeichnung, Größe und freier Platz eines eingehängten Volumes (\\?\Volume{…}\).</summary>
    static VolumeInfo Volume(string vol)
    {
        var v = new VolumeInfo();
        var paths = new char[1024];
        if (Native.GetVolumePathNamesForVolumeName(vol, paths, paths.Length, out _))
            v.Letter = Array.Find(new string(paths).Split('\0'), p => p.Length == 3 && p[1] == ':')?.Substring(0, 2) ?? "";
        var label = new StringBuilder(261);
        if (Native.GetVolumeInformation(vol, label, label.Capacity, out _, out _, out _, null, 0)) v.Label = label.ToString();
        if (Native.GetDiskFreeSpaceEx(vol, out _, out ulong total, out ulong free)) { v.TotalBytes = (long)total; v.FreeBytes = (long)free; }
        return v;
    }

    static string Text(byte[] b, int at)
    {
        // An offset of 0 or one outside the buffer means the string is absent. Otherwise the text
        // runs to the next NUL.
        int o = BitConverter.ToInt32(b, at);
        if (o <= 0 || o >= b.Length) return "";
        int e = Array.IndexOf(b, (byte)0, o);
        return Encoding.ASCII.GetString(b, o, (e < 0 ? b.Length : e) - o).Trim();
    }

    static string BusName(int bus) => bus switch
    {
        1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        14 => "Virtuell", 15 => "Datei", 17 => "NVMe", _ => "Bus " + bus
    };

    /// <summary>Eingehängte Volumes mit einem Bereich auf Platte disk: (Volume-Name, Start, Länge).</summary>
    public static List<(string Volume, long Start, long Length)> VolumesOn(int disk)
    {
        var res = new List<(string, long, long)>();
        var name = new StringBuilder(1024);
        IntPtr f = Native.FindFirstVolume(name, name.Capacity);
        // FindFirstVolume returns -1 (INVALID_HANDLE_VALUE) when no volume can be enumerated.
        if (f == new IntPtr(-1)) return res;
        try
        {
            do
            {
                string vol = name.ToString();
                // The volume is opened without its trailing backslash and with access 0, which is
                // enough for the extents query.
                using var h = Native.TryOpen(vol.TrimEnd('\\'), 0);
                var ext = h == null ? null : Native.Ioctl(h, Native.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 4096);
                // A continue inside the do-while still evaluates FindNextVolume, so an unreadable
                // volume just moves the scan on.
                if (ext == null || ext.Length < 8) continue;
                int count = BitConverter.ToInt32(ext, 0);
                // VOLUME_DISK_EXTENTS holds the count at 0, then 24-byte extents from offset 8
                // (disk number, start, length). A volume spanning several disks contributes only
                // its extents on this disk.
                for (int i = 0; i < count && 8 + (i + 1) * 24 <= ext.Length; i++)
                    if (BitConverter.ToInt32(ext, 8 + i * 24) == disk)
                        res.Add((vol, BitConverter.ToInt64(ext, 16 + i * 24), BitConverter.ToInt64(ext, 24 + i * 24)));
            }
            while (Native.FindNextVolume(f, name, name.Capacity));
        }
        finally { Native.FindVolumeClose(f); }
        // Sorting by start lets callers walk the areas in disk order.
        res.Sort((a, b) => a.Item2.CompareTo(b.Item2));
        return res;
    }

    public static string GptTypeName(Guid type) => VirtualDisks.GptTypeName(type, "");

    public static string MbrTypeName(byte type) => type switch
    {
        0x07 => "NTFS/exFAT", 0x0B or 0x0C => "FAT32", 0x0E => "FAT16", 0x27 => "Wiederherstellung",
        0x82 => "Linux-Swap", 0x83 => "Linux", 0x8E => "LVM", 0xE8 => "LUKS", 0xEE => "GPT-Schutz", 0xEF => "EFI-System",
        0x05 or 0x0F or 0x85 => "Erweitert",
        _ => "Typ 0x" + type.ToString("X2")
    };
}
