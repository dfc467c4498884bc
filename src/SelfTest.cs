/*
 * Checks the hash, key-derivation, signature and sector-encryption routines against fixed expected
 * outputs and logs one line per check. It also compares FastPbkdf2 with a reference PBKDF2 over
 * 216 random cases and logs its throughput. The run returns false if any check fails, but every
 * check still runs.
 */
using System;
using System.Text;

namespace DiskSnap;

// Selbsttest der verwendeten Verfahren gegen amtliche Testvektoren (RFC 9106, RFC 8032) sowie der
// schnellen PBKDF2-Ableitung gegen die Microsoft-Implementierung.
static class SelfTest
{
    public static bool Run(Action<string> log)
    {
        // Using &= instead of returning early means every check runs and is logged even after a
        // failure.
        bool ok = true;

        ok &= Check(log, "BLAKE2b-512(\"abc\")", Hex(Blake2b.Hash(64, Encoding.ASCII.GetBytes("abc"))),
            "ba80a53f981c4d0d6a2797b69f12f6e94c212f14685ac4b74b12bb6fdbffa2d17d87c5392aab792dc252d5de4533cc9518d38aa8dbf1925ab92386edd4009923");

        // All three Argon2 variants get the same inputs, each built by Fill as a run of one
        // repeated byte, so only the variant argument differs.
        byte[] pwd = Fill(32, 0x01), salt = Fill(16, 0x02), key = Fill(8, 0x03), ad = Fill(12, 0x04);
        ok &= Check(log, "Argon2d (RFC 9106)", Hex(Argon2.Hash(Argon2.Argon2d, pwd, salt, 3, 32, 4, 32, key, ad)),
            "512b391b6f1162975371d30919734294f868e3be3984f3c1a13a4db9fabe4acb");
        ok &= Check(log, "Argon2i (RFC 9106)", Hex(Argon2.Hash(Argon2.Argon2i, pwd, salt, 3, 32, 4, 32, key, ad)),
            "c814d9d1dc7f37aa13f0d77f2494bda1c8de6b016dd388d29952a4c4672b6ce8");
        ok &= Check(log, "Argon2id (RFC 9106)", Hex(Argon2.Hash(Argon2.Argon2id, pwd, salt, 3, 32, 4, 32, key, ad)),
            "0d640df58d78766c08c037a34a8b53c9d01ef0452d75b65eb52520e96b01e659");

        byte[] sk = FromHex("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
        byte[] pk = Ed25519.PublicKey(sk);
        ok &= Check(log, "Ed25519 Schlüssel (RFC 8032)", Hex(pk),
            "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
        // Signs the empty message with the private key; Ed25519 signing is deterministic, so a
        // fixed expected value can be compared.
        byte[] sig = Ed25519.Sign(sk, new byte[0]);
        ok &= Check(log, "Ed25519 Signatur 1 (RFC 8032)", Hex(sig),
            "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
        byte[] sig2 = FromHex("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
        byte[] pk2 = FromHex("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
        ok &= Check(log, "Ed25519 Prüfung 2 (RFC 8032)", Ed25519.Verify(pk2, new byte[] { 0x72 }, sig2) ? "gültig" : "ungültig", "gültig");
        // Flipping one bit of the known good signature must make Verify reject it, which tests the
        // rejection path.
        sig2[5] ^= 1;
        ok &= Check(log, "Ed25519 verfälschte Signatur", Ed25519.Verify(pk2, new byte[] { 0x72 }, sig2) ? "gültig" : "ungültig", "ungültig");

        // AES-256 XTS (IEEE 1619, Vektor 4), Sektor 0.
        byte[] xtsKey = FromHex("2718281828459045235360287471352631415926535897932384626433832795");
        byte[] ct = FromHex(Vector4Ciphertext);
        // Decrypts the sector in place; the expected plaintext is byte i mod 256 at position i, as
        // the loop below checks.
        new SectorCipher("aes-xts-plain64", xtsKey).Decrypt(ct, 0, 512, 512, 0, 1);
        bool xtsOk = true;
        for (int i = 0; i < 512; i++) if (ct[i] != (byte)i) xtsOk = false;
        ok &= Check(log, "AES-XTS (IEEE 1619)", xtsOk ? "ok" : "falsch", "ok");

        // Schnelle PBKDF2-Implementierung gegen die .NET-eigene.
        var rng = new Random(7);
        int good = 0, total = 0;
        // 3 digests × 6 password lengths × 4 output lengths × 3 iteration counts gives 216 cases,
        // with salts of 8 to 67 bytes.
        foreach (string d in new[] { "sha1", "sha256", "sha512" })
        foreach (int kl in new[] { 1, 10, 64, 100, 129, 200 })
        foreach (int hl in new[] { 20, 32, 64, 100 })
        foreach (int it in new[] { 1, 2, 1000 })
        {
            byte[] pw = new byte[kl], sa = new byte[8 + rng.Next(60)];
            rng.NextBytes(pw);
            rng.NextBytes(sa);
            total++;
            if (LuksCrypto.Equal(FastPbkdf2.Derive(d, pw, sa, it, hl), LuksCrypto.Pbkdf2Reference(d, pw, sa, it, hl))) good++;
        }
        // Passes only when every case matched, shown as matching count against total.
        ok &= Check(log, "PBKDF2 schnell = .NET (" + total + " Fälle)", good.ToString(), total.ToString());
        // Timing only: one million iterations taking 2 seconds log 500 thousand per second, and
        // the result does not affect ok.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        FastPbkdf2.Derive("sha256", pwd, salt, 1000000, 64);
        log("        PBKDF2-SHA256: " + (int)(1000000 / sw.Elapsed.TotalSeconds / 1000) + " Tsd. Iterationen/s");

        log(ok ? "Selbsttest bestanden." : "SELBSTTEST FEHLGESCHLAGEN.");
        return ok;
    }

    private static bool Check(Action<string> log, string name, string got, string want)
    {
        bool ok = got == want;
        // Comparison is exact and ordinal; on a mismatch both values are logged.
        log((ok ? "OK      " : "FALSCH  ") + name + (ok ? "" : "  erhalten " + got + "  erwartet " + want));
        return ok;
    }
    private static byte[] Fill(int n, byte v) { var b = new byte[n]; for (int i = 0; i < n; i++) b[i] = v; return b; }
    private static string Hex(byte[] b) { var sb = new StringBuilder(); foreach (byte x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
    /// <summary>
    /// Reads two hex digits per byte; a trailing odd digit is ignored.
    /// </summary>
    private static byte[] FromHex(string h) { var b = new byte[h.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16); return b; }
    private const string Vector4Ciphertext =
        "27a7479befa1d476489f308cd4cfa6e2a96e4bbe3208ff25287dd3819616e89cc78cf7f5e543445f8333d8fa7f56000005279fa5d8b5e4ad40e736ddb4d35412328" +
        "063fd2aab53e5ea1e0a9f332500a5df9487d07a5c92cc512c8866c7e860ce93fdf166a24912b422976146ae20ce846bb7dc9ba94a767aaef20c0d61ad02655ea92" +
        "dc4c4e41a8952c651d33174be51a10c421110e6d81588ede82103a252d8a750e8768defffed9122810aaeb99f9172af82b604dc4b8e51bcb08235a6f43413" +
        "32e4ca60482a4ba1a03b3e65008fc5da76b70bf1690db4eae29c5f1badd03c5ccf2a55d705ddcd86d449511ceb7ec30bf12b1fa35b913f9f747a8afd1b130e94b" +
        "ff94effd01a91735ca1726acd0b197c4e5b03393697e126826fb6bbde8ecc1e08298516e2c9ed03ff3c1b7860f6de76d4cecd94c8119855ef5297ca67e9f3e7f" +
        "f72b1e99785ca0a7e7720c5b36dc6d72cac9574c8cbbc2f801e23e56fd344b07f22154beba0f08ce8891e643ed995c94d9a69c9f1b5f499027a78572aeebd74d2" +
        "0cc39881c213ee770b1010e4bea718846977ae119f7a023ab58cca0ad752afe656bb3c17256a9f6e9bf19fdd5a38fc82bbe872c5539edb609ef4f79c203ebb140" +
        "f2e583cb2ad15b4aa5b655016a8449277dbd477ef2c8d6c017db738b18deb4a427d1923ce3ff262735779a418f20a282df920147beabe421ee5319d0568";
}
