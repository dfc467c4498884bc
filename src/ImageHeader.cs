/*
 * Holds the fields of one fixed-size image header block and converts them to and from bytes.
 * ToBytes writes the base fields and the metadata, then a chain section at ChainOffset for chained
 * images and a crypto section at CryptoOffset for encrypted ones. It finishes with the header MAC
 * over everything before CryptoMacOffset. Parse reads the same layout back, checks magic, CRC,
 * version and parameter ranges, and keeps the raw bytes for ImageCrypto.Unlock. Metadata is
 * newline-separated key=value text; for encrypted images it stays empty until a key decrypts
 * MetaCipher. The helpers at the end build that text from a disk description and read values back
 * out of it.
 */
using System;
using System.IO;
using System.Text;

namespace DiskSnap
{
    /// <summary>
    /// Instances are mutable and passed by reference: ImageCrypto.Create, ApplyMeta and ToBytes all
    /// write into the header they are given.
    /// </summary>
    internal class ImageHeader
    {
        // ---- Formatversionen ------------------------------------------------------
        // 1: Grundformat (unverschlüsselt), 2: verschlüsselt, 3: Kettenformat für
        // differenzielle Sicherungen.
        public int Version = 1;
        public int SectorSize;
        public long DiskSize;
        public int ChunkSize;
        public int Flags;
        public long ChunkCount;
        public DateTime Created;
        public string Meta = "";         // Zeilen key=value
        public long StoredBytes;
        public long DataBytes;           // Bytes belegter Daten (ohne leere Blöcke)

        // ---- Verschlüsselung (ab Version 2) ---------------------------------------
        public int KdfTime;
        /// <summary>
        /// Parse rejects memory values outside 8192–4194304 KiB, lanes outside 1–16 and times
        /// outside 1–64.
        /// </summary>
        public int KdfMemoryKiB;
        public int KdfLanes;
        public byte[] KdfSalt;           // 32 Byte
        public byte[] KeyCheck;          // 32 Byte – HMAC(macKey, verifyLabel)
        public byte[] HeaderMac;         // 32 Byte – HMAC(macKey, Header[0..3672)) – Integrität
        public byte[] MetaCipher;        // verschlüsselte Metadaten
        /// <summary>
        /// Set only by Parse; headers built in memory have no Raw, so Unlock works only on parsed
        /// headers.
        /// </summary>
        public byte[] Raw;               // 4096-Byte-Original des Headerblocks (für die Prüfung)

        // ---- Kettenformat für differenzielle Sicherungen ---------------------------
        // Kind: 0 = Einzelsicherung, 1 = Voll, 2 = Differenziell, 3 = Inkrementell
        public int Kind;
        /// <summary>
        /// RandomImage checks a parent's ImageId against the child's ParentId, and Guid.Empty in
        /// ParentId means there is no parent. BaseId is only written and read here.
        /// </summary>
        public Guid ImageId, ParentId, BaseId;
        public string ParentName = "";       // Dateiname der Vorgänger-Sicherung
        public long HashOffset;              // Dateibereich der Blockprüfsummen-Datei (0 = keine)

        /// <summary>
        /// Any nonzero Kind counts as chained, but Parse admits only 1–3.
        /// </summary>
        public bool Chained { get { return Kind != 0; } }
        public string KindName { get { return Kind == 1 ? "Voll" : Kind == 2 ? "Differentiell" : Kind == 3 ? "Inkrementell" : "Einzel"; } }

        public bool Complete { get { return (Flags & ImageFormat.FlagComplete) != 0; } }  // fertig geschrieben?
        public bool Encrypted { get { return (Flags & ImageFormat.FlagEncrypted) != 0; } } // verschlüsselt?
        /// <summary>
        /// True for an encrypted header after Parse until ApplyMeta has run. It is also true when
        /// the decrypted metadata is empty.
        /// </summary>
        public bool Locked { get { return Encrypted && Meta.Length == 0; } }

        /// <summary>
        /// Without a key, only unencrypted headers can be serialised; encrypted ones throw.
        /// </summary>
        public byte[] ToBytes() { return ToBytes(null); }

