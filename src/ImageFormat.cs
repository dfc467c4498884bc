namespace DiskSnap;

/// <summary>Shared names for the saved image and chunk formats.</summary>
static class ImageFormat
{
    /// <summary>Header magic.</summary>
    public const string Magic = "DSNAP001";

    /// <summary>Footer magic.</summary>
    public const string FooterMagic = "DSNAPEND";

    /// <summary>Block-index section magic.</summary>
    public const string IndexMagic = "DSNAPIX1";

    /// <summary>Header size (4 KiB).</summary>
    public const int HeaderSize = 4096;

    /// <summary>Chunk magic: ASCII "CHNK" (little-endian).</summary>
    public const uint ChunkMagic = 0x4B4E4843;

    /// <summary>Chunk record header size (magic + kind + offset + rawLen + storedLen).</summary>
    public const int RecordHeaderSize = 21;   // 4 magic + 1 kind + 8 imageOffset + 4 rawLen + 4 storedLen

    /// <summary>Skipped chunk.</summary>
    public const byte TypeSkip = 0;

    /// <summary>Zero data.</summary>
    public const byte TypeZero = 1;

    /// <summary>Uncompressed raw data.</summary>
    public const byte TypeRaw = 2;

    /// <summary>Deflate compressed (System.IO.Compression.Deflate).</summary>
    public const byte TypeDeflate = 3;

    /// <summary>Manifest flag: capture is complete.</summary>
    public const int FlagComplete = 1;

    /// <summary>Manifest flag: content is collected from used space only.</summary>
    public const int FlagUsedOnly = 2;

    /// <summary>Manifest flag: chunks are compressed.</summary>
    public const int FlagCompressed = 4;

    /// <summary>Manifest flag: chunks are encrypted.</summary>
    public const int FlagEncrypted = 8;

    /// <summary>Reference chunk: bytes taken from a base image.</summary>
    public const byte TypeRef = 4;

    /// <summary>LZ4 compressed.</summary>
    public const byte TypeLz4 = 5;

    /// <summary>Highest valid chunk type value.</summary>
    public const byte MaxType = 5;

    /// <summary>Block-chain section magic.</summary>
    public const string ChainMagic = "DSCHAIN1";

    /// <summary>Byte offset of the chain section in the header.</summary>
    public const int ChainOffset = 3296;

    /// <summary>Block hash section magic.</summary>
    public const string HashMagic = "DSNAPHS1";

    /// <summary>Block hash size in bytes.</summary>
    public const int HashSize = 16;

    /// <summary>Encryption section magic.</summary>
    public const string CryptoMagic = "DSCRYPT1";

    /// <summary>Byte offset of the encryption section in the header.</summary>
    public const int CryptoOffset = 3584;

    /// <summary>Byte offset of the manifest hash in the header.</summary>
    public const int CryptoMacOffset = 3672;
}

/// <summary>(offset, length) callback.</summary>
delegate void MarkFn(long offset, long length);

/// <summary>Random-access read callback.</summary>
delegate void ReadFn(long offset, byte[] buf, int off, int count);

/// <summary>Random-access write callback.</summary>
delegate void WriteFn(long offset, byte[] buf, int count);
