/*
 * Opens disk images as IDiskSource by sniffing their format, reads a source's GPT or MBR partition
 * layout into a DiskInfo, and creates writers for image formats chosen by name. Shared helpers
 * test buffers for zeros and read and write big-endian integers. ImageDiskSource lets a
 * RandomImage serve as an IDiskSource.
 */
using System;
using System.IO;
using System.Text;

namespace DiskSnap;

static class VirtualDisks
{
    /// <summary>Öffnet ein Festplattenimage (DiskSnap-Image/VHD/VHDX/roh) als IDiskSource.</summary>
    public static IDiskSource Open(string path)
    {
        // S3 paths and ".dsnap" files are taken as DiskSnap images by name alone, without reading
        // any bytes.
        if (ImageStore.IsS3(path) || path.EndsWith(".dsnap", StringComparison.OrdinalIgnoreCase))
            return new ImageDiskSource(new RandomImage(path, null));
        using (var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var head = new byte[8];
            probe.Read(head, 0, 8);
            // The probe stream is closed before the chosen source opens the file; disposing it
            // again at the end of the using block is harmless.
            if (Encoding.ASCII.GetString(head) == "vhdxfile") { probe.Dispose(); return new VhdxSource(path); }
            if (probe.Length >= 512)
            {
                var foot = new byte[512]; probe.Position = probe.Length - 512; probe.Read(foot, 0, 512);
                // The "conectix" signature is looked for first in the last 512 bytes and then at
                // the start of the file.
                if (Encoding.ASCII.GetString(foot, 0, 8) == "conectix") { probe.Dispose(); return new VhdSource(path); }
                if (Encoding.ASCII.GetString(head) == "conectix") { probe.Dispose(); return new VhdSource(path); }
            }
            // Files starting with these four bytes are refused, as the message says, instead of
            // being read as raw disks.
            if (probe.Length >= 512 && head[0] == 0x4B && head[1] == 0x44 && head[2] == 0x4D && head[3] == 0x56)
                throw new NotSupportedException("VMDK-Dateien können nur geschrieben, nicht gelesen werden.");
        }
        return new RawFileSource(path, -1);
    }

    public static DiskInfo Describe(IDiskSource src, string title)
    {
        var d = new DiskInfo
        {
            Number = -1,
            Source = src, Model = title, Bus = src.Kind,
            Size = src.Size, SectorSize = src.SectorSize
        };
        int sec = src.SectorSize;
        byte[] mbr = new byte[sec], head = new byte[sec];
        // Reads sector 0, which holds the MBR, and sector 1, which holds the GPT header.
        src.Read(0, mbr, 0, sec);
        src.Read(sec, head, 0, sec);
        if (Encoding.ASCII.GetString(head, 0, 8) == "EFI PART")
        {
            d.Style = "GPT";
            // The header gives the first sector of the entry array at offset 72, the entry count
            // at 80 and the entry size at 84.
            long entryLba = BitConverter.ToInt64(head, 72);
            int count = BitConverter.ToInt32(head, 80), size = BitConverter.ToInt32(head, 84);
            // Headers with entries under 128 bytes or counts outside 1 to 4096 give "GPT" with no
            // partitions.
            if (size >= 128 && count > 0 && count <= 4096)
            {
                // Rounds the array up to whole sectors: 3 entries of 128 bytes with 512-byte
                // sectors need 384 bytes, which becomes 512.
                int total = ((int)((long)count * size + sec - 1) / sec) * sec;
                byte[] t = new byte[total];
                src.Read(entryLba * sec, t, 0, total);
                for (int i = 0; i < count; i++)
                {
                    int p = i * size;
                    var tg = new byte[16]; Buffer.BlockCopy(t, p, tg, 0, 16);
                    var type = new Guid(tg);
                    // Entries whose type GUID is all zero are unused, and Number counts only the
                    // used entries.
                    if (type == Guid.Empty) continue;
                    long first = BitConverter.ToInt64(t, p + 32), last = BitConverter.ToInt64(t, p + 40);
                    var part = new PartitionInfo { Number = d.Partitions.Count + 1, Offset = first * sec, Length = (last - first + 1) * sec };
                    // The name is 72 bytes of UTF-16, up to 36 characters, with trailing NUL
                    // characters removed.
                    string name = Encoding.Unicode.GetString(t, p + 56, 72).TrimEnd('\0');
                    part.TypeName = GptTypeName(type, name);
                    d.Partitions.Add(part);
                }
            }
        }
        else if (mbr[510] == 0x55 && mbr[511] == 0xAA)
        {
            d.Style = "MBR";
            for (int i = 0; i < 4; i++)
            {
                // The four primary entries start at byte 446 and are 16 bytes each: type at +4,
                // start sector at +8 and sector count at +12.
                int e = 446 + i * 16;
                byte type = mbr[e + 4];
                if (type == 0) continue;
                long first = (long)BitConverter.ToUInt32(mbr, e + 8) * sec, len = (long)BitConverter.ToUInt32(mbr, e + 12) * sec;
                var part = new PartitionInfo { Number = d.Partitions.Count + 1, Offset = first, Length = len, TypeName = "Typ 0x" + type.ToString("X2") };
                // These types mark an extended partition; it is listed as a container and its
                // chain of EBRs is followed.
                if (type == 0x05 || type == 0x0F || type == 0x85)
                {
                    part.IsContainer = true; d.Partitions.Add(part);
                    long cur = first; int guard = 0;
                    // At most 128 EBRs are visited, so a looping chain still ends.
                    while (guard++ < 128 && cur > 0)
                    {
                        var ebr = new byte[sec]; src.Read(cur, ebr, 0, sec);
                        if (ebr[510] != 0x55 || ebr[511] != 0xAA) break;
                        // The logical partition's start at 454 counts from the current EBR, cur,
                        // and its length at 458 is in sectors.
                        if (ebr[450] != 0)
                        {
                            int logicalType = ebr[450];
                            var lp = new PartitionInfo
                            {
                                Number = d.Partitions.Count + 1,
                                Offset = cur + (long)BitConverter.ToUInt32(ebr, 454) * sec,
                                Length = (long)BitConverter.ToUInt32(ebr, 458) * sec,
                                TypeName = "Typ 0x" + logicalType.ToString("X2")
                            };
                            d.Partitions.Add(lp);
                        }
                        uint nxt = BitConverter.ToUInt32(ebr, 470);
                        // The link to the next EBR counts from the start of the extended
                        // partition, not from cur; a zero type or zero start ends the chain.
                        cur = ebr[466] != 0 && nxt != 0 ? first + (long)nxt * sec : 0;
                    }
                }
                else d.Partitions.Add(part);
            }
        }
        d.Partitions.Sort(delegate (PartitionInfo a, PartitionInfo b)
        {
            // Containers come first, then everything else by offset; Number keeps the order in
            // which partitions were found.
            return a.IsContainer == b.IsContainer ? a.Offset.CompareTo(b.Offset) : (a.IsContainer ? -1 : 1);
        });
        return d;
    }