        public byte[] ToBytes(ImageCrypto crypto)
        {
            // Base layout in BitConverter byte order: magic 0–7, version 8, sector size 12, disk
            // size 16, chunk size 24, flags 28, chunk count 32, creation ticks 40, stored bytes
            // 48, data bytes 56, metadata length 64, CRC 68, metadata text from 72.
            byte[] b = new byte[ImageFormat.HeaderSize];
            Encoding.ASCII.GetBytes(ImageFormat.Magic, 0, 8, b, 0);
            BitConverter.GetBytes(Version).CopyTo(b, 8);
            BitConverter.GetBytes(SectorSize).CopyTo(b, 12);
            BitConverter.GetBytes(DiskSize).CopyTo(b, 16);
            BitConverter.GetBytes(ChunkSize).CopyTo(b, 24);
            BitConverter.GetBytes(Flags).CopyTo(b, 28);
            BitConverter.GetBytes(ChunkCount).CopyTo(b, 32);
            // Stored as UTC ticks; Parse converts them back to local time.
            BitConverter.GetBytes(Created.ToUniversalTime().Ticks).CopyTo(b, 40);
            BitConverter.GetBytes(StoredBytes).CopyTo(b, 48);
            BitConverter.GetBytes(DataBytes).CopyTo(b, 56);
            // Chained headers are raised to version 3 and the version is written again. This also
            // changes this object's Version field.
            if (Chained && Version < 3) Version = 3;
            BitConverter.GetBytes(Version).CopyTo(b, 8);

            byte[] meta = Encoding.UTF8.GetBytes(Meta);
            // The metadata area ends where the next section begins: at ChainOffset for chained
            // images, at CryptoOffset for images that are only encrypted, otherwise at the end of
            // the block. The first 72 bytes hold the fixed fields.
            int metaLimit = Chained ? ImageFormat.ChainOffset : Encrypted ? ImageFormat.CryptoOffset : ImageFormat.HeaderSize;
            if (Encrypted)
            {
                if (crypto == null) throw new InvalidOperationException("Schlüssel fehlt.");
                int cap = metaLimit - 72;
                // Truncation happens before encryption, and CTR keeps the length, so the stored
                // length equals the ciphertext length.
                if (meta.Length > cap) { byte[] cut = new byte[cap]; Buffer.BlockCopy(meta, 0, cut, 0, cap); meta = cut; }
                meta = crypto.EncryptMeta(meta);                 // nur der Metadatenbereich
            }
            // Unencrypted metadata that does not fit is cut here, and n records the shortened
            // length.
            int n = Math.Min(meta.Length, metaLimit - 72);
            BitConverter.GetBytes(n).CopyTo(b, 64);
            Buffer.BlockCopy(meta, 0, b, 72, n);
            // The CRC covers bytes 0–67 only, which means the fixed fields and the metadata
            // length. It is written before the chain and crypto sections are filled.
            BitConverter.GetBytes(Crc32.Compute(b, 0, 68)).CopyTo(b, 68);

            if (Chained)
            {
                // Offsets relative to o: magic 0, kind 8, image/parent/base GUIDs at 12, 28 and
                // 44, hash offset 60, a 16-bit name length at 68, the name bytes from 70.
                int o = ImageFormat.ChainOffset;                 // Kettenabschnitt
                Encoding.ASCII.GetBytes(ImageFormat.ChainMagic, 0, 8, b, o);
                BitConverter.GetBytes(Kind).CopyTo(b, o + 8);
                ImageId.ToByteArray().CopyTo(b, o + 12);
                ParentId.ToByteArray().CopyTo(b, o + 28);
                BaseId.ToByteArray().CopyTo(b, o + 44);
                BitConverter.GetBytes(HashOffset).CopyTo(b, o + 60);
                byte[] pn = Encoding.UTF8.GetBytes(ParentName ?? "");
                // The parent name is cut to 200 bytes, the same limit Parse clamps to.
                int pl = Math.Min(pn.Length, 200);
                BitConverter.GetBytes((short)pl).CopyTo(b, o + 68);
                Buffer.BlockCopy(pn, 0, b, o + 70, pl);
            }
            if (Encrypted)
            {
                int o = ImageFormat.CryptoOffset;                // Verschlüsselungsabschnitt
                // Offsets relative to o: magic 0, scheme 8, KDF time 12, memory 16, lanes 20, salt
                // 24–55, key check 56–87.
                Encoding.ASCII.GetBytes(ImageFormat.CryptoMagic, 0, 8, b, o);
                BitConverter.GetBytes(2).CopyTo(b, o + 8);       // Schema: 2 = Argon2id + AES-CTR + HMAC
                BitConverter.GetBytes(KdfTime).CopyTo(b, o + 12);
                BitConverter.GetBytes(KdfMemoryKiB).CopyTo(b, o + 16);
                BitConverter.GetBytes(KdfLanes).CopyTo(b, o + 20);
                Buffer.BlockCopy(KdfSalt, 0, b, o + 24, 32);
                Buffer.BlockCopy(KeyCheck, 0, b, o + 56, 32);
                // This must run last, because the MAC covers every byte before CryptoMacOffset,
                // including the metadata ciphertext, the chain section and the crypto fields
                // written above. The result is also stored in HeaderMac.
                HeaderMac = crypto.HeaderMacFor(b);
                Buffer.BlockCopy(HeaderMac, 0, b, ImageFormat.CryptoMacOffset, 32);
            }
            return b;
        }

