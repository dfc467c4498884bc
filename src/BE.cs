/*
 * Reads big-endian integers from a byte array at an offset, composing 64-bit values from two
 * 32-bit reads.
 */
namespace DiskSnap;

/// <summary>Big-Endian-Lesehilfen.</summary>
static class BE
{
    public static ushort U16(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);
    public static uint U32(byte[] b, int o) => (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
    public static ulong U64(byte[] b, int o) => (ulong)U32(b, o) << 32 | U32(b, o + 4);
    /// <summary>
    /// Reinterprets the unsigned bits, so a first byte of 0x80 or higher gives a negative result.
    /// </summary>
    public static long I64(byte[] b, int o) => (long)U64(b, o);
}
