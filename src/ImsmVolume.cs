/*
 * Describes one RAID volume found on a set of disks: its geometry, the disk number assigned to
 * each member slot, and whether it can be read with the members present. MemberDisk holds one
 * entry per member slot, and a negative value marks a missing disk. Complete, Missing,
 * MemberDiskNumbers, Readable and Describe are all computed from that array. Open refuses to
 * return a RaidDevice while Problem is set.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DiskSnap
{
    internal class ImsmVolume
    {
        public string Name = "";
        public int Level;
        public int MemberCount;
        public long Sectors;
        public long Pba;
        public int StripSectors;
        public uint Family;
        public string OrderNote = "";
        /// <summary>
        /// One entry per member slot in member order: the disk number, or a negative value when
        /// that member is missing.
        /// </summary>
        public int[] MemberDisk;
        public List<int> FamilyDisks = new List<int>();
        /// <summary>
        /// When non-null, Open throws an InvalidOperationException with this text as its message.
        /// </summary>
        public string Problem;
        public int[] OrdSlots; 
        public bool Ambiguous;
        public long SizeBytes
        {
            get
            {
                // Sectors are counted as 512 bytes each.
                return Sectors * 512L;
            }
        }
        public string LevelName
        {
            get
            {
                return "RAID " + Level;
            }
        }
        public bool Complete
        {
            get
            {
                foreach (int m in MemberDisk)
                {
                    if (m < 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        public int Missing
        {
            get
            {
                int n = 0;
                foreach (int m in MemberDisk)
                {
                    if (m < 0)
                    {
                        n++;
                    }
                }
                return n;
            }
        }
        public List<int> MemberDiskNumbers
        {
            get
            {
                List<int> r = new List<int>();
                foreach (int m in MemberDisk)
                {
                    if (m >= 0)
                    {
                        r.Add(m);
                    }
                }
                return r;
            }
        }
        // Bei RAID 10 lesbar, solange in jedem Spiegelpaar noch mindestens eine Platte da ist:
        public bool Readable
        {
            get
            {
                if (Level == 0)
                {
                    return this.Complete;
                }
                if (Level == 1)
                {
                    // RAID 1 needs at least one member present.
                    return this.Missing < MemberCount;
                }
                if (Level == 5)
                {
                    // RAID 5 tolerates a single missing member.
                    return Missing <= 1;
                }
                if (Level == 10)
                {
                    // Slots 2i and 2i+1 form a pair: {3, -1, -1, 5} is readable because each pair
                    // keeps one disk, but {-1, -1, 2, 4} is not.
                    for (int i = 0; i < MemberCount / 2; i++)
                    {
                        if (MemberDisk[2 * i] < 0 && MemberDisk[2 * i + 1] < 0)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                // Any other level counts as unreadable.
                return false;
            }
        }
        public string Describe()
        {
            StringBuilder b = new StringBuilder();
            // Gives, for example, "RAID 1 „Data“, 2 Platten (Datenträger 0, fehlt)"; the order
            // part is appended only when OrderNote is non-empty.
            b.Append(LevelName).Append(" „").Append(Name).Append("“, ").Append(MemberCount).Append(" Platten (");
            for (int i = 0; i < MemberDisk.Length; i++)
            {
                if (i > 0)
                {
                    b.Append(", ");
                }
                b.Append(MemberDisk[i] >= 0 ? "Datenträger " + MemberDisk[i] : "fehlt");
            }
            b.Append(")");
            if (OrderNote.Length > 0)
            {
                b.Append(", Reihenfolge ").Append(OrderNote);
            }
            return b.ToString();
        }

        // Den RAID-Inhalt als lesbares/beschreibbares Gerät öffnen.
        public RaidDevice Open(bool write)
        {
            if (Problem != null)
            {
                throw new InvalidOperationException(Problem);
            }
            return new RaidDevice(this, write);
        }
    }
}