        public static ImageHeader Parse(byte[] b)
        {
            // A short buffer or wrong magic is rejected before anything else is read.
            if (b.Length < ImageFormat.HeaderSize || Encoding.ASCII.GetString(b, 0, 8) != ImageFormat.Magic)
                throw new InvalidDataException("Keine gültige DiskSnap-Imagedatei.");
            // The CRC is checked before any field is trusted.
            if (BitConverter.ToUInt32(b, 68) != Crc32.Compute(b, 0, 68))
                throw new InvalidDataException("Image-Header ist beschädigt (Prüfsumme falsch).");
            ImageHeader h = new ImageHeader();
            h.Version = BitConverter.ToInt32(b, 8);
            h.SectorSize = BitConverter.ToInt32(b, 12);
            h.DiskSize = BitConverter.ToInt64(b, 16);
            h.ChunkSize = BitConverter.ToInt32(b, 24);
            h.Flags = BitConverter.ToInt32(b, 28);
            h.ChunkCount = BitConverter.ToInt64(b, 32);
            h.Created = new DateTime(BitConverter.ToInt64(b, 40), DateTimeKind.Utc).ToLocalTime();
            h.StoredBytes = BitConverter.ToInt64(b, 48);
            h.DataBytes = BitConverter.ToInt64(b, 56);
            // The stored length is clamped later against the metadata area, so negative or
            // oversized values cannot read past it.
            int metaLen = BitConverter.ToInt32(b, 64);
            // Versionen 1–3 können geschrieben worden sein – die Original-Headerbytes bleiben
            // für die Header-MAC-Prüfung aufgehoben.
            if (h.Version < 1 || h.Version > 3)
                throw new InvalidDataException("Nicht unterstützte Image-Version " + h.Version +
                    " – bitte eine neuere DiskSnap-Version verwenden.");
            // The clone keeps the bytes exactly as read, so Unlock can MAC them as they are,
            // without serialising the header again.
            h.Raw = (byte[])b.Clone();

            int metaLimit = ImageFormat.HeaderSize;
            // Only version 3 has a chain section, and there the metadata area ends at ChainOffset.
            if (h.Version == 3)
            {
                int o = ImageFormat.ChainOffset;
                if (Encoding.ASCII.GetString(b, o, 8) != ImageFormat.ChainMagic)
                    throw new InvalidDataException("Kettendaten im Image-Header sind beschädigt.");
                h.Kind = BitConverter.ToInt32(b, o + 8);
                byte[] g = new byte[16];
                Buffer.BlockCopy(b, o + 12, g, 0, 16); h.ImageId = new Guid(g);
                Buffer.BlockCopy(b, o + 28, g, 0, 16); h.ParentId = new Guid(g);
                Buffer.BlockCopy(b, o + 44, g, 0, 16); h.BaseId = new Guid(g);
                h.HashOffset = BitConverter.ToInt64(b, o + 60);
                // The name length is clamped to 0–200, so a damaged value cannot read outside the
                // chain section.
                int pl = Math.Max(0, Math.Min(200, (int)BitConverter.ToInt16(b, o + 68)));
                h.ParentName = Encoding.UTF8.GetString(b, o + 70, pl);
                // Kind 0 (single backup) is not valid in a version-3 header.
                if (h.Kind < 1 || h.Kind > 3) throw new InvalidDataException("Unbekannte Sicherungsart im Image-Header.");
                metaLimit = o;
            }
            if (h.Encrypted && h.Version >= 2)
            {
                int o = ImageFormat.CryptoOffset;
                if (Encoding.ASCII.GetString(b, o, 8) != ImageFormat.CryptoMagic || BitConverter.ToInt32(b, o + 8) != 2)
                    throw new InvalidDataException("Verschlüsselungsdaten im Image-Header sind beschädigt.");
                h.KdfTime = BitConverter.ToInt32(b, o + 12);
                h.KdfMemoryKiB = BitConverter.ToInt32(b, o + 16);
                h.KdfLanes = BitConverter.ToInt32(b, o + 20);
                // Bounds the KDF cost read from a file before any key derivation runs on it.
                if (h.KdfTime < 1 || h.KdfTime > 64 || h.KdfMemoryKiB < 8 * 1024 || h.KdfMemoryKiB > 4 * 1024 * 1024 ||
                    h.KdfLanes < 1 || h.KdfLanes > 16)
                    throw new InvalidDataException("Ungültige Verschlüsselungsparameter im Image-Header.");
                h.KdfSalt = new byte[32]; Buffer.BlockCopy(b, o + 24, h.KdfSalt, 0, 32);
                h.KeyCheck = new byte[32]; Buffer.BlockCopy(b, o + 56, h.KeyCheck, 0, 32);
                h.HeaderMac = new byte[32]; Buffer.BlockCopy(b, ImageFormat.CryptoMacOffset, h.HeaderMac, 0, 32);
                // The ciphertext length is clamped between 0 and the end of the metadata area (the
                // smaller of chain and crypto offset) minus 72. Example: a stored length of −5
                // gives an empty MetaCipher.
                int ml = Math.Max(0, Math.Min(metaLen, Math.Min(metaLimit, o) - 72));
                h.MetaCipher = new byte[ml];
                Buffer.BlockCopy(b, 72, h.MetaCipher, 0, ml);
                // Empty Meta marks the header as Locked until ApplyMeta runs.
                h.Meta = ""; // bis zur Entschlüsselung leer
            }
            else
            {
                // Version 2 exists only for encrypted images, so an unencrypted version-2 header
                // is rejected.
                if (h.Version == 2) throw new InvalidDataException("Image-Version 2 ohne Verschlüsselung ist ungültig.");
                // Plain metadata is clamped to the metadata area in the same way as the
                // ciphertext.
                h.Meta = Encoding.UTF8.GetString(b, 72, Math.Max(0, Math.Min(metaLen, metaLimit - 72)));
            }
            return h;
        }