    internal static string GptTypeName(Guid t, string name)
    {
        var known = new System.Collections.Generic.Dictionary<Guid, string>
        {
            { new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B"), "EFI-System" },
            { new Guid("E3C9E316-0B5C-4DB8-817D-F92DF00215AE"), "MSR (reserviert)" },
            { new Guid("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7"), "Basisdaten" },
            { new Guid("DE94BBA4-06D1-4D40-A16A-BFD50179D6AC"), "Wiederherstellung" },
            { new Guid("0FC63DAF-8483-4772-8E79-3D69D8477DE4"), "Linux" },
            { new Guid("E6D6D379-F507-44C2-A23C-238F2A3DF928"), "Linux LVM" },
            { new Guid("0657FD6D-A4AB-43C4-84E5-0933C84B4F4F"), "Linux-Swap" }
        };
        string n = known.ContainsKey(t) ? known[t] : "Partition";
        // The partition name is added in quotes unless it is empty or equal to the type name.
        return name.Length > 0 && name != n ? n + " „" + name + "“" : n;
    }

    public static string Extension(string format)
    {
        switch (format)
        {
            case "vhdx": return ".vhdx";
            case "vhd": return ".vhd";
            case "vmdk": return ".vmdk";
            case "qcow2": return ".qcow2";
            // Any other format, "raw" included, gets ".img".
            default: return ".img";
        }
    }

    internal static bool IsZero(byte[] b, int off, int len)
    {
        int i = off, end = off + len;
        // Tests eight bytes at a time, then checks the remaining bytes one by one.
        for (; i + 8 <= end; i += 8) if (BitConverter.ToInt64(b, i) != 0) return false;
        for (; i < end; i++) if (b[i] != 0) return false;
        return true;
    }
    internal static uint BE32(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
    internal static long BE64(byte[] b, int o) { return ((long)BE32(b, o) << 32) | BE32(b, o + 4); }
    internal static void PutBE32(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
    /// <summary>
    /// The unsigned shift keeps the sign bit from spreading into the high word.
    /// </summary>
    internal static void PutBE64(byte[] b, int o, long v) { PutBE32(b, o, (uint)((ulong)v >> 32)); PutBE32(b, o + 4, (uint)v); }

    /// <summary>
    /// Unknown format names throw ArgumentException instead of falling back to a default.
    /// </summary>
    public static IDiskWriter Create(string format, string path, long size, int sectorSize)
    {
        switch (format)
        {
            case "vhdx": return new VirtDiskWriter(path, size, sectorSize, true);
            case "vhd": return new VirtDiskWriter(path, size, sectorSize, false);
            case "vmdk": return new VmdkWriter(path, size);
            case "qcow2": return new Qcow2Writer(path, size);
            case "raw": return new RawSparseWriter(path, size);
            default: throw new ArgumentException("Unbekanntes Format: " + format);
        }
    }
}

/// <summary>
/// Presents a RandomImage as an IDiskSource, taking size and sector size from its header; Dispose
/// also disposes the image, so the source owns it.
/// </summary>
class ImageDiskSource : IDiskSource
{
    public readonly RandomImage Image;
    public ImageDiskSource(RandomImage img) { Image = img; }
    public long Size { get { return Image.Header.DiskSize; } }
    public int SectorSize { get { return Image.Header.SectorSize; } }
    public string Kind { get { return "DiskSnap-Image"; } }
    public void Read(long offset, byte[] buf, int off, int count) { Image.ReadDisk(offset, buf, off, count); }
    public void Dispose() { Image.Dispose(); }
}
