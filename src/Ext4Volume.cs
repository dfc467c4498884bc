/*
 * Reads an ext2/ext3/ext4 volume through the ReadFn callback for two purposes: building a
 * used-block bitmap for imaging, and browsing directories and copying files. Both paths first call
 * ReadMeta, which fills the geometry fields and the raw group descriptor table that the descriptor
 * helpers index into. Bitmap merges every group's on-disk block bitmap into one bit array. It then
 * forces all metadata blocks on and checks the clear bits against the groups' free counters.
 * Browsing starts at inode 2 and reads directories lazily, and file data is located by Runs, which
 * turns extent trees or classic indirect pointers into logical-to-physical runs for RunCopier.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace DiskSnap
{
    // Reader for ext2/ext3/ext4.
    internal partial class Ext4Volume : IFileSystem
    {
        private const uint CompatJournal = 0x0004, CompatSparseSuper2 = 0x0200;
        private const uint IncompatCompression = 0x0001, IncompatFiletype = 0x0002, IncompatRecover = 0x0004, IncompatJournalDev = 0x0008;
        private const uint IncompatMetaBg = 0x0010, IncompatExtents = 0x0040, Incompat64Bit = 0x0080, IncompatMmp = 0x0100;
        private const uint IncompatFlexBg = 0x0200, IncompatEaInode = 0x0400, IncompatDirData = 0x1000, IncompatCsumSeed = 0x2000;
        private const uint IncompatLargeDir = 0x4000, IncompatInlineData = 0x8000, IncompatEncrypt = 0x10000, IncompatCasefold = 0x20000;
        private const uint RoSparseSuper = 0x0001, RoGdtCsum = 0x0010, RoHasSnapshot = 0x0080, RoBigalloc = 0x0200, RoMetadataCsum = 0x0400;
        /// <summary>
        /// Incompatible-feature bits that Bitmap accepts without comment; RECOVER and MMP are added
        /// to it there so that each gets its own handling.
        /// </summary>
        private const uint KnownIncompat = 0x3E7C6;
        /// <summary>
        /// Bits tested against the 32-bit inode flags word that Flags reads at inode offset 32.
        /// </summary>
        private const uint InodeFlagEncrypt = 0x0800, InodeFlagExtents = 0x80000, InodeFlagInline = 0x10000000;

        private readonly ReadFn read;
        public int BlockSize;
        public long BlocksCount;
        public string Label = "";
        private uint firstDataBlock, blocksPerGroup, inodesPerGroup, inodesCount, freeInodes, backupBg1, backupBg2;
        private int inodeSize, descSize;
        private uint compat, incompat, roCompat;
        private ushort state;
        private int reservedGdt;
        private long groupCount, mmpBlock;
        /// <summary>
        /// Raw group descriptor table: descSize bytes per group, so group g starts at g * descSize.
        /// </summary>
        private byte[] gdt;
        private FsEntry root;

        public Ext4Volume(ReadFn reader) { read = reader; }

        // Distinguishes ext4 from ext2/ext3.
        public static string Variant(byte[] b, int off)
        {
            // off is the superblock's position in b, and the words at +92 and +96 are its compat
            // and incompat feature sets. Example: incompat 0x0042 contains the extents bit 0x40,
            // so the result is ext4 whatever the journal bit says.
            uint compat = BitConverter.ToUInt32(b, off + 92), incompat = BitConverter.ToUInt32(b, off + 96);
            if ((incompat & (IncompatExtents | Incompat64Bit | IncompatFlexBg)) != 0) return "ext4";
            return (compat & CompatJournal) != 0 ? "ext3" : "ext2";
        }

        /// <summary>
        /// Joins a 32-bit low half at lo with a high half at hi; the high half is read only for
        /// descriptors of 64 bytes or more. Example: descSize 64 and group 3 give offset 192, so
        /// the block bitmap low word is at 192 and the high word at 224.
        /// </summary>
        private long Desc64(long g, int lo, int hi)
        {
            int o = (int)(g * descSize);
            long v = BitConverter.ToUInt32(gdt, o + lo);
            if (descSize >= 64) v |= (long)BitConverter.ToUInt32(gdt, o + hi) << 32;
            return v;
        }
        private long BlockBitmap(long g) { return Desc64(g, 0, 32); }
        private long InodeBitmap(long g) { return Desc64(g, 4, 36); }
        private long InodeTable(long g) { return Desc64(g, 8, 40); }
        private ushort GroupFlags(long g) { return BitConverter.ToUInt16(gdt, (int)(g * descSize) + 18); }
        /// <summary>
        /// Free-block counter: 16 low bits at +12, plus 16 high bits at +44 in 64-byte descriptors.
        /// </summary>
        private long GroupFreeBlocks(long g)
        {
            int o = (int)(g * descSize);
            long v = BitConverter.ToUInt16(gdt, o + 12);
            if (descSize >= 64) v |= (long)BitConverter.ToUInt16(gdt, o + 44) << 16;
            return v;
        }

        /// <summary>
        /// Group 0 always holds the superblock. With sparse_super2, only the two recorded backup
        /// groups do. With sparse_super, groups 1 and exact powers of 3, 5 or 7 do, so 25 qualifies
        /// but 10 does not. Without either feature, every group does.
        /// </summary>
        private bool HasSuper(long g)
        {
            if (g == 0) return true;
            if ((compat & CompatSparseSuper2) != 0) return g == backupBg1 || g == backupBg2;
            return (roCompat & RoSparseSuper) == 0 || g == 1 || IsPower(g, 3) || IsPower(g, 5) || IsPower(g, 7);
        }
        /// <summary>
        /// Multiplies b upward until it reaches or passes n; true only on an exact hit. Example: n
        /// 27, b 3 gives 3, 9, 27 and returns true. n 1 returns false, which is why HasSuper tests
        /// g == 1 itself.
        /// </summary>
        private static bool IsPower(long n, int b)
        {
            long x = b;
            while (x < n) x *= b;
            return x == n;
        }

        // Builds the in-use bitmap of the volume; null with a reason when it cannot be trusted.
        public static VolBitmap BuildBitmap(ReadFn read, out string reason)
        {
            Ext4Volume v = new Ext4Volume(read);
            // Metadata errors become the reason with a null result instead of an exception.
            try { v.ReadMeta(); } catch (Exception e) { reason = e.Message; return null; }
            return v.Bitmap(out reason);
        }

        private VolBitmap Bitmap(out string reason)
        {
            reason = null;
            uint unknown = incompat & ~(KnownIncompat | IncompatRecover | IncompatMmp);
            if (unknown != 0) { reason = "unbekannte Dateisystem-Funktion 0x" + unknown.ToString("X"); return null; }
            if ((incompat & IncompatRecover) != 0) { reason = "Journal nicht abgeschlossen – Linux wurde nicht sauber heruntergefahren"; return null; }
            // State bit 1 must be set, meaning clean, and bit 2 must be clear, meaning no errors
            // recorded.
            if ((state & 1) == 0) { reason = "Dateisystem wurde nicht sauber ausgehängt"; return null; }
            if ((state & 2) != 0) { reason = "Dateisystem meldet Fehler (fsck empfohlen)"; return null; }
            // BIGALLOC changes block->cluster geometry; shared SNAPSHOT extents must stay resident too.
            if ((roCompat & (RoBigalloc | RoHasSnapshot)) != 0) { reason = "Bigalloc/Snapshots werden nicht unterstützt"; return null; }

            long n = BlocksCount;
            // The bits start after a 16-byte prefix. Block b is bit b % 8 of byte 16 + b / 8,
            // least significant bit first, the same order as ext bitmaps. Example: n 1000 gives 16
            // + 125 bytes, and block 13 is bit 5 of byte 17.
            byte[] raw = new byte[16 + (int)((n + 7) >> 3)];
            long free = 0;
            // The BLOCK_UNINIT group flag is honoured only when a group-checksum feature is
            // present.
            bool skipUninit = (roCompat & (RoGdtCsum | RoMetadataCsum)) != 0;
            byte[] buf = new byte[BlockSize];
            for (long g = 0; g < groupCount; g++)
            {
                // The last group is clipped to the volume. Example: firstDataBlock 1, 8192 blocks
                // per group, n 20000 and g 2 give gBase 16385 and cnt 3615.
                long gBase = firstDataBlock + g * blocksPerGroup;
                long cnt = Math.Min((long)blocksPerGroup, n - gBase);
                // Counters are summed for every group, skipped ones included, for the consistency
                // check at the end.
                free += GroupFreeBlocks(g);
                // BLOCK_UNINIT: the on-disk bitmap was never written; the group's metadata is marked below.
                if ((GroupFlags(g) & 2) != 0 && skipUninit) continue;
                long bb = BlockBitmap(g);
                // One bitmap address outside the volume rejects the whole bitmap.
                if (bb <= 0 || bb >= n) { reason = "Gruppe " + g + ": ungültige Bitmap-Adresse"; return null; }
                read(bb * BlockSize, buf, 0, BlockSize);
                // When the group starts on a byte boundary, whole bytes are copied directly and
                // only the cnt % 8 leftover bits go one by one. Otherwise, for example 1 KiB
                // volumes where gBase is 1, 8193 and so on, every bit is copied individually.
                if ((gBase & 7) == 0)
                {
                    int whole = (int)(cnt / 8);
                    Buffer.BlockCopy(buf, 0, raw, 16 + (int)(gBase / 8), whole);
                    for (long i = (long)whole * 8; i < cnt; i++)
                        if ((buf[i >> 3] & (1 << (int)(i & 7))) != 0) Set(raw, gBase + i);
                }
                else for (long i = 0; i < cnt; i++)
                    if ((buf[i >> 3] & (1 << (int)(i & 7))) != 0) Set(raw, gBase + i);
            }
            for (long b = 0; b < firstDataBlock; b++) Set(raw, b); // 1 KiB filesystems keep boot block 0 outside group 0.
            // Superblock copies with their GDT, the MMP block and all per-group bitmaps/inode tables
            // are always marked as in use.
            long gdtBlocks = (groupCount * descSize + BlockSize - 1) / BlockSize;
            // Example: 8192 inodes of 256 bytes at 4096-byte blocks span 512 table blocks.
            long tableBlocks = ((long)inodesPerGroup * inodeSize + BlockSize - 1) / BlockSize;
            for (long g = 0; g < groupCount; g++)
            {
                long gb = firstDataBlock + g * blocksPerGroup;
                // Marks the superblock block, the GDT blocks and the reserved GDT growth blocks
                // that follow it.
                if (HasSuper(g)) SetRange(raw, gb, 1 + gdtBlocks + reservedGdt, n);
                // SetRange clips to the volume, so an address past n marks nothing instead of
                // writing outside raw.
                SetRange(raw, BlockBitmap(g), 1, n);
                SetRange(raw, InodeBitmap(g), 1, n);
                SetRange(raw, InodeTable(g), tableBlocks, n);
            }
            if ((incompat & IncompatMmp) != 0 && mmpBlock > 0) SetRange(raw, mmpBlock, 1, n);

            long used = 0;
            // Counts set bits over the whole volume; n - used is then the number of blocks the
            // bitmap shows as free.
            for (long b = 0; b < n; b++) if ((raw[16 + (b >> 3)] & (1 << (int)(b & 7))) != 0) used++;
            long allocated = n - used;
            // More free blocks in the bitmaps than the group counters report means the bitmaps cannot be trusted.
            if (allocated > free) { reason = "Belegung widerspricht den Zählern des Dateisystems (" + (allocated - free) + " Blöcke)"; return null; }
            return new VolBitmap { ClusterSize = BlockSize, TotalClusters = n, Raw = raw };
        }
        /// <summary>
        /// Sets bit b using the 16-byte prefix layout described above.
        /// </summary>
        private static void Set(byte[] raw, long b) { raw[16 + (b >> 3)] |= (byte)(1 << (int)(b & 7)); }
        private static void SetRange(byte[] raw, long start, long count, long total)
        {
            // Starts at 0 even for a negative start and stops at total; a count of zero or less
            // marks nothing.
            for (long b = Math.Max(0, start); b < start + count && b < total; b++) Set(raw, b);
        }

        public void Load()
        {
            // ReadMeta must run before anything else uses the geometry or the descriptor table.
            ReadMeta();
            if ((incompat & IncompatCompression) != 0)
                throw new NotSupportedException("Komprimiertes ext2 wird nicht unterstützt");
            // Inode 2 is the ext root directory; its children are read on demand by Children.
            root = new FsEntry { Ext = true, IsDir = true, Inode = 2, Name = "" };
        }
        public FsEntry Root { get { return root; } }
        public string Summary
        {
            get
            {
                // Inodes in use, taken from the superblock counters rather than counted.
                long used = (long)inodesCount - freeInodes;
                return (Label.Length > 0 ? Label + "  ·  " : "") + used.ToString("N0") + " Dateien und Ordner  ·  Blockgröße " + BlockSize + " Byte";
            }
        }
        public bool MayHaveSubdirs(FsEntry dir)
        {
            // An unread directory is assumed to have subdirectories so it can be shown as
            // expandable without reading the disk.
            if (!dir.Loaded) return true;
            foreach (FsEntry e in dir.Children) if (e.IsDir) return true;
            return false;
        }

        public List<FsEntry> Children(FsEntry dir)
        {
            // Results are cached on the entry. A directory with ProblemText gets an empty list and
            // is still marked loaded.
            if (dir.Loaded) return dir.Children;
            List<FsEntry> list = new List<FsEntry>();
            if (dir.ProblemText == null)
            {
                byte[] ino = ReadInode(dir.Inode);
                byte[] data = DirectoryData(ino);
                // Inline directories skip the first 4 bytes of the 60-byte inode area. Block
                // directories are parsed one block at a time, so no record can run across a block
                // end.
                if ((Flags(ino) & InodeFlagInline) != 0) ParseDirBlock(data, 4, data.Length, list);
                else for (int p = 0; p < data.Length; p += BlockSize)
                    ParseDirBlock(data, p, Math.Min(data.Length, p + BlockSize), list);
            }
            dir.Children = list;
            dir.Loaded = true;
            return list;
        }

        private void ParseDirBlock(byte[] data, int pos, int end, List<FsEntry> list)
        {
            // Each record holds inode u32, record length u16 and name length at +6, with the name
            // at +8. A record length under 8 or one running past end stops parsing, which also
            // prevents an endless loop.
            while (pos + 8 <= end)
            {
                uint ino = BitConverter.ToUInt32(data, pos);
                int recLen = BitConverter.ToUInt16(data, pos + 4);
                int nameLen = data[pos + 6];
                if (recLen < 8 || pos + recLen > end) break;
                // Skips deleted records with inode 0, empty names, names that overrun the block
                // and inode numbers above inodesCount.
                if (ino != 0 && nameLen > 0 && pos + 8 + nameLen <= end && ino <= inodesCount)
                {
                    string name = Encoding.UTF8.GetString(data, pos + 8, nameLen);
                    if (name != "." && name != "..") list.Add(MakeEntry(ino, name));
                }
                pos += recLen;
            }
        }

        /// <summary>
        /// Reads each child's inode when the directory is listed, to get its type, size and time. A
        /// read failure becomes ProblemText, so one bad inode does not stop the listing.
        /// </summary>
        private FsEntry MakeEntry(uint inoNr, string name)
        {
            FsEntry e = new FsEntry { Ext = true, Inode = inoNr, Name = name };
            try
            {
                byte[] ino = ReadInode(inoNr);
                // The high four mode bits give the type: 0x4000 directory, 0x8000 regular file,
                // 0xA000 symbolic link.
                int type = BitConverter.ToUInt16(ino, 0) & 0xF000;
                e.IsDir = type == 0x4000;
                e.Size = e.IsDir ? 0 : SizeOf(ino);
                uint mtime = BitConverter.ToUInt32(ino, 16);
                // mtime is Unix seconds at inode offset 16; 0 maps to DateTime.MinValue.
                e.Modified = mtime == 0 ? DateTime.MinValue : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(mtime).ToLocalTime();
                uint f = Flags(ino);
                if ((f & InodeFlagEncrypt) != 0) e.ProblemText = "verschlüsselt (fscrypt)"; // encrypted inodes cannot be read as plaintext
                else if (type == 0xA000) e.ProblemText = "symbolischer Link";
                else if (type != 0x8000 && type != 0x4000) e.ProblemText = "Gerätedatei oder Sonderdatei";
                else if (!e.IsDir && (f & InodeFlagInline) != 0 && e.Size > 60)
                    // Inline data beyond 60 bytes continues in an extended attribute.
                    e.ProblemText = "Inline-Daten im erweiterten Attribut";
            }
            catch (Exception x) { e.ProblemText = "Inode nicht lesbar: " + x.Message; }
            return e;
        }

        public void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled)
        {
            // Entries carrying a Problem cannot be copied and throw instead.
            if (e.Problem != null) throw new NotSupportedException(e.Problem);
            byte[] ino = ReadInode(e.Inode);
            long size = SizeOf(ino);
            if ((Flags(ino) & InodeFlagInline) != 0)
            {
                // Inline file data is read from the inode's 60-byte area at offset 40, limited to
                // the smaller of size and 60. Progress is reported once with the full size.
                output.Write(ino, 40, (int)Math.Min(size, 60));
                if (progress != null) progress(size);
                return;
            }
            RunCopier.Copy(read, BlockSize, Runs(ino), size, size, output, progress, cancelled);
        }

        // ---------- inodes ----------

        private byte[] ReadInode(uint nr)
        {
            // Inode numbers start at 1. Example: 8192 inodes per group and nr 8193 give group 1,
            // index 0, read from the start of group 1's inode table.
            if (nr == 0 || nr > inodesCount) throw new InvalidDataException("Ungültige Inode " + nr);
            long g = (nr - 1) / inodesPerGroup, idx = (nr - 1) % inodesPerGroup;
            byte[] ino = new byte[inodeSize];
            read(InodeTable(g) * BlockSize + idx * inodeSize, ino, 0, inodeSize);
            return ino;
        }
        private static uint Flags(byte[] ino) { return BitConverter.ToUInt32(ino, 32); }
        private static long SizeOf(byte[] ino)
        {
            // Size is the 32-bit low word at offset 4 joined with the high word at offset 108.
            long size = (long)BitConverter.ToUInt32(ino, 4);
            size |= (long)BitConverter.ToUInt32(ino, 108) << 32;
            return size;
        }

        // Returns the directory's data bytes, whether in inline-data form or ordinary blocks.
        private byte[] DirectoryData(byte[] ino)
        {
            long size = SizeOf(ino);
            // An inline directory always yields all 60 bytes, whatever the recorded size.
            if ((Flags(ino) & InodeFlagInline) != 0)
            {
                byte[] d = new byte[60];
                Buffer.BlockCopy(ino, 40, d, 0, 60);
                return d;
            }
            // The 512 MiB cap also keeps size within the int capacity given to MemoryStream.
            if (size > 512L * 1024 * 1024) throw new InvalidDataException("Verzeichnis unplausibel groß.");
            MemoryStream ms = new MemoryStream((int)size);
            RunCopier.Copy(read, BlockSize, Runs(ino), size, size, ms, null, null);
            return ms.ToArray();
        }

        // Returns logical-to-physical runs as {logical, physical, length}; physical < 0 is a hole.
        private List<long[]> Runs(byte[] ino)
        {
            List<long[]> runs = new List<long[]>();
            // With extents, the tree root is the 60-byte inode area at offset 40.
            if ((Flags(ino) & InodeFlagExtents) != 0)
            {
                byte[] r = new byte[60];
                Buffer.BlockCopy(ino, 40, r, 0, 60);
                ParseExtents(r, 0, runs, 0);
            }
            else
            {
                // Classic indirect blocks.
                List<long[]> pairs = new List<long[]>(); // logical, physical
                long logical = 0;
                // Twelve direct pointers sit at offsets 40 to 87, followed by the single, double
                // and triple indirect pointers. A zero pointer is a hole, which AddPtr leaves out.
                for (int i = 0; i < 12; i++) { AddPtr(pairs, logical, BitConverter.ToUInt32(ino, 40 + i * 4)); logical++; }
                logical = Indirect(BitConverter.ToUInt32(ino, 88), 1, logical, pairs);
                logical = Indirect(BitConverter.ToUInt32(ino, 92), 2, logical, pairs);
                logical = Indirect(BitConverter.ToUInt32(ino, 96), 3, logical, pairs);
                // Joins pairs in which logical and physical both advance by one. Example: (0,500),
                // (1,501), (3,700) become {0,500,2} and {3,700,1}.
                foreach (long[] p in pairs)
                {
                    long[] last = runs.Count > 0 ? runs[runs.Count - 1] : null;
                    if (last != null && last[0] + last[2] == p[0] && last[1] + last[2] == p[1]) last[2]++;
                    else runs.Add(new long[] { p[0], p[1], 1 });
                }
            }
            // Extent leaves can arrive in tree order, so runs are sorted by logical block for the
            // copier.
            runs.Sort((a, b) => a[0].CompareTo(b[0]));
            return runs;
        }
        private static void AddPtr(List<long[]> pairs, long logical, uint phys)
        {
            if (phys != 0) pairs.Add(new long[] { logical, phys });
        }
        private long Indirect(uint block, int level, long logical, List<long[]> pairs)
        {
            // per is the number of pointers per block, and span is the number of logical blocks
            // each pointer covers at this level. Example: 4096-byte blocks give per 1024, and at
            // level 2 span is 1024, so the block covers 1,048,576 logical blocks.
            long per = BlockSize / 4, span = 1;
            for (int i = 1; i < level; i++) span *= per;
            // A missing or out-of-range subtree still advances logical by its full coverage, so
            // later pointers keep their correct logical numbers.
            if (block == 0 || block >= BlocksCount) return logical + per * span; // unallocated subtree = holes
            byte[] buf = new byte[BlockSize];
            read(block * BlockSize, buf, 0, BlockSize);
            for (int i = 0; i < per; i++)
            {
                uint ptr = BitConverter.ToUInt32(buf, i * 4);
                if (level == 1) AddPtr(pairs, logical, ptr);
                else Indirect(ptr, level - 1, logical, pairs);
                logical += span;
            }
            return logical;
        }

        private void ParseExtents(byte[] node, int off, List<long[]> runs, int depthGuard)
        {
            // Extent nodes are depth <= 5 and only depth-0 entries describe data: interior blocks must
            // never be copied as if they were file content.
            if (depthGuard > 6) throw new InvalidDataException("Extent-Baum zu tief.");
            // Node header: magic 0xF30A, entry count at +2, depth at +6, then 12-byte entries from
            // +12.
            if (BitConverter.ToUInt16(node, off) != 0xF30A) throw new InvalidDataException("Extent-Baum beschädigt.");
            int entries = BitConverter.ToUInt16(node, off + 2);
            int depth = BitConverter.ToUInt16(node, off + 6);
            for (int i = 0; i < entries; i++)
            {
                int o = off + 12 + i * 12;
                // Stops at the end of the buffer; the 60-byte inode root has room for four
                // entries.
                if (o + 12 > node.Length) break;
                if (depth == 0)
                {
                    long logical = BitConverter.ToUInt32(node, o);
                    int len = BitConverter.ToUInt16(node, o + 4);
                    // Leaf entry: first logical block at +0, length at +4, physical start as 16
                    // high bits at +6 and 32 low bits at +8.
                    long phys = ((long)BitConverter.ToUInt16(node, o + 6) << 32) | BitConverter.ToUInt32(node, o + 8);
                    // A length above 0x8000 marks an unwritten extent that is copied as a hole.
                    // Example: 0x8005 is 5 unwritten blocks, while exactly 0x8000 stays 32768
                    // written blocks.
                    bool unwritten = len > 0x8000;
                    if (unwritten) len -= 0x8000;
                    runs.Add(new long[] { logical, unwritten ? -1 : phys, len });
                }
                else
                {
                    // Index entry: child block as 32 low bits at +4 and 16 high bits at +8; the
                    // child must lie inside the volume before it is read.
                    long child = ((long)BitConverter.ToUInt16(node, o + 8) << 32) | BitConverter.ToUInt32(node, o + 4);
                    if (child <= 0 || child >= BlocksCount) throw new InvalidDataException("Extent-Verweis ungültig.");
                    byte[] cb = new byte[BlockSize];
                    read(child * BlockSize, cb, 0, BlockSize);
                    ParseExtents(cb, 0, runs, depthGuard + 1);
                }
            }
        }
    }
}
