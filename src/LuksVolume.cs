/*
 * Opens a LUKS1 or LUKS2 container through a read callback and parses its header in the
 * constructor. Unlock derives candidate master keys from a password through the keyslots,
 * UnlockWithKey takes a stored key, and both accept a key only after VerifyKey matches it against
 * the header digests. A verified key becomes a SectorCipher, which ReadPlain uses to decrypt
 * payload sectors. Analyze ties this into allocation analysis: it asks the context for a key or
 * password, runs the file-system analysis on the plaintext, and maps the marked ranges back to
 * encrypted container offsets. Json is a small parser that returns ordered key/value objects for
 * the LUKS2 metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace DiskSnap
{
    // LUKS-Entschlüsselung zur Laufzeit.
    //
    // Unterstützt werden LUKS1 und LUKS2 – unter LUKS2 Keyslots vom Typ
    // luks2 mit KDF pbkdf2, argon2id oder argon2i, AF luks1 und Bereich raw,
    // sowie ein crypt-Segment ohne Integritätsschutz.
    internal class LuksVolume
    {
        readonly ReadFn read;
        readonly long length;          // Größe der Containerdatei
        public int Version;
        public string Uuid = "";
        public string Label = "";
        public long PayloadOffset;     // Offset der verschlüsselten Nutzdaten im Gerät
        public long PayloadLength;
        public int SectorSize = 512;

        // entsperrt
        string cipherSpec;
        /// <summary>
        /// Added to the sector number used for each sector's IV in ReadPlain; zero for LUKS1.
        /// </summary>
        long ivTweak;                  // Sektornummer-Verschiebung aus dem Kopf
        byte[] masterKey;
        SectorCipher cipher;

        // LUKS1
        string hashSpec;
        int keyBytes;
        /// <summary>
        /// Each entry holds iterations, key material start in 512-byte sectors, stripe count and
        /// slot index; slotSalts1 runs parallel with the same index.
        /// </summary>
        readonly List<int[]> slots1 = new List<int[]>();   // iterations, keymaterial, stripes, nr
        readonly List<byte[]> slotSalts1 = new List<byte[]>();
        int mkIter;
        byte[] mkDigest, mkSalt;

        // LUKS2
        Json.Obj json;

        /// <summary>
        /// Reads the first 4096 bytes, checks the six-byte LUKS magic, takes the version from
        /// offset 6 and the UUID from 168, and throws for an unknown version.
        /// </summary>
        public LuksVolume(ReadFn reader, long len)
        {
            read = reader; length = len;
            byte[] h = new byte[4096];
            read(0, h, 0, 4096);
            if (h[0] != 'L' || h[1] != 'U' || h[2] != 'K' || h[3] != 'S' || h[4] != 0xBA || h[5] != 0xBE)
                throw new InvalidDataException("Kein LUKS-Kopf.");
            Version = (int)BE.U16(h, 6);
            Uuid = Ascii(h, 168, 40);
            if (Version == 1) ParseV1(h);
            else if (Version == 2) ParseV2(h);
            else throw new NotSupportedException($"LUKS-Version {Version} wird nicht unterstützt");
        }

        public bool Unlocked => cipher != null;
        public string Description => $"LUKS{Version}" + (Label.Length > 0 ? $" „{Label}“" : "") + $" ({cipherSpec})";

        static string Ascii(byte[] b, int o, int n) => Encoding.ASCII.GetString(b, o, n).TrimEnd('\0');

        /// <summary>
        /// Reads the LUKS1 fixed header: cipher name at 8 and mode at 40, joined as "name-mode";
        /// hash at 72; payload start in 512-byte sectors at 104; key size at 108; 20-byte digest,
        /// 32-byte salt and iteration count at 112, 132 and 164. The eight 48-byte slots start at
        /// 208, so slot 2 starts at 304. Only slots carrying the active marker are kept, and the
        /// payload runs to the end of the container.
        /// </summary>
        void ParseV1(byte[] h)
        {
            cipherSpec = Ascii(h, 8, 32) + "-" + Ascii(h, 40, 32);
            hashSpec = Ascii(h, 72, 32);
            PayloadOffset = BE.U32(h, 104) * 512L;
            keyBytes = (int)BE.U32(h, 108);
            mkDigest = new byte[20]; Buffer.BlockCopy(h, 112, mkDigest, 0, 20);
            mkSalt = new byte[32]; Buffer.BlockCopy(h, 132, mkSalt, 0, 32);
            mkIter = (int)BE.U32(h, 164);
            for (int i = 0; i < 8; i++)
            {
                int o = 208 + i * 48;
                if (BE.U32(h, o) != 0x00AC71F3) continue;
                byte[] salt = new byte[32]; Buffer.BlockCopy(h, o + 8, salt, 0, 32);
                slots1.Add(new int[] { (int)BE.U32(h, o + 4), (int)BE.U32(h, o + 40), (int)BE.U32(h, o + 44), i });
                slotSalts1.Add(salt);
            }
            PayloadLength = length - PayloadOffset;
        }

        // LUKS2: Binärkopf (Big-Endian) + JSON-Metadaten (C-String)
        void ParseV2(byte[] h)
        {
            long hdrSize = BE.I64(h, 8);
            Label = Encoding.UTF8.GetString(h, 24, 48).TrimEnd('\0');
            // Accepts header sizes from 8 KiB to 4 MiB; the JSON area is everything after the
            // first 4096 bytes, cut at the first NUL.
            if (hdrSize < 8192 || hdrSize > 4 * 1024 * 1024) throw new InvalidDataException("LUKS2-Kopf unplausibel.");
            byte[] j = new byte[hdrSize - 4096];
            read(4096, j, 0, j.Length);
            int z = Array.IndexOf(j, (byte)0);
            json = (Json.Obj)Json.Parse(Encoding.UTF8.GetString(j, 0, z < 0 ? j.Length : z));
            Json.Obj segs = json.O("segments"), seg = null;
            // Takes segment "0"; if no key is "0", seg ends as the last segment listed.
            foreach (var kv in segs.Items) { seg = (Json.Obj)kv.Value; if (kv.Key == "0") break; }
            if (seg == null || seg.S("type") != "crypt") throw new NotSupportedException("LUKS2-Segment wird nicht unterstützt");
            if (seg.Has("integrity")) throw new NotSupportedException("LUKS2 mit Integritätsschutz wird nicht unterstützt");
            PayloadOffset = seg.L("offset");
            string sz = seg.S("size");
            // A "dynamic" size means the payload runs to the container's end.
            PayloadLength = sz == "dynamic" ? length - PayloadOffset : long.Parse(sz);
            cipherSpec = seg.S("encryption");
            ivTweak = seg.Has("iv_tweak") ? seg.L("iv_tweak") : 0;
            SectorSize = seg.Has("sector_size") ? (int)seg.L("sector_size") : 512;
        }

        // Passwort prüfen; bei Erfolg entsperrt.
        public bool Unlock(string password)
        {
            // Returns false without changing state when no keyslot yields a verified key.
            byte[] pw = Encoding.UTF8.GetBytes(password);
            byte[] key = Version == 1 ? UnlockV1(pw) : UnlockV2(pw);
            if (key == null) return false;
            UseKey(key);
            return true;
        }

        // Master-Key direkt (z.B. ein bereits gespeicherter Schlüssel)
        public byte[] MasterKey => masterKey;
        public bool UnlockWithKey(byte[] mk)
        {
            if (!VerifyKey(mk)) return false;
            UseKey(mk);
            return true;
        }
        void UseKey(byte[] mk)
        {
            masterKey = mk;
            cipher = new SectorCipher(cipherSpec, mk);
        }

        bool VerifyKey(byte[] mk)
        {
            // LUKS1 checks a 20-byte PBKDF2 of the candidate with the header salt and iterations;
            // LUKS2 accepts the key if any pbkdf2 digest matches, and other digest types are
            // skipped.
            if (Version == 1) return LuksCrypto.Equal(LuksCrypto.Pbkdf2(hashSpec, mk, mkSalt, mkIter, 20), mkDigest);
            // LUKS2: jeder Digest
            foreach (var kv in json.O("digests").Items)
            {
                Json.Obj d = (Json.Obj)kv.Value;
                if (d.S("type") != "pbkdf2") continue;
                byte[] dig = Convert.FromBase64String(d.S("digest"));
                if (LuksCrypto.Equal(LuksCrypto.Pbkdf2(d.S("hash"), mk, Convert.FromBase64String(d.S("salt")),
                        (int)d.L("iterations"), dig.Length), dig)) return true;
            }
            return false;
        }

        byte[] UnlockV1(byte[] pw)
        {
            // Tries active slots in header order and runs each slot's full PBKDF2, so a wrong
            // password costs every slot's work.
            for (int i = 0; i < slots1.Count; i++)
            {
                int[] s = slots1[i];
                byte[] kek = LuksCrypto.Pbkdf2(hashSpec, pw, slotSalts1[i], s[0], keyBytes);
                byte[] mk = SplitKey(kek, cipherSpec, s[1] * 512L, keyBytes, s[2], hashSpec);
                if (VerifyKey(mk)) return mk;
            }
            return null;
        }

        byte[] UnlockV2(byte[] pw)
        {
            foreach (var kv in json.O("keyslots").Items)
            {
                Json.Obj ks = (Json.Obj)kv.Value;
                if (ks.S("type") != "luks2") continue;
                Json.Obj kdf = ks.O("kdf"), af = ks.O("af"), area = ks.O("area");
                // Only slots using the luks1 split scheme over a raw area are supported; others
                // are skipped, as are unknown KDF types below.
                if (af.S("type") != "luks1" || area.S("type") != "raw") continue;
                int kl = (int)area.L("key_size");
                byte[] salt = Convert.FromBase64String(kdf.S("salt"));
                byte[] kek;
                string kdfType = kdf.S("type");
                if (kdfType == "pbkdf2") kek = LuksCrypto.Pbkdf2(kdf.S("hash"), pw, salt, (int)kdf.L("iterations"), kl);
                else if (kdfType == "argon2id" || kdfType == "argon2i")
                    kek = Argon2.Hash(kdfType == "argon2id" ? Argon2.Argon2id : Argon2.Argon2i, pw, salt,
                        (int)kdf.L("time"), (int)kdf.L("memory"), (int)kdf.L("cpus"), kl);
                else continue;
                // The area key_size sets the slot-key length, while the keyslot's key_size sets
                // the master-key length.
                byte[] mk = SplitKey(kek, area.S("encryption"), area.L("offset"), (int)ks.L("key_size"),
                    (int)af.L("stripes"), af.S("hash"));
                if (VerifyKey(mk)) return mk;
            }
            return null;
        }

        // AF-Splitting-Material entschlüsseln (Sektornummer ab 0) und zusammenrechnen
        byte[] SplitKey(byte[] key, string spec, long offset, int keyLen, int stripes, string hash)
        {
            if (keyLen <= 0 || stripes <= 0 || offset < 0)
                throw new InvalidDataException("LUKS-Keyslot unplausibel.");
            // Key material is keyLen×stripes bytes rounded up to 512: 32×4000 is 128000 bytes, or
            // exactly 250 sectors, and 20×3 is 60 bytes, which rounds to 512.
            long total = ((long)keyLen * stripes + 511) / 512 * 512;
            if (total > length - offset || total > Array.MaxLength)
                throw new InvalidDataException("LUKS-Keyslot liegt außerhalb des Containers.");
            int n = (int)total;
            byte[] buf = new byte[n];
            read(offset, buf, 0, n);
            // The material is decrypted in 512-byte units with sector numbers starting at 0,
            // independent of the payload's sector size and tweak.
            new SectorCipher(spec, key).Decrypt(buf, 0, n, 512, 0, 1);
            return LuksCrypto.AfMerge(buf, keyLen, stripes, hash);
        }

        // Nutzdaten ab Offset im Klartext lesen
        public void ReadPlain(long offset, byte[] buf, int off, int count)
        {
            if (cipher == null) throw new InvalidOperationException("LUKS ist gesperrt.");
            int ss = SectorSize;
            long start = offset / ss * ss;
            long end = (offset + count + ss - 1) / ss * ss;
            byte[] t = new byte[end - start];
            read(PayloadOffset + start, t, 0, t.Length);
            cipher.Decrypt(t, 0, t.Length, ss, start / 512 + ivTweak, ss / 512);
            Buffer.BlockCopy(t, (int)(offset - start), buf, off, count);
        }

        // Belegungsanalyse: gesperrt zählt der ganze Container als belegt;
        // entsperrt wird das Dateisystem im Klartext ausgewertet und die
        // belegten Bereiche auf die verschlüsselten Sektoren umgerechnet.
        public static bool Analyze(ReadFn read, long length, MarkFn mark, AnalyzeContext ctx, string name)
        {
            // Every path returns true: an unreadable header marks the whole container, and a
            // locked volume marks its whole payload.
            LuksVolume vol;
            try { vol = new LuksVolume(read, length); }
            catch (Exception e) { ctx.Log(name + ": LUKS – alle Sektoren, weil " + e.Message + "."); mark(0, length); return true; }
            // The header and keyslot area are always marked as used.
            mark(0, vol.PayloadOffset); // Kopf + Keyslots: immer brauchbar

            bool ok = false;
            try
            {
                byte[] key = ctx.Key(vol.Uuid);
                if (key != null) ok = vol.UnlockWithKey(key); // gespeicherter Master-Key
                if (!ok) // sonst Passwort abfragen
                {
                    string pw = ctx.Password(name, vol.Uuid);
                    if (pw != null)
                    {
                        ctx.Log(name + ": " + vol.Description + " – prüfe Passwort …");
                        ok = vol.Unlock(pw);
                        // Only a key from a verified password is stored, so a later run can use it
                        // without asking again.
                        if (ok) ctx.StoreKey(vol.Uuid, vol.MasterKey);
                        else ctx.Log(name + ": Passwort passt nicht.");
                    }
                }
            }
            catch (Exception e) { ctx.Log(name + ": LUKS – " + e.Message + "."); }

            if (!ok)
            {
                ctx.Log(name + ": " + vol.Description + " gesperrt – alle Sektoren (verschlüsselt).");
                mark(vol.PayloadOffset, vol.PayloadLength);
                return true;
            }
            ctx.Log(name + ": " + vol.Description + " entsperrt – gesichert werden weiterhin nur verschlüsselte Daten.");
            int unit = vol.SectorSize;
            long po = vol.PayloadOffset;
            // Rounds each plaintext range out to whole sectors and shifts it by the payload
            // offset. With a 4096-byte sector, a mark of (5000, 100) becomes (po + 4096, 4096),
            // because encrypted sectors can only be copied whole.
            MarkFn innerMark = delegate(long off, long len)
            {
                long s0 = off / unit * unit, s1 = (off + len + unit - 1) / unit * unit;
                mark(po + s0, s1 - s0);
            };
            if (!FileSystems.Analyze(vol.ReadPlain, vol.PayloadLength, innerMark, ctx, name + " (entschlüsselt)"))
            {
                ctx.Log(name + ": Inhalt unbekannt – alle Sektoren.");
                mark(po, vol.PayloadLength);
            }
            return true;
        }
    }

    // Mini-JSON (LUKS2-Metadaten)
    internal static class Json
    {
        /// <summary>
        /// Returns Obj for objects, List&lt;object&gt; for arrays, string, long or double for
        /// numbers, bool, or null.
        /// </summary>
        public static object Parse(string s) { int p = 0; return Value(s, ref p); }

        static object Value(string s, ref int p)
        {
            Ws(s, ref p);
            if (p >= s.Length) throw new InvalidDataException("JSON unvollständig.");
            char c = s[p];
            if (c == '{')
            {
                p++; Obj o = new Obj();
                Ws(s, ref p);
                if (s[p] == '}') { p++; return o; }
                for (; ; )
                {
                    Ws(s, ref p);
                    // Keys are parsed as ordinary values and then cast to string.
                    string k = (string)Value(s, ref p);
                    Ws(s, ref p);
                    if (s[p++] != ':') throw new InvalidDataException("JSON: ':' erwartet.");
                    // Pairs keep file order and duplicates are kept; Obj.Get returns the first
                    // match.
                    o.Items.Add(new KeyValuePair<string, object>(k, Value(s, ref p)));
                    Ws(s, ref p);
                    if (s[p] == ',') { p++; continue; }
                    if (s[p] == '}') { p++; return o; }
                    throw new InvalidDataException("JSON: ',' oder '}' erwartet.");
                }
            }
            if (c == '[')
            {
                p++; List<object> a = new List<object>();
                Ws(s, ref p);
                if (s[p] == ']') { p++; return a; }
                for (; ; )
                {
                    a.Add(Value(s, ref p));
                    Ws(s, ref p);
                    if (s[p] == ',') { p++; continue; }
                    if (s[p] == ']') { p++; return a; }
                    throw new InvalidDataException("JSON: ',' oder ']' erwartet.");
                }
            }
            if (c == '"')
            {
                StringBuilder sb = new StringBuilder();
                p++;
                while (s[p] != '"')
                {
                    if (s[p] == '\\')
                    {
                        p++;
                        char e = s[p++];
                        if (e == 'n') sb.Append('\n');
                        else if (e == 't') sb.Append('\t');
                        else if (e == 'r') sb.Append('\r');
                        else if (e == 'b') sb.Append('\b');
                        else if (e == 'f') sb.Append('\f');
                        else if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16)); p += 4; }
                        else sb.Append(e);
                    }
                    else sb.Append(s[p++]);
                }
                p++;
                return sb.ToString();
            }
            int st = p;
            while (p < s.Length && "+-0123456789.eEtruefalsn".IndexOf(s[p]) >= 0) p++;
            string tok = s.Substring(st, p - st);
            if (tok == "true") return true;
            if (tok == "false") return false;
            if (tok == "null") return null;
            long l;
            if (long.TryParse(tok, out l)) return l;
            return double.Parse(tok, System.Globalization.CultureInfo.InvariantCulture);
        }

        static void Ws(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }

        /// <summary>
        /// Lookups are linear over the ordered pairs. Has is false both for a missing key and for a
        /// JSON null.
        /// </summary>
        internal class Obj
        {
            public readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();
            public object Get(string k)
            { foreach (var kv in Items) if (kv.Key == k) return kv.Value; return null; }
            public bool Has(string k) { return Get(k) != null; }
            public Obj O(string k) { Obj o = Get(k) as Obj; if (o == null) throw new InvalidDataException("LUKS2: '" + k + "' fehlt."); return o; }
            public string S(string k) { object v = Get(k); return v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); }
            /// <summary>
            /// Accepts a JSON number or a numeric string, as LUKS2 stores offsets and sizes as
            /// strings; "16777216" gives 16777216.
            /// </summary>
            public long L(string k) { object v = Get(k); if (v == null) throw new InvalidDataException("LUKS2: '" + k + "' fehlt."); return Convert.ToInt64(v is string ? (object)long.Parse((string)v) : v); }
        }
    }
}
