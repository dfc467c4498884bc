/*
 * Describes saved backup locations, which are either Windows shares or S3 buckets, and keeps them
 * in a per-user settings file. SavedTarget holds one location's settings and copies its location
 * fields to and from a BackupJob, which also supplies its S3 connection. NetShare logs on to a
 * share root with stored credentials once per process and remembers recent failures. TargetStore
 * reads and writes the list as "[Speicherort]" sections of key=value lines, passing secrets
 * through JobStore.Protect and Unprotect. It also lists the images stored under a location, newest
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DiskSnap;

/// <summary>
/// Ein im Programm hinterlegter Sicherungsspeicherort (Freigabe oder Amazon-S3-Bucket), mit den
/// Zugangsdaten, Unveränderlichkeits- und Bandbreiten-Einstellung.
/// </summary>
class SavedTarget
{
    /// <summary>
    /// Id starts as a new GUID in "N" format, which is 32 hex digits without dashes; Load replaces
    /// it with the stored value.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("N"), Name = "";
    public bool IsDefault;
    public bool ToS3;
    public string Folder = "", ShareUser = "", SharePassword = "";
    public string S3Endpoint = "", S3Bucket = "", S3Prefix = "", S3AccessKey = "", S3Secret = "";
    public int S3LockDays;
    public bool S3LockCompliance;
    public int S3MaxMbit;

    /// <summary>
    /// For S3 the prefix loses its leading and trailing slashes and is appended only when something
    /// is left, so endpoint E, bucket B and prefix "/a/b/" give "S3 E/B/a/b".
    /// </summary>
    public string Text { get { return ToS3 ? "S3 " + S3Endpoint + "/" + S3Bucket +
        (S3Prefix.Trim('/').Length > 0 ? "/" + S3Prefix.Trim('/') : "") : Folder; } }
    /// <summary>Unveränderlichkeit (Tage, 0 = aus) und eine drosselnde Bandbreite in den Ziel-Spalten.</summary>
    public string Options
    {
        get
        {
            // Lock and bandwidth entries appear only for S3 and the user entry only for shares;
            // with none of them the result is an empty string.
            var list = new List<string>();
            if (ToS3 && S3LockDays > 0) list.Add("unveränderlich " + S3LockDays + " Tage" + (S3LockCompliance ? " (Compliance)" : ""));
            if (ToS3 && S3MaxMbit > 0) list.Add("max. " + S3MaxMbit + " Mbit/s");
            if (!ToS3 && ShareUser.Length > 0) list.Add("Anmeldung als " + ShareUser);
            return string.Join("  ·  ", list.ToArray());
        }
    }
    public S3Connection Connection
    {
        get
        {
            // Each read builds a throwaway BackupJob, fills it through CopyTo and returns that
            // job's Connection, so the connection depends only on the fields CopyTo copies.
            var j = new BackupJob();
            CopyTo(j);
            return j.Connection;
        }
    }

    /// <summary>Pfad unterhalb des Speicherorts: Windows- oder S3-Pfad je nach Art.</summary>
    public string PathFor(string sub)
    {
        // Null becomes empty, backslashes become slashes and outer slashes are dropped, so "\a\b\"
        // turns into "a/b".
        sub = (sub ?? "").Replace('\\', '/').Trim('/');
        // An empty sub returns Folder unchanged; otherwise slashes go back to backslashes, so
        // Folder plus "a/b" gives Folder\a\b.
        if (!ToS3) return sub.Length == 0 ? Folder : System.IO.Path.Combine(Folder, sub.Replace('/', '\\'));
        // The prefix is trimmed of spaces and slashes and joined with "/" only when not empty:
        // prefix " /imgs/ " and sub "a" give "imgs/a".
        string p = S3Prefix.Trim().Trim('/');
        return ImageStore.S3Path(Connection, (p.Length > 0 ? p + "/" : "") + sub);
    }

    /// <summary>Stamm des Speicherorts (ohne Unterordner des Images).</summary>
    public string RootPath
    {
        // TrimEnd plus "/" makes the S3 root end in exactly one slash, whatever PathFor returns.
        get { return ToS3 ? PathFor("").TrimEnd('/') + "/" : Folder; }
    }

    /// <summary>Freigabe ggf. mit gespeicherten Zugangsdaten anmelden.</summary>
    public void Register()
    {
        // For shares, NetShare.Connect does nothing when no user is stored or the folder is not a
        // UNC path.
        if (ToS3) ImageStore.Register(Connection);
        else NetShare.Connect(Folder, ShareUser, SharePassword);
    }

    public void CopyTo(BackupJob j)
    {
        // CopyTo and CopyFrom carry the same twelve location fields and leave Id, Name and
        // IsDefault alone, so a new setting must be added to both.
        j.ToS3 = ToS3; j.Folder = Folder; j.ShareUser = ShareUser; j.SharePassword = SharePassword;
        j.S3Endpoint = S3Endpoint; j.S3Bucket = S3Bucket; j.S3Prefix = S3Prefix;
        j.S3AccessKey = S3AccessKey; j.S3Secret = S3Secret;
        j.S3LockDays = S3LockDays; j.S3LockCompliance = S3LockCompliance;
        j.S3MaxMbit = S3MaxMbit;
    }
    public void CopyFrom(BackupJob j)
    {
        ToS3 = j.ToS3; Folder = j.Folder; ShareUser = j.ShareUser; SharePassword = j.SharePassword;
        S3Endpoint = j.S3Endpoint; S3Bucket = j.S3Bucket; S3Prefix = j.S3Prefix;
        S3AccessKey = j.S3AccessKey; S3Secret = j.S3Secret;
        S3LockDays = j.S3LockDays; S3LockCompliance = j.S3LockCompliance;
        S3MaxMbit = j.S3MaxMbit;
    }
    /// <summary>
    /// A shallow copy is enough because every field is a string, bool or int, and reassigning a
    /// field of the clone leaves the original unchanged.
    /// </summary>
    public SavedTarget Clone() { return (SavedTarget)MemberwiseClone(); }
}

static class NetShare
{
    /// <summary>
    /// done holds the share roots that connected successfully in this process, compared without
    /// regard to case; it is also the lock guarding failed.
    /// </summary>
    static readonly HashSet<string> done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static string Root(string path)
    {
        // Returns null for empty paths, paths without a leading "\\" and "\\?\" paths;
        // "\\srv\data\img\x" gives "\\srv\data".
        if (string.IsNullOrEmpty(path) || !path.StartsWith(@"\\") || path.StartsWith(@"\\?\")) return null;
        var p = path.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return p.Length < 2 ? null : @"\\" + p[0] + @"\" + p[1];
    }

    /// <summary>
    /// Maps each share root to the time and message of its last failed logon.
    /// </summary>
    static readonly Dictionary<string, KeyValuePair<DateTime, string>> failed =
        new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);

    public static void Connect(string path, string user, string password) { Connect(path, user, password, false); }
    /// <summary>
    /// force skips both the success cache and the one-minute failure replay.
    /// </summary>
    public static void Connect(string path, string user, string password, bool force)
    {
        var root = Root(path);
        // With no user name nothing is attempted, and access relies on whatever connection already
        // exists.
        if (root == null || string.IsNullOrEmpty(user)) return;
        lock (done)
        {
            if (done.Contains(root) && !force) return;
            // Kein wiederholtes Anmelden an einer abgelehnten Freigabe: Windows sperrt andernfalls
            // „zu viele Anmeldefehler" auch für den nächsten (richtigen) Versuch.
            KeyValuePair<DateTime, string> f;
            // A failure 30 seconds old is thrown again without calling Windows; one that is 61
            // seconds old lets a new attempt through.
            if (!force && failed.TryGetValue(root, out f) && DateTime.Now - f.Key < TimeSpan.FromMinutes(1))
                throw new System.IO.IOException(f.Value);
        }
        // The Windows call runs outside the lock, and with no local name set no drive letter is
        // mapped.
        var nr = new NETRESOURCE { lpRemoteName = root };
        int rc = WNetAddConnection2(nr, password, user, 0);
        // On return code 1219 the existing connection to the root is cancelled by force and the
        // logon is tried once more.
        if (rc == 1219) { WNetCancelConnection2(root, 0, true); rc = WNetAddConnection2(nr, password, user, 0); }
        if (rc != 0)
        {
            string msg = "Anmeldung an " + root + " als „" + user + "“ fehlgeschlagen: "
                + new System.ComponentModel.Win32Exception(rc).Message;
            // The failure is stored before throwing, so that calls within the next minute receive
            // the same message.
            lock (done) failed[root] = new KeyValuePair<DateTime, string>(DateTime.Now, msg);
            throw new System.IO.IOException(msg);
        }
        // Success records the root and clears any earlier failure for it.
        lock (done) { done.Add(root); failed.Remove(root); }
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(NETRESOURCE nr, string password, string user, int flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetCancelConnection2(string name, int flags, bool force);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class NETRESOURCE
    {
        public int dwScope;
        public int dwType = 1;            // RESOURCETYPE_DISK
        public int dwDisplayType;
        public int dwUsage;
        public string lpLocalName;
        public string lpRemoteName;
        public string lpComment;
        public string lpProvider;
    }
}

static class TargetStore
{
    public static string FilePath { get { return Path.Combine(Util.ConfigDir, "speicherorte.cfg"); } }

    public static List<SavedTarget> Load()
    {
        var list = new List<SavedTarget>();
        // A missing file yields an empty list rather than an error.
        if (!File.Exists(FilePath)) return list;
        SavedTarget cur = null;
        foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
        {
            string ln = raw.Trim();
            if (ln.Length == 0 || ln.StartsWith("#")) continue;
            // Each header line starts a new target, and key lines before the first header are
            // ignored because cur is still null.
            if (ln == "[Speicherort]") { cur = new SavedTarget(); list.Add(cur); continue; }
            // Only the first '=' splits the line, so a value may itself contain '='; lines with no
            // '=' or an empty key are skipped.
            int eq = ln.IndexOf('='); if (cur == null || eq <= 0) continue;
            string k = ln.Substring(0, eq), v = ln.Substring(eq + 1);
            // iv becomes 0 when the value is not a number and is used only by the two numeric
            // keys, which also clamp negative numbers to 0.
            int iv; int.TryParse(v, out iv);
            try
            {
                switch (k)
                {
                    case "Id": cur.Id = v; break;
                    case "Name": cur.Name = v; break;
                    // Flags are true only for exactly "1"; any other value, including "true",
                    // reads as false.
                    case "Standard": cur.IsDefault = v == "1"; break;
                    case "S3": cur.ToS3 = v == "1"; break;
                    case "Ordner": cur.Folder = v; break;
                    case "Benutzer": cur.ShareUser = v; break;
                    case "Kennwort": cur.SharePassword = JobStore.Unprotect(v); break;
                    case "S3Server": cur.S3Endpoint = v; break;
                    case "S3Bucket": cur.S3Bucket = v; break;
                    case "S3Praefix": cur.S3Prefix = v; break;
                    case "S3Zugang": cur.S3AccessKey = JobStore.Unprotect(v); break;
                    case "S3Kennwort": cur.S3Secret = JobStore.Unprotect(v); break;
                    case "S3Sperre": cur.S3LockDays = Math.Max(0, iv); break;
                    case "S3SperreStreng": cur.S3LockCompliance = v == "1"; break;
                    case "S3MaxMbit": cur.S3MaxMbit = Math.Max(0, iv); break;
                }
            }
            catch (InvalidDataException) { }
        }
        return list;
    }

    public static void Save(List<SavedTarget> list)
    {
        var sb = new StringBuilder();
        // Load skips lines starting with '#', so this header line is not read back.
        sb.Append("# DiskSnap-Speicherorte – Kennwörter sind verschlüsselt " +
                  "(Windows-DPAPI, nur für dieses Benutzerkonto lesbar)\r\n");
        foreach (var t in list)
        {
            sb.Append("[Speicherort]\r\n");
            foreach (var kv in new Dictionary<string, string>
            {
                { "Id", t.Id }, { "Name", t.Name },
                { "Standard", t.IsDefault ? "1" : "0" }, { "S3", t.ToS3 ? "1" : "0" },
                { "Ordner", t.Folder }, { "Benutzer", t.ShareUser },
                { "Kennwort", JobStore.Protect(t.SharePassword) },
                { "S3Server", t.S3Endpoint }, { "S3Bucket", t.S3Bucket }, { "S3Praefix", t.S3Prefix },
                { "S3Zugang", JobStore.Protect(t.S3AccessKey) }, { "S3Kennwort", JobStore.Protect(t.S3Secret) },
                { "S3Sperre", t.S3LockDays.ToString() }, { "S3SperreStreng", t.S3LockCompliance ? "1" : "0" },
                { "S3MaxMbit", t.S3MaxMbit.ToString() }
            })
                sb.Append(kv.Key).Append('=').Append((kv.Value ?? "").Replace("\r", " ").Replace("\n", " ")).Append("\r\n");
        }
        string path = FilePath, tmpf = path + ".neu";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(tmpf, sb.ToString(), new UTF8Encoding(false));
        // The whole text is first written to a ".neu" file, which then replaces the existing file
        // without a backup copy, or is moved into place if there was none.
        if (File.Exists(path)) File.Replace(tmpf, path, null); else File.Move(tmpf, path);
    }

    public static SavedTarget Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Each call reads the file again, and any read or parse exception gives null, as if the
        // target did not exist.
        try { return Load().Find(delegate (SavedTarget t) { return t.Id == id; }); } catch { return null; }
    }
    public static SavedTarget Default
    {
        // Returns the first target marked as standard, or null.
        get { try { return Load().Find(delegate (SavedTarget t) { return t.IsDefault; }); } catch { return null; } }
    }

    /// <summary>Alle gesicherten Images eines Speicherorts (jeweils einschließlich ihrer Teildateien).</summary>
    public static List<StoredImage> AllImages(SavedTarget t)
    {
        // Registering first makes the stored share credentials or S3 connection available before
        // listing.
        t.Register();
        var list = new List<StoredImage>();
        string root = t.RootPath;
        if (t.ToS3)
        {
            string bucketPath;
            // Resolve splits the root into a client and a bucket path; Name is the object key with
            // that path removed.
            S3Client c = ImageStore.Resolve(root, out bucketPath);
            foreach (var o in c.List(bucketPath))
                if (o.Key.EndsWith(".dsnap", StringComparison.OrdinalIgnoreCase))
                    list.Add(new StoredImage { Path = ImageStore.S3Path(c.Conn, o.Key), Name = o.Key.Substring(bucketPath.Length),
                        Size = o.Size, Modified = o.LastModified.ToLocalTime() });
        }
        else if (Directory.Exists(root))
        {
            foreach (string f in Directory.GetFiles(root, "*.dsnap", SearchOption.AllDirectories))
            {
                var st = new FileInfo(f);
                // The name is the path relative to root whether or not root ends in a backslash:
                // root "\\s\d\" and file "\\s\d\a\x.dsnap" give "a\x.dsnap".
                var si = new StoredImage { Path = f, Name = f.Substring(root.TrimEnd('\\').Length + 1),
                    Size = st.Length, Modified = st.LastWriteTime };
                // Part files numbered 2, 3 and so on add to the size, stopping at the first number
                // with no file.
                for (int n = 2; File.Exists(SplitReader.PartName(f, n)); n++) si.Size += new FileInfo(SplitReader.PartName(f, n)).Length;
                list.Add(si);
            }
        }
        // Newest first, by modification time.
        list.Sort(delegate (StoredImage a, StoredImage b) { return b.Modified.CompareTo(a.Modified); });
        return list;
    }
}
