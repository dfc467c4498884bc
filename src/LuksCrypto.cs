using System.Buffers.Binary;
using System.Security.Cryptography;

namespace DiskSnap;

/// <summary>Hilfen für LUKS und die Imageprüfung: Vergleich, PBKDF2, AF-Merge.</summary>
internal static class LuksCrypto
{
    /// <summary>Vergleich in konstanter Zeit; unterschiedliche Längen sind ungleich.</summary>
    public static bool Equal(byte[] a, byte[] b)
        => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>PBKDF2 mit dem LUKS-Hashnamen (sha1, sha256, sha512).</summary>
    public static byte[] Pbkdf2(string hash, byte[] password, byte[] salt, int iterations, int length)
        => FastPbkdf2.Derive(hash, password, salt, iterations, length);

    /// <summary>PBKDF2 der .NET-Bibliothek, als Vergleich für den Selbsttest.</summary>
    public static byte[] Pbkdf2Reference(string hash, byte[] password, byte[] salt, int iterations, int length)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashName(hash), length);

    internal static HashAlgorithmName HashName(string hash)
    {
        switch ((hash ?? "").ToLowerInvariant())
        {
            case "sha1": return HashAlgorithmName.SHA1;
            case "sha256": return HashAlgorithmName.SHA256;
            case "sha512": return HashAlgorithmName.SHA512;
            default: throw new NotSupportedException("Hashverfahren „" + hash + "“ wird nicht unterstützt.");
        }
    }

    /// <summary>
    /// LUKS-AF-Merge: stripes Blöcke zu je keyLen Byte; alle außer dem letzten werden per XOR und
    /// Diffusion (Hash über Zähler + Abschnitt) gesammelt, der letzte ergibt mit XOR den Schlüssel.
    /// </summary>
    public static byte[] AfMerge(byte[] material, int keyLen, int stripes, string hash)
    {
        var name = HashName(hash);
        byte[] d = new byte[keyLen];
        for (int s = 0; s < stripes - 1; s++)
        {
            for (int i = 0; i < keyLen; i++) d[i] ^= material[s * keyLen + i];
            Diffuse(d, name);
        }
        for (int i = 0; i < keyLen; i++) d[i] ^= material[(stripes - 1) * keyLen + i];
        return d;
    }

    static void Diffuse(byte[] d, HashAlgorithmName name)
    {
        using var h = IncrementalHash.CreateHash(name);
        int ds = h.HashLengthInBytes;
        var counter = new byte[4];
        for (int j = 0, pos = 0; pos < d.Length; j++, pos += ds)
        {
            int n = Math.Min(ds, d.Length - pos);
            BinaryPrimitives.WriteInt32BigEndian(counter, j);
            h.AppendData(counter);
            h.AppendData(d, pos, n);
            Buffer.BlockCopy(h.GetHashAndReset(), 0, d, pos, n);
        }
    }
}

/// <summary>
/// PBKDF2 (RFC 8018) für sha1/sha256/sha512, deren HMAC nur einmal mit dem Passwort verschlüsselt
/// wird; jede Iteration setzt ihn nur zurück.
/// </summary>
internal static class FastPbkdf2
{
    public static byte[] Derive(string hash, byte[] password, byte[] salt, int iterations, int length)
    {
        if (iterations < 1) throw new ArgumentOutOfRangeException(nameof(iterations));
        using var mac = IncrementalHash.CreateHMAC(LuksCrypto.HashName(hash), password);
        int hl = mac.HashLengthInBytes;
        var result = new byte[length];
        byte[] u = new byte[hl], t = new byte[hl], index = new byte[4];
        for (int block = 1, pos = 0; pos < length; block++, pos += hl)
        {
            BinaryPrimitives.WriteInt32BigEndian(index, block);
            mac.AppendData(salt);
            mac.AppendData(index);
            mac.GetHashAndReset(u);
            u.CopyTo(t, 0);
            for (int i = 1; i < iterations; i++)
            {
                mac.AppendData(u);
                mac.GetHashAndReset(u);
                for (int k = 0; k < hl; k++) t[k] ^= u[k];
            }
            Buffer.BlockCopy(t, 0, result, pos, Math.Min(hl, length - pos));
        }
        return result;
    }
}

/// <summary>
/// Sektorweise Entschlüsselung für LUKS: aes-xts-plain64, aes-xts-plain und aes-cbc-essiv:sha256.
/// Die IV-Sektornummer zählt in 512-Byte-Einheiten: firstSector für den ersten Sektor, je weiteren
/// Sektor sectorStep mehr.
/// </summary>
internal sealed class SectorCipher
{
    readonly Aes data, tweak;       // tweak: zweiter XTS-Schlüssel bzw. ESSIV-Schlüssel
    readonly bool xts, plain32;

    public SectorCipher(string spec, byte[] key)
    {
        string s = (spec ?? "").ToLowerInvariant();
        if (s == "aes-xts-plain64" || s == "aes-xts-plain")
        {
            xts = true; plain32 = s == "aes-xts-plain";
            int half = key.Length / 2;
            data = MakeAes(key[..half]);
            tweak = MakeAes(key[half..]);
        }
        else if (s == "aes-cbc-essiv:sha256")
        {
            data = MakeAes(key);
            tweak = MakeAes(SHA256.HashData(key));
        }
        else throw new NotSupportedException("Verschlüsselung „" + spec + "“ wird nicht unterstützt.");
    }

    static Aes MakeAes(byte[] key) { var a = Aes.Create(); a.Key = key; return a; }

    public void Decrypt(byte[] buf, int off, int len, int sectorSize, long firstSector, long sectorStep)
    {
        var iv = new byte[16];
        var span = buf.AsSpan(off, len);
        for (int p = 0; p + sectorSize <= len; p += sectorSize, firstSector += sectorStep)
        {
            Array.Clear(iv);
            BinaryPrimitives.WriteInt64LittleEndian(iv, plain32 ? (uint)firstSector : firstSector);
            var sector = span.Slice(p, sectorSize);
            if (xts) DecryptXts(sector, iv);
            else data.DecryptCbc(sector, tweak.EncryptEcb(iv, PaddingMode.None), sector, PaddingMode.None);
        }
    }

    void DecryptXts(Span<byte> sector, byte[] iv)
    {
        byte[] t = tweak.EncryptEcb(iv, PaddingMode.None);
        var tweaks = new byte[sector.Length];
        for (int b = 0; b < sector.Length; b += 16)
        {
            t.CopyTo(tweaks, b);
            // T := T·α in GF(2^128), kleinste Stelle zuerst
            int carry = 0;
            for (int k = 0; k < 16; k++) { int v = (t[k] << 1) | carry; carry = t[k] >> 7; t[k] = (byte)v; }
            if (carry != 0) t[0] ^= 0x87;
        }
        for (int i = 0; i < sector.Length; i++) sector[i] ^= tweaks[i];
        data.DecryptEcb(sector, sector, PaddingMode.None);
        for (int i = 0; i < sector.Length; i++) sector[i] ^= tweaks[i];
    }
}
