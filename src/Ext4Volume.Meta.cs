/*
 * Reads the ext superblock at byte 1024, rejects implausible values, and fills the class's size,
 * count and feature fields. It then loads the whole group descriptor table into gdt, taking each
 * descriptor block either from just after the superblock or, with meta_bg, from the start of its
 * meta group.
 */
using System;
using System.IO;
using System.Text;

namespace DiskSnap
{
    // ext2/3/4: Superblock und Gruppendeskriptoren.
    internal partial class Ext4Volume
    {
        /// <summary>Liest den Superblock bei 1024 und die Gruppendeskriptortabelle.</summary>
        private void ReadMeta()
        {
            byte[] sb = new byte[1024];
            read(1024, sb, 0, 1024);
            if (BitConverter.ToUInt16(sb, 56) != 0xEF53) throw new InvalidDataException("Kein ext2/3/4-Dateisystem.");
            uint logBlock = BitConverter.ToUInt32(sb, 24);
            if (logBlock > 6) throw new InvalidDataException("ext-Superblock ist unplausibel (Blockgröße).");
            // 1024 shifted by the log value: 2 gives 4096, and the allowed maximum of 6 gives
            // 65536.
            BlockSize = 1024 << (int)logBlock;
            inodesCount = BitConverter.ToUInt32(sb, 0);
            freeInodes = BitConverter.ToUInt32(sb, 16);
            firstDataBlock = BitConverter.ToUInt32(sb, 20);
            blocksPerGroup = BitConverter.ToUInt32(sb, 32);
            inodesPerGroup = BitConverter.ToUInt32(sb, 40);
            state = BitConverter.ToUInt16(sb, 58);
            inodeSize = BitConverter.ToUInt32(sb, 76) >= 1 ? BitConverter.ToUInt16(sb, 88) : 128;
            compat = BitConverter.ToUInt32(sb, 92);
            incompat = BitConverter.ToUInt32(sb, 96);
            roCompat = BitConverter.ToUInt32(sb, 100);
            Label = Encoding.UTF8.GetString(sb, 120, 16).TrimEnd('\0').Trim();
            reservedGdt = BitConverter.ToUInt16(sb, 206);
            // Without the 64-bit feature, descriptors are 32 bytes; with it, the stored size is
            // used, but never less than 32.
            descSize = (incompat & Incompat64Bit) != 0 ? Math.Max((int)BitConverter.ToUInt16(sb, 254), 32) : 32;
            BlocksCount = BitConverter.ToUInt32(sb, 4);
            if ((incompat & Incompat64Bit) != 0) BlocksCount |= (long)BitConverter.ToUInt32(sb, 336) << 32;
            mmpBlock = (long)BitConverter.ToUInt64(sb, 360);
            backupBg1 = BitConverter.ToUInt32(sb, 0x24C);
            backupBg2 = BitConverter.ToUInt32(sb, 0x250);
            if (blocksPerGroup == 0 || inodesPerGroup == 0 || inodeSize < 128 || inodeSize > BlockSize
                || descSize > 1024 || BlocksCount <= firstDataBlock)
                throw new InvalidDataException("ext-Superblock ist unplausibel.");
            // Rounds up: 100000 blocks, first data block 0 and 32768 blocks per group give (100000
            // + 32767) / 32768 = 4 groups.
            groupCount = (BlocksCount - firstDataBlock + blocksPerGroup - 1) / blocksPerGroup;
            if (groupCount * descSize > int.MaxValue) throw new InvalidDataException("ext-Superblock ist unplausibel (Gruppen).");

            // Die Tabelle folgt dem Superblock-Block; mit meta_bg liegt ab s_first_meta_bg je ein
            // Deskriptorblock am Anfang jeder Metagruppe.
            gdt = new byte[groupCount * descSize];
            int perBlock = BlockSize / descSize;
            long gdtBlocks = (groupCount + perBlock - 1) / perBlock;
            long firstMeta = (incompat & IncompatMetaBg) != 0 ? BitConverter.ToUInt32(sb, 260) : gdtBlocks;
            byte[] blk = new byte[BlockSize];
            for (long i = 0; i < gdtBlocks; i++)
            {
                // Below firstMeta, block i directly follows the superblock's block. From firstMeta
                // on, it is the first block of group i * perBlock, or one block later when
                // HasSuper is true for that group.
                long at = i < firstMeta ? firstDataBlock + 1 + i : firstDataBlock + i * perBlock * blocksPerGroup + (HasSuper(i * perBlock) ? 1 : 0);
                read(at * BlockSize, blk, 0, BlockSize);
                long pos = i * BlockSize;
                // The last block is copied only up to the end of gdt, whose length is rarely a
                // multiple of BlockSize.
                Buffer.BlockCopy(blk, 0, gdt, (int)pos, (int)Math.Min(BlockSize, gdt.Length - pos));
            }
        }
    }
}
