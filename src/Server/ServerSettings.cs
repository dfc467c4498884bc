/*
 * Keeps the server settings in a small key=value file and provides password hashing and encryption
 * of stored credentials. Each hash string carries its own Argon2id parameters and salt. Protect
 * and Unprotect share one key, which Key creates on first use and reads back from its file
 * afterwards.
 */
using System.Security.Cryptography;
using System.Text;

namespace DiskSnap.Server;

/// <summary>Einstellungen des Servers: Kennwort-Hash und Gerätename, als key=value in server.cfg.</summary>
internal static class ServerSettings
{
    public static string PasswordHash = "";
    public static string DeviceName = "";

    static string FilePath => Path.Combine(Util.ConfigDir, "server.cfg");

    public static void Load()
    {
        // Reset first, so a missing file or a missing key yields empty values rather than stale
        // ones.
        PasswordHash = ""; DeviceName = "";
        if (!File.Exists(FilePath)) return;
        foreach (string ln in File.ReadAllLines(FilePath, Encoding.UTF8))
        {
            int eq = ln.IndexOf('=');
            if (eq <= 0) continue;
            // The line is split at the first '=', so a value may itself contain '=', as the base64
            // padding of a password hash does. The header comment line has no '=' and is skipped.
            string key = ln.Substring(0, eq).Trim(), val = ln.Substring(eq + 1).Trim();
            if (key == "Kennwort") PasswordHash = val;
            else if (key == "Geraet") DeviceName = val;
        }
    }

    public static void Save()
    {
        string path = FilePath, tmp = path + ".neu";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Line breaks in the device name become spaces, so the name cannot add extra lines to the
        // file.
        File.WriteAllText(tmp, "# DiskSnap-Server\r\nKennwort=" + PasswordHash + "\r\nGeraet=" + DeviceName.Replace("\r", " ").Replace("\n", " ") + "\r\n",
            new UTF8Encoding(false));
        // Writing to a side file first and then swapping it in means server.cfg is never left
        // half-written.
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
}

/// <summary>
/// Kennwort-Hashes (Argon2id mit Salz) und die Verschlüsselung gespeicherter Zugangsdaten, wo es keine
/// Windows-DPAPI gibt: AES-GCM mit einem Schlüssel, der in der Datei schluessel.bin im Konfigurationsordner liegt.
/// </summary>
internal static class Secrets
{
    const string Prefix = "ds1:";
    const int Time = 2, MemoryKiB = 19 * 1024, Lanes = 1;
    static readonly object keyLock = new object();

    public static string HashPassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Argon2.Hash(Argon2.Argon2id, Encoding.UTF8.GetBytes(password), salt, Time, MemoryKiB, Lanes, 32);
        // The result has six '$'-separated fields: name, time cost, memory in KiB, lanes, base64
        // salt and base64 hash.
        return "argon2id$" + Time + "$" + MemoryKiB + "$" + Lanes + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
    }

    public static bool CheckPassword(string password, string stored)
    {
        var f = (stored ?? "").Split('$');
        // Parameters are taken from the stored string, so hashes made with other settings still
        // check. Null or malformed input gives false.
        if (f.Length != 6 || f[0] != "argon2id" || !int.TryParse(f[1], out int t) || !int.TryParse(f[2], out int m) || !int.TryParse(f[3], out int p))
            return false;
        byte[] want = Convert.FromBase64String(f[5]);
        return LuksCrypto.Equal(Argon2.Hash(Argon2.Argon2id, Encoding.UTF8.GetBytes(password ?? ""), Convert.FromBase64String(f[4]), t, m, p, want.Length), want);
    }

    static byte[] Key()
    {
        string path = Path.Combine(Util.ConfigDir, "schluessel.bin");
        lock (keyLock)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(Util.ConfigDir);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            // This runs only when the file is missing; keyLock stops two threads in this process
            // from both creating it.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            {
                // On systems other than Windows, the file mode is limited to owner read and write
                // before the key is written.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                fs.Write(key);
            }
            return key;
        }
    }

    public static string Protect(string plain)
    {
        byte[] data = Encoding.UTF8.GetBytes(plain), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], ct = new byte[data.Length];
        using (var g = new AesGcm(Key(), 16)) g.Encrypt(nonce, data, ct, tag);
        // Layout: a 12-byte nonce, a 16-byte tag, then ciphertext as long as the plaintext.
        // Example: 3 bytes of text give 31 bytes, which is 44 base64 characters after the prefix.
        return Prefix + Convert.ToBase64String(nonce.Concat(tag).Concat(ct).ToArray());
    }

    public static string Unprotect(string stored)
    {
        if (!stored.StartsWith(Prefix)) throw new InvalidDataException("Unverschlüsselter Eintrag in den Einstellungen.");
        try
        {
            // Input shorter than 28 bytes makes the array length negative, which throws
            // OverflowException; that case is mapped below like a bad tag or bad base64.
            byte[] b = Convert.FromBase64String(stored.Substring(Prefix.Length)), plain = new byte[b.Length - 28];
            using (var g = new AesGcm(Key(), 16)) g.Decrypt(b.AsSpan(0, 12), b.AsSpan(28), b.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException || e is FormatException || e is OverflowException)
        {
            throw new InvalidDataException("Die gespeicherten Zugangsdaten lassen sich nicht entschlüsseln (Schlüsseldatei schluessel.bin ersetzt?). Bitte neu eingeben.");
        }
    }
}
