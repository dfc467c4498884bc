/*
 * Turns a password into a key pair and uses it to encrypt and authenticate image metadata, data
 * blocks and the header, and keeps unlocked keys for reuse during a session. ImageCrypto.Create
 * fills the KDF fields of a new header and records a key check. Unlock derives the keys again from
 * a parsed header, tests the password against that check, verifies the header MAC and then
 * decrypts the metadata. Seal and Open wrap each block in AES-CTR keyed by its index plus an HMAC
 * tag, so blocks can be read in any order. ImageKeys caches unlocked instances under a
 * path-and-salt key behind a lock, and UnlockChain walks a backup chain from the newest image back
 * through its parents.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DiskSnap
{
    // ===================== Verschlüsselung verschlüsselter Imagedateien ================
    // Schlüssel aus dem Passwort: Argon2id. Der abgeleitete Masterschlüssel (64 Byte) ist
    // aufgeteilt:
    //   encKey (32) – AES-256 im CTR-Modus, eigener Zählerbereich je Block → wahlfreier Zugriff
    //   macKey (32) – HMAC-SHA256 (Encrypt-then-MAC)
    //
    // Im Klartext bleiben die KDF-Parameter im Header; verschlüsselt sind die Metadaten und
    // alle Datenblöcke, der Header ist per HMAC gegen Veränderung geschützt.
    internal sealed class ImageCrypto : IDisposable
    {
        /// <summary>
        /// TagSize serves as the HMAC-SHA256 output length, as the length of each half of the
        /// 64-byte master key and as the salt length.
        /// </summary>
        public const int TagSize = 32;
        public const int DefaultTime = 3, DefaultMemoryKiB = 256 * 1024, DefaultLanes = 4;
        public const int LowMemoryKiB = 64 * 1024;                       // RAM-Sparmodus
        /// <summary>
        /// Both keys are set once in the constructor and wiped in place by Dispose, so an instance
        /// must not be used after it has been disposed.
        /// </summary>
        private byte[] encKey, macKey;

        /// <summary>
        /// KeyCheck is the MAC of these fixed bytes, so changing them makes every existing KeyCheck
        /// mismatch and every password look wrong.
        /// </summary>
        private static readonly byte[] VerifyLabel = Encoding.ASCII.GetBytes("DiskSnap key check");
        private static readonly byte[] KdfContext = Encoding.ASCII.GetBytes("DiskSnap image v2");

        /// <summary>
        /// Copies the first 32 master bytes into encKey and the last 32 into macKey, then wipes the
        /// master array, so the caller's buffer holds no key material afterwards.
        /// </summary>
        private ImageCrypto(byte[] master)
        {
            encKey = new byte[TagSize]; macKey = new byte[TagSize];
            Buffer.BlockCopy(master, 0, encKey, 0, TagSize);
            Buffer.BlockCopy(master, TagSize, macKey, 0, TagSize);
            Array.Clear(master, 0, master.Length);
        }

        /// <summary>
        /// Derives 64 bytes from the UTF-8 password, the header's salt and its time, memory and
        /// lane values. The password bytes are wiped in finally even when the derivation throws.
        /// Because every input comes from the header, Create must set those fields before calling
        /// this.
        /// </summary>
        private static ImageCrypto Derive(string password, ImageHeader h)
        {
            byte[] pw = Encoding.UTF8.GetBytes(password);
            try { return new ImageCrypto(Argon2.Hash(Argon2.Argon2id, pw, h.KdfSalt, h.KdfTime,
                h.KdfMemoryKiB, h.KdfLanes, 64, null, KdfContext)); }
            finally { Array.Clear(pw, 0, pw.Length); }
        }

        // ---- Anlegen (neue Sicherung) ------------------------------------------------
        public static ImageCrypto Create(string password, ImageHeader h)
        {
            // A null or empty password is rejected before the header is touched.
            if (String.IsNullOrEmpty(password)) throw new ArgumentException("Kein Passwort angegeben.");
            // Mutates the caller's header: version 2 and the encrypted flag are set here, the KDF
            // fields below.
            h.Version = 2; h.Flags |= ImageFormat.FlagEncrypted;
            h.KdfTime = DefaultTime;
            // The chosen memory cost is stored in the header, so Unlock later uses whatever value
            // the creating side picked: 64 MiB in low-memory mode, otherwise 256 MiB.
            h.KdfMemoryKiB = Util.LowMemory ? LowMemoryKiB : DefaultMemoryKiB;
            h.KdfLanes = DefaultLanes;
            // Each image gets a fresh 32-byte salt, so one password yields different keys per
            // backup; the salt is also part of the ImageKeys cache key.
            h.KdfSalt = new byte[TagSize];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(h.KdfSalt);
            ImageCrypto c = Derive(password, h);
            // Only KeyCheck is set here. HeaderMac is computed later, when ToBytes(crypto)
            // serialises the header.
            h.KeyCheck = c.Mac(VerifyLabel, 0, VerifyLabel.Length);
            return c;
        }

        // ---- Öffnen (Passwortprüfung) ------------------------------------------------
        public static ImageCrypto Unlock(ImageHeader h, string password)
        {
            if (!h.Encrypted) throw new InvalidOperationException("Das Image ist nicht verschlüsselt.");
            ImageCrypto c = Derive(password, h);
            // A wrong password returns null instead of throwing, after wiping the keys, so callers
            // can ask again.
            if (!LuksCrypto.Equal(c.Mac(VerifyLabel, 0, VerifyLabel.Length), h.KeyCheck))
            { c.Dispose(); return null; }                      // falsches Passwort (kein Fehler)
            // The password has passed the key check at this point, so a mismatch here means the
            // header bytes before CryptoMacOffset were changed. Raw holds the block exactly as
            // Parse read it.
            if (!LuksCrypto.Equal(c.Mac(h.Raw, 0, ImageFormat.CryptoMacOffset), h.HeaderMac))
            { c.Dispose(); throw new InvalidDataException("Der Image-Header wurde verändert oder ist beschädigt."); }
            // Metadata is decrypted only after the header has been verified.
            c.ApplyMeta(h);
            return c;
        }

        /// <summary>
        /// Decrypts a copy of MetaCipher under the fixed META_NONCE counter range and stores the
        /// text in Meta. MetaCipher itself stays encrypted, so this can run again whenever
        /// ImageKeys.Find hands out a cached key. It does nothing when MetaCipher is null, as in
        /// headers parsed as unencrypted.
        /// </summary>
        public void ApplyMeta(ImageHeader h)
        {
            if (h.MetaCipher == null) return;
            byte[] m = (byte[])h.MetaCipher.Clone();
            Ctr(META_NONCE, m, 0, m.Length);
            h.Meta = Encoding.UTF8.GetString(m);
        }

        /// <summary>
        /// CTR encryption and decryption are the same XOR, so this mirrors ApplyMeta. Working on a
        /// clone leaves the caller's plaintext untouched.
        /// </summary>
        public byte[] EncryptMeta(byte[] plain)
        {
            byte[] m = (byte[])plain.Clone();
            Ctr(META_NONCE, m, 0, m.Length);
            return m;
        }

        // ---- Header absichern (Image beim Anlegen) -----------------------------------
        public byte[] HeaderMacFor(byte[] header) { return Mac(header, 0, ImageFormat.CryptoMacOffset); }

        // ---- Blockdaten: Chiffre + Authentifizierung ---------------------------------
        private const long META_NONCE = -1;
        /// <summary>
        /// RandomImage rejects negative block indices, so these negative nonces give the metadata
        /// and the block-hash list counter ranges that no data block shares.
        /// </summary>
        public const long HashNonce = -2;

        // verschlüsselter Blockinhalt = [CRC (4) + Daten] ^ Keystrom, angehängt der HMAC-Tag
        public byte[] Seal(long index, byte type, uint crc, byte[] data, int len)
        {
            // An empty block (len 0) has no ciphertext and no CRC, so the result is the 32-byte
            // tag alone. Example: len 4096 gives ctLen 4100 and a 4132-byte array.
            int ctLen = len > 0 ? 4 + len : 0;
            byte[] ct = new byte[ctLen + TagSize];
            if (len > 0)
            {
                // The CRC uses BitConverter byte order, and Open reads it back with BitConverter.
                Buffer.BlockCopy(BitConverter.GetBytes(crc), 0, ct, 0, 4);
                Buffer.BlockCopy(data, 0, ct, 4, len);
                Ctr(index, ct, 0, ctLen);
            }
            // The tag is computed over the ciphertext (encrypt-then-MAC) and placed directly after
            // it.
            Buffer.BlockCopy(BlockTag(index, type, ct, ctLen), 0, ct, ctLen, TagSize);
            return ct;
        }

        public byte[] Open(long index, byte type, byte[] payload, out uint crc)
        {
            crc = 0;
            // Accepts exactly 32 bytes (a tag-only empty block) or at least 36 bytes (4 CRC bytes
            // plus the tag); lengths 0–31 and 33–35 are rejected.
            if (payload.Length < TagSize || (payload.Length != TagSize && payload.Length < 4 + TagSize))
                throw new InvalidDataException("Block " + index + ": verschlüsselte Daten unvollständig.");
            int ctLen = payload.Length - TagSize;
            byte[] tag = new byte[TagSize];
            Buffer.BlockCopy(payload, ctLen, tag, 0, TagSize);
            // The tag is checked before anything is decrypted. The index and type are part of the
            // tag, so a valid block moved to another position or given another type fails here.
            if (!LuksCrypto.Equal(tag, BlockTag(index, type, payload, ctLen)))
                throw new InvalidDataException("Block " + index + ": Prüfung fehlgeschlagen – Image ist beschädigt oder wurde verändert!");
            // A tag-only payload decodes to an empty array with crc left at 0.
            if (ctLen == 0) return new byte[0];                // Nullblock (enthält auch keine CRC)
            byte[] plain = new byte[ctLen];
            Buffer.BlockCopy(payload, 0, plain, 0, ctLen);
            Ctr(index, plain, 0, ctLen);
            // The decrypted CRC is only handed back through the out parameter; this method does
            // not compare it with the data.
            crc = BitConverter.ToUInt32(plain, 0);
            byte[] data = new byte[ctLen - 4];
            Buffer.BlockCopy(plain, 4, data, 0, data.Length);
            return data;
        }

        // HMAC über (index, typ, Länge) + Ciphertext – bindet Blockposition und -art
        private byte[] BlockTag(long index, byte type, byte[] ct, int ctLen)
        {
            // The prefix holds two fixed bytes at 0–1, the 8-byte index at 2–9, the type at 10 and
            // the 4-byte ciphertext length at 11–14. It is hashed first, then the first ctLen
            // ciphertext bytes, in a single HMAC-SHA256 under macKey. Because the length is in the
            // prefix, a shortened ciphertext cannot reuse the original tag.
            byte[] pre = new byte[15];
            pre[0] = 0x42; pre[1] = 0x31;
            Buffer.BlockCopy(BitConverter.GetBytes(index), 0, pre, 2, 8);
            pre[10] = type;
            Buffer.BlockCopy(BitConverter.GetBytes(ctLen), 0, pre, 11, 4);
            using (HMACSHA256 h = new HMACSHA256(macKey))
            {
                h.TransformBlock(pre, 0, pre.Length, null, 0);
                h.TransformFinalBlock(ct, 0, ctLen);
                return h.Hash;
            }
        }

        private byte[] Mac(byte[] b, int off, int len)
        {
            // Creates a new HMAC instance under macKey for each call; used for the key check, the
            // header MAC and HeaderMacFor.
            using (HMACSHA256 h = new HMACSHA256(macKey)) return h.ComputeHash(b, off, len);
        }

        // AES-256-CTR, Zähler je Blocknummer (16er-Blöcke, keine Blocküberschreitung) → wahlfrei
        private void Ctr(long nonce, byte[] buf, int off, int len)
        {
            // Rounds up to whole 16-byte blocks. Example: len 4100 gives 257 blocks and 4112
            // counter bytes; keystream beyond len is left unused.
            int blocks = (len + 15) / 16;
            byte[] counters = new byte[blocks * 16];
            byte[] nb = BitConverter.GetBytes(nonce);
            for (int i = 0; i < blocks; i++)
            {
                int p = i * 16;
                // Each counter block is the 8 nonce bytes followed by the block number i,
                // big-endian, in bytes 8–15. Counting therefore restarts at 0 for every nonce, and
                // different nonces keep the keystreams apart.
                Buffer.BlockCopy(nb, 0, counters, p, 8);
                ulong ctr = (ulong)i;
                for (int k = 0; k < 8; k++) counters[p + 15 - k] = (byte)(ctr >> (8 * k));
            }
            using (Aes aes = Aes.Create())
            {
                // ECB over the counter blocks yields the keystream in one call, written in place.
                // No padding is needed because the counter array is a multiple of 16 bytes.
                aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
                using (ICryptoTransform e = aes.CreateEncryptor(encKey, null))
                    e.TransformBlock(counters, 0, counters.Length, counters, 0);
            }
            // The same XOR both encrypts and decrypts.
            for (int i = 0; i < len; i++) buf[off + i] ^= counters[i];
        }

        /// <summary>
        /// Only clears the key arrays. The object stays usable as a reference, so owners such as
        /// ImageKeys remove it from their collections when they dispose it.
        /// </summary>
        public void Dispose()
        {
            if (encKey != null) Array.Clear(encKey, 0, encKey.Length);
            if (macKey != null) Array.Clear(macKey, 0, macKey.Length);
        }
    }

    // einmal entsperrte Schlüssel (Key = Bild-Pfad + KDF-Salz) – das Passwort wird pro Sitzung
    // nur einmal gefragt, auch für mehrere verschlüsselte Sicherungen
    internal static class ImageKeys
    {
        /// <summary>
        /// Shared across threads; every access takes a lock on the dictionary itself. Find calls
        /// ApplyMeta after leaving the lock.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, ImageCrypto> keys =
            new System.Collections.Generic.Dictionary<string, ImageCrypto>();

        // Bezeichner aus Pfad und Salz
        private static string Key(string path, ImageHeader h)
        {
            // Local paths are expanded to full paths and S3 paths are kept as given; both are
            // lowercased, then the salt in hex is appended. Example: "C:\B\x.img" with a salt
            // starting 0A 1F gives "c:\b\x.img|0A-1F-…". A new image written to the same path has
            // a new salt and so a separate entry.
            return (ImageStore.IsS3(path) ? path : System.IO.Path.GetFullPath(path)).ToLowerInvariant()
                + "|" + BitConverter.ToString(h.KdfSalt);
        }

        /// <summary>
        /// Overwrites an existing entry without disposing the instance it replaces.
        /// </summary>
        public static void Add(string path, ImageHeader h, ImageCrypto c)
        { lock (keys) keys[Key(path, h)] = c; }

        public static ImageCrypto Find(string path, ImageHeader h)
        {
            // Unencrypted headers never touch the cache.
            if (!h.Encrypted) return null;
            ImageCrypto c;
            lock (keys) { keys.TryGetValue(Key(path, h), out c); }
            // The cached key decrypts this header's metadata, so a freshly parsed header leaves
            // the Locked state.
            if (c != null) c.ApplyMeta(h);
            return c;
        }

        public static ImageCrypto Require(string path, ImageHeader h)
        {
            ImageCrypto c = Find(path, h);
            // Unlike Find, this turns a missing key into an exception; RandomImage uses it when
            // opening an encrypted image.
            if (c == null) throw new InvalidOperationException("Das Image ist verschlüsselt – zuerst das Passwort eingeben.");
            return c;
        }

        public static void Remove(string path, ImageHeader h)
        {
            lock (keys)
            {
                ImageCrypto c; string k = Key(path, h);
                // The instance is wiped before its entry is removed.
                if (keys.TryGetValue(k, out c)) { c.Dispose(); keys.Remove(k); }
            }
        }

        // alle verschlüsselten Glieder der Sicherungskette mit dem eingegebenen Passwort öffnen.
        // Gibt false, wenn die neueste Sicherung das Passwort nicht akzeptiert (zum Nachfragen);
        // kommt erst ein Vorgänger mit anderem Passwort, ist das ein Fehler.
        public static bool UnlockChain(string path, string password)
        {
            // isNewest is true only on the first pass, which is the image the user picked.
            bool isNewest = true;
            // The guard stops the walk after 1000 images, so parent names that loop cannot spin
            // forever.
            for (int guard = 0; guard < 1000 && path != null; guard++)
            {
                ImageHeader h = ImageStore.ReadHeader(path);
                // Images that are unencrypted or already unlocked are skipped, and the walk still
                // continues to their parents.
                if (h.Encrypted && Find(path, h) == null)
                {
                    ImageCrypto c = ImageCrypto.Unlock(h, password);
                    if (c == null)
                    {
                        // Only the newest image reports a wrong password with false. An older
                        // image that rejects it throws, and keys already added for newer images
                        // stay in the cache.
                        if (isNewest) return false;
                        throw new InvalidDataException("Die Vorgänger-Sicherung „" + ImageStore.FileName(path) +
                            "“ hat ein anderes Passwort.");
                    }
                    Add(path, h, c);
                }
                isNewest = false;
                // The walk ends at an image that is not chained or has an empty ParentId. The
                // parent is looked up by file name next to the current image.
                path = h.Chained && h.ParentId != Guid.Empty ? ImageStore.Sibling(path, h.ParentName) : null;
            }
            return true;
        }

        // Schlüssel-Momentaufnahme / später entstandene wieder entfernen
        public static System.Collections.Generic.HashSet<string> Snapshot()
        { lock (keys) return new System.Collections.Generic.HashSet<string>(keys.Keys); }

        /// <summary>
        /// Paired with Snapshot: take a snapshot before an operation, then wipe and drop only the
        /// keys added since. The key list is copied because entries are removed inside the loop.
        /// </summary>
        public static void RemoveNew(System.Collections.Generic.HashSet<string> before)
        {
            lock (keys)
            {
                foreach (string k in new System.Collections.Generic.List<string>(keys.Keys))
                    if (!before.Contains(k)) { keys[k].Dispose(); keys.Remove(k); }
            }
        }

        public static void Clear()
        {
            // Wipes every cached key, then empties the dictionary.
            lock (keys) { foreach (ImageCrypto c in keys.Values) c.Dispose(); keys.Clear(); }
        }
    }
}
