/*
 * Reads a disk's partition layout through a caller-supplied read function. Parse reads the first
 * two sectors. The "EFI PART" signature in sector 1 selects GPT parsing of the entry array;
 * otherwise the 0x55AA boot signature selects the four MBR slots, and extended containers are
 * walked by ReadLogical. Empty entries and entries reaching past size are skipped. The result is
 * sorted by offset and style is "GPT", "MBR" or "RAW".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DiskSnap
{
    // Zerlegt einen Datenträger in seine Partitionen.
    //  MBR: klassische 4 Partitionen mit Sektor-Offsets.
    //  GPT: Protective-MBR → GUID-Partitionstabelle (EFI, MSR, Basisdaten …).
    internal static class PartitionTable
    {
        // byte-Lesefunktion: (offset, buffer, start, length)
        public static List<PartitionInfo> Parse(ReadFn read, long size, int ss, out string style)
        {
            // Stays "RAW" with an empty list when neither signature is found.
            List<PartitionInfo> list = new List<PartitionInfo>(); style = "RAW";
            // Sector 0 holds the MBR, sector 1 the GPT header.
            byte[] head = new byte[ss * 2];
            read(0, head, 0, head.Length);
            // GPT?
            if (Encoding.ASCII.GetString(head, ss, 8) == "EFI PART")
            {
                style = "GPT";
                // Standard GPT header fields: start LBA of the entry array at 72, entry count at
                // 80, entry size at 84.
                long entryLba = BitConverter.ToInt64(head, ss + 72);
                int count = BitConverter.ToInt32(head, ss + 80);
                int entSize = BitConverter.ToInt32(head, ss + 84);
                // Implausible values end parsing with an empty list, while style stays "GPT".
                if (count <= 0 || count > 1024 || entSize < 128 || entSize > 1024) return list;
                // Rounds up to whole sectors. Example: 100 entries × 128 bytes = 12,800 bytes,
                // which is 16,384 bytes with 4,096-byte sectors.
                byte[] ent = new byte[(count * entSize + ss - 1) / ss * ss];
                read(entryLba * ss, ent, 0, ent.Length);
                for (int i = 0; i < count; i++)
                {
                    int o = i * entSize;
                    byte[] typeBytes = new byte[16]; Buffer.BlockCopy(ent, o, typeBytes, 0, 16);
                    Guid type = new Guid(typeBytes);
                    if (type == Guid.Empty) continue;
                    long first = BitConverter.ToInt64(ent, o + 32), last = BitConverter.ToInt64(ent, o + 40);
                    if (first <= 0 || last < first || (last + 1) * ss > size) continue;
                    PartitionInfo p = new PartitionInfo();
                    // The number is the slot index + 1, so empty slots leave gaps.
                    p.Number = i + 1; p.Offset = first * ss; p.Length = (last - first + 1) * ss;
                    p.TypeName = Disks.GptTypeName(type);
                    // The name is 72 bytes of UTF-16 at entry offset 56 and replaces only the
                    // generic type names.
                    string name = Encoding.Unicode.GetString(ent, o + 56, 72).TrimEnd('\0');
                    if (name.Length > 0 && (p.TypeName == "Basisdaten" || p.TypeName == "Partition")) p.TypeName = name;
                    list.Add(p);
                }
            }
            else if (head[510] == 0x55 && head[511] == 0xAA)
            {
                style = "MBR";
                int num = 1;
                for (int i = 0; i < 4; i++)
                {
                    // MBR slots are 16 bytes from offset 446: type at +4, start LBA at +8, sector
                    // count at +12.
                    int e = 446 + i * 16;
                    byte type = head[e + 4];
                    long start = BitConverter.ToUInt32(head, e + 8), cnt = BitConverter.ToUInt32(head, e + 12);
                    // Skipped slots still use up a number, so primaries keep slot numbers 1 to 4.
                    if (type == 0 || cnt == 0 || (start + cnt) * ss > size) { num++; continue; }
                    PartitionInfo p = new PartitionInfo();
                    p.Number = num++; p.Offset = start * ss; p.Length = cnt * ss;
                    p.TypeName = Disks.MbrTypeName(type);
                    // Types 0x05, 0x0F and 0x85 are extended containers; the container is listed
                    // too.
                    p.IsContainer = (type == 0x05 || type == 0x0F || type == 0x85);
                    list.Add(p);
                    if (p.IsContainer) ReadLogical(read, size, ss, start, list, ref num);
                }
            }
            list.Sort((a, b) => a.Offset.CompareTo(b.Offset));
            return list;
        }

        // logische Laufwerke einer Erweiterten Partition (lückenlose Nummern ab 5)
        private static void ReadLogical(ReadFn read, long size, int ss, long extStart,
                                        List<PartitionInfo> list, ref int number)
        {
            // The number is shared by ref, so logical drives start at 5 and keep counting.
            if (number < 5) number = 5;     // logische Laufwerke folgen n.W. als 5., 6., ...
            long ebr = extStart;
            byte[] s = new byte[ss];
            // At most 128 EBRs are followed, which also ends a looping chain.
            for (int guard = 0; guard < 128; guard++)
            {
                read(ebr * ss, s, 0, ss);
                if (s[510] != 0x55 || s[511] != 0xAA) return;
                byte type = s[446 + 4];
                long rel = BitConverter.ToUInt32(s, 446 + 8), cnt = BitConverter.ToUInt32(s, 446 + 12);
                // The first entry's start is relative to the current EBR.
                if (type != 0 && cnt > 0 && (ebr + rel + cnt) * ss <= size)
                {
                    PartitionInfo p = new PartitionInfo();
                    p.Number = number++; p.Offset = (ebr + rel) * ss; p.Length = cnt * ss;
                    p.TypeName = Disks.MbrTypeName(type);
                    list.Add(p);
                }
                // nächster EBR-Eintrag
                long nextRel = BitConverter.ToUInt32(s, 446 + 16 + 8), nextCnt = BitConverter.ToUInt32(s, 446 + 16 + 12);
                if (s[446 + 16 + 4] == 0 || nextCnt == 0) return;
                // The link entry's start is relative to the extended partition, and a zero type or
                // count ends the chain.
                ebr = extStart + nextRel;
            }
        }
    }
}