        // ---- Hilfswerte aus Metadaten ---------------------------------------------
        public static ImageHeader ReadFrom(string path) { return ImageStore.ReadHeader(path); }

        /// <summary>
        /// Writes a computer line, a disk line with model|bus|style|number, an optional comment
        /// line, and one part line per non-container partition with offset|length|display text.
        /// Free text goes through Clean so it cannot break the '|' fields or the line structure;
        /// Style and Number are appended as they are.
        /// </summary>
        public static string BuildMeta(DiskInfo d, string comment)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("computer=").Append(Clean(Util.MachineName)).Append('\n');
            sb.Append("disk=").Append(Clean(d.Model)).Append('|').Append(Clean(d.Bus)).Append('|')
              .Append(d.Style).Append('|').Append(d.Number).Append('\n');
            if (!String.IsNullOrEmpty(comment)) sb.Append("comment=").Append(Clean(comment)).Append('\n');
            foreach (PartitionInfo p in d.Partitions)
                if (!p.IsContainer)
                    sb.Append("part=").Append(p.Offset).Append('|').Append(p.Length).Append('|').Append(Clean(p.Display)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes empty; '|' becomes '/', CR and LF become spaces.
        /// </summary>
        internal static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\n", " ").Replace("\r", " "); }

        /// <summary>
        /// The first line starting with key= wins, and a missing key gives "". A locked header has
        /// empty Meta, so every lookup returns "".
        /// </summary>
        public string MetaValue(string key)
        {
            foreach (string line in Meta.Split('\n'))
                if (line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            return "";
        }

        /// <summary>
        /// The first field of the disk line, or "" when there is no disk line.
        /// </summary>
        public string SourceModel { get { return MetaValue("disk").Split('|')[0]; } }
        /// <summary>
        /// True when a files= line exists with a non-empty value.
        /// </summary>
        public bool IsFileBackup { get { return MetaValue("files").Length > 0; } }
        public string FileSources { get { return MetaValue("files").Replace("|", ", "); } }
        public string SourceStyle
        {
            // The third field of the disk line, or "" when it is missing.
            get { string[] d = MetaValue("disk").Split('|'); return d.Length > 2 ? d[2] : ""; }
        }

        /// <summary>
        /// Rebuilds a DiskInfo from the metadata, taking size and sector size from the header
        /// fields. Example: "part=1048576|524288000|C: NTFS" gives offset 1048576, length 524288000
        /// and TypeName "C: NTFS". Numbers that fail to parse become 0, and part lines with fewer
        /// than three fields are skipped. The disk number is not restored.
        /// </summary>
        public DiskInfo ToDiskInfo()
        {
            DiskInfo d = new DiskInfo();
            string[] dm = MetaValue("disk").Split('|');
            d.Model = dm[0]; d.Bus = dm.Length > 1 ? dm[1] : ""; d.Style = dm.Length > 2 ? dm[2] : "";
            d.Size = DiskSize; d.SectorSize = SectorSize;
            foreach (string line in Meta.Split('\n'))
                if (line.StartsWith("part="))
                {
                    string[] f = line.Substring(5).Split('|');
                    if (f.Length >= 3)
                    {
                        PartitionInfo p = new PartitionInfo();
                        long.TryParse(f[0], out p.Offset); long.TryParse(f[1], out p.Length);
                        p.TypeName = f[2];
                        d.Partitions.Add(p);
                    }
                }
            return d;
        }
    }
}
