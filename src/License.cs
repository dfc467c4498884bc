/*
 * Decides whether the program's paid features may run by finding, parsing and checking a signed
 * license text file. Parse reads the key/value lines into a License, Check verifies the signature
 * over SignedBytes and compares the update period with the build date, and Load chains both for
 * one file. Find walks SearchPaths and publishes the first valid result in the shared static
 * Current, which Allows and Require consult. Install validates a chosen file, copies it to a fixed
 * location, and on a rescue medium also tries to keep a copy on that medium.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DiskSnap
{
    // Lizenzierung der Pro-Edition.
    //
    // DiskSnap.lic ist eine textbasierte, signierte Datei (Ed25519), z.B.:
    //     DiskSnap-Lizenz 1
    //     Kunde: <Name>
    //     Lizenz-Nr: <Nummer>
    //     Edition: Pro
    //     Ausgestellt: 2026-06-01
    //     Updates bis: 2027-06-01
    //     Signatur: <Base64 über die Zeilen oben>
    //
    // Der öffentliche Schlüssel ist im Programm (PublicKeyBase64). Die Datei
    // DiskSnap.lic kommt in dasselbe Verzeichnis wie das Programm (portabel)
    // oder auf den Stick/die Platte – DiskSnap sucht dort und in
    // %ProgramData%\DiskSnap.
    internal class License
    {
        public const string FileName = "DiskSnap.lic";
        public const string HeaderLine = "DiskSnap-Lizenz 1";

        // Öffentlicher Prüfschlüssel (Ed25519, raw, Base64)
        const string PublicKeyBase64 = "Dvb7wzhFMHYKuXKvWeVooD6D6D6yHqRnXwawyiX6pkk=";

        /// <summary>
        /// Filled only by Parse; every field here is unchecked until Check sets Valid and Problem.
        /// </summary>
        public string Customer = "", Number = "", Edition = "", Issued = "", UpdatesUntil = "";
        public byte[] Signature;
        public string SourcePath;
        public bool Valid;
        public string Problem;

        // Pro-Funktionen (Feature-Namen wie sie im Startbildschirm stehen)
        public const string FeatureSchedule = "Zeitpläne";
        public const string FeatureP2V = "P2V";
        public const string FeatureDrivers = "Treiber";
        public const string FeatureMount = "Einhängen";
        public const string FeatureHyperV = "Hyper-V";
        public const string FeatureBandwidth = "Bandbreite";
        public const string FeatureOverview = "Übersicht";
        /// <summary>
        /// Only names in this list are gated; Allows matches them with exact, case-sensitive
        /// equality.
        /// </summary>
        public static readonly string[] ProFeatures = {
            FeatureSchedule, FeatureP2V, FeatureDrivers, FeatureMount, FeatureHyperV, FeatureBandwidth, FeatureOverview };

        /// <summary>
        /// Starts as an invalid placeholder so Licensed is false before Find or Install has run;
        /// both replace it.
        /// </summary>
        public static License Current = Unlicensed("Keine Lizenzdatei gefunden.");
        public static bool Licensed => Current != null && Current.Valid;

        public static void Require(string feature)
        {
            if (!Allows(feature))
                throw new Exception($"„{feature}“ ist eine Pro-Funktion – dafür ist eine Lizenz nötig.");
        }

        /// <summary>
        /// A name missing from ProFeatures is always allowed; a listed name needs Current to be
        /// valid. A misspelled feature name therefore passes unchecked.
        /// </summary>
        public static bool Allows(string feature) => Array.IndexOf(ProFeatures, feature) < 0 || Licensed;

        /// <summary>
        /// Valid keeps its default false, so the result only carries the reason text.
        /// </summary>
        private static License Unlicensed(string why) => new License { Problem = why };

        // Kanonische Form, die signiert wird (Signaturzeile weggelassen)
        static readonly string[] Fields = { "Kunde", "Lizenz-Nr", "Edition", "Ausgestellt", "Updates bis" };

        /// <summary>
        /// Builds the exact bytes the signature covers: the header line and then the five fields in
        /// this fixed order, each as "Key: value" with LF endings, encoded as UTF-8. Field order,
        /// spacing, CRLF, comment lines and unknown keys in the file therefore do not affect
        /// verification.
        /// </summary>
        public byte[] SignedBytes()
        {
            var sb = new StringBuilder();
            sb.Append(HeaderLine).Append('\n');
            string[] vs = { Customer, Number, Edition, Issued, UpdatesUntil };
            for (int i = 0; i < Fields.Length; i++)
                sb.Append(Fields[i]).Append(": ").Append(Clean(vs[i])).Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Null becomes empty, and embedded line breaks become spaces so a value cannot add lines
        /// to the signed text, e.g. " A\r\nB " gives "A  B".
        /// </summary>
        static string Clean(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

        /// <summary>
        /// Signature must be set, because Convert.ToBase64String throws on null.
        /// </summary>
        public string ToText()
        {
            // Datei mit CRLF; signiert ist die kanonische LF-Form (Parse entfernt \r).
            return Encoding.UTF8.GetString(SignedBytes()).Replace("\n", "\r\n")
                 + "Signatur: " + Convert.ToBase64String(Signature) + "\r\n";
        }

        /// <summary>
        /// Removes CR, splits on LF, skips blank and '#' lines, and splits each remaining line at
        /// its first colon only, so "Kunde: A: B" yields "A: B". Unknown keys are ignored, a
        /// repeated key overwrites the earlier value, and the header may stand on any line but must
        /// appear somewhere.
        /// </summary>
        public static License Parse(string text)
        {
            var l = new License();
            bool header = false;
            foreach (string raw in text.Replace("\r", "").Split('\n'))
            {
                // Trim does not remove U+FEFF, so a byte-order mark left at the start of the first
                // line is stripped separately.
                string s = raw.Trim().TrimStart('\uFEFF');
                if (s.Length == 0 || s.StartsWith("#")) continue;
                if (s == HeaderLine) { header = true; continue; }
                int i = s.IndexOf(':');
                // Skips lines without a colon and lines whose key would be empty.
                if (i <= 0) continue;
                string key = s.Substring(0, i).Trim(), val = s.Substring(i + 1).Trim();
                switch (key)
                {
                    case "Kunde": l.Customer = val; break;
                    case "Lizenz-Nr": l.Number = val; break;
                    case "Edition": l.Edition = val; break;
                    case "Ausgestellt": l.Issued = val; break;
                    case "Updates bis": l.UpdatesUntil = val; break;
                    case "Signatur":
                        // Bad Base64 leaves Signature as it was, normally null, which Check then
                        // reports as an invalid file.
                        try { l.Signature = Convert.FromBase64String(val); } catch { }
                        break;
                }
            }
            if (!header) throw new InvalidDataException("Keine DiskSnap-Lizenzdatei.");
            return l;
        }

        /// <summary>
        /// Runs its tests in order and stops at the first failure, leaving Valid false and the
        /// reason in Problem. The signature is tested before the date is parsed. A build dated one
        /// day after "Updates bis" is rejected, while a build dated on that day passes.
        /// </summary>
        public void Check()
        {
            Valid = false;
            byte[] pub;
            try { pub = Convert.FromBase64String(PublicKeyBase64); }
            catch { Problem = "Kein Prüfschlüssel im Programm."; return; }
            if (Signature == null || !Ed25519.Verify(pub, SignedBytes(), Signature))
            { Problem = "Die Lizenzdatei ist ungültig oder wurde verändert."; return; }
            DateTime until;
            if (!DateTime.TryParseExact(UpdatesUntil, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out until))
            { Problem = "Ungültiges Datum in der Lizenz."; return; }
            // Updatezeitraum: gültig für Builds, die nicht jünger als das Stichtagsdatum sind
            DateTime built = BuildDate;
            // Only the date parts are compared; BuildDate is in local time.
            if (built.Date > until.Date)
            { Problem = $"Die Lizenz gilt für Versionen bis {until:dd.MM.yyyy}, diese Version ist vom {built:dd.MM.yyyy}."; return; }
            Valid = true; Problem = null;
        }

        /// <summary>
        /// File or format errors from reading and Parse propagate; a parsed but invalid license is
        /// returned with Valid false.
        /// </summary>
        public static License Load(string path)
        {
            License l = Parse(File.ReadAllText(path, Encoding.UTF8));
            l.SourcePath = path;
            l.Check();
            return l;
        }

        // Erstellungsdatum des laufenden Programms (PE-Zeitstempel)
        public static DateTime BuildDate
        {
            // Reads the first 4096 bytes of the running assembly file. The 32-bit value at 0x3C
            // gives the PE header offset, and 8 bytes past it, after the signature, machine and
            // section-count fields, lies the link timestamp in Unix seconds. Any failure falls
            // back to the current time.
            get
            {
                try
                {
                    byte[] b = new byte[4096];
                    using (var fs = new FileStream(System.Reflection.Assembly.GetExecutingAssembly().Location,
                                                   FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        fs.Read(b, 0, b.Length);
                    int pe = BitConverter.ToInt32(b, 0x3C);
                    int ts = BitConverter.ToInt32(b, pe + 8); // Link time date stamp (Unix-Sekunden)
                    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ts).ToLocalTime();
                }
                catch { return DateTime.Now; }
            }
        }

        // Orte, an denen eine Lizenzdatei liegen kann (in Suchreihenfolge)
        public static List<string> SearchPaths()
        {
            // The order matters because Find stops at the first valid file. Off Windows only the
            // config directory is searched. On Windows the program folder and ProgramData come
            // first, then for every ready removable, fixed or CD drive both its root and a
            // "DiskSnap" folder on it. A drive that throws is skipped, and a failed drive
            // enumeration keeps the paths gathered so far.
            var r = new List<string>();
            if (!Util.IsWindows) { r.Add(Path.Combine(Util.ConfigDir, FileName)); return r; }
            r.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));
            r.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskSnap", FileName));
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    bool ok; try { ok = (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed || d.DriveType == DriveType.CDRom) && d.IsReady; } catch { ok = false; }
                    if (!ok) continue;
                    r.Add(Path.Combine(d.RootDirectory.FullName, FileName));
                    r.Add(Path.Combine(d.RootDirectory.FullName, "DiskSnap", FileName));
                }
            }
            catch { }
            return r;
        }

        public static bool IsPE
        {
            get
            {
                // True when the MiniNT key exists under HKLM, which marks a Windows PE session;
                // registry errors count as false.
                try { using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT")) return k != null; }
                catch { return false; }
            }
        }

        // Sucht eine gültige Lizenzdatei; wird nur eine ungültige gefunden,
        // steht deren Grund (Problem) am Ergebnis.
        public static License Find()
        {
            // The first valid file wins and becomes Current. Otherwise the first file found, even
            // an unreadable one turned into a placeholder with its path in the reason, is kept so
            // the user sees why it failed.
            License first = null;
            foreach (string p in SearchPaths())
            {
                if (!File.Exists(p)) continue;
                License l;
                try { l = Load(p); } catch (Exception e) { l = Unlicensed(p + ": " + e.Message); }
                if (l.Valid) { Current = l; return l; }
                if (first == null) first = l;
            }
            Current = first ?? Unlicensed("Keine Lizenzdatei gefunden.");
            return Current;
        }

        // Lizenzdatei installieren (Pro-Schaltfläche).
        // Unter Windows nach %ProgramData%\DiskSnap, ersatzweise neben die EXE;
        // unter Linux ins Config-Verzeichnis. Auf dem Rettungsstick wird die Datei
        // zusätzlich ins Hauptverzeichnis des Mediums gelegt.
        public static License Install(string file)
        {
            // Refuses an invalid file with its Problem as the message before anything is copied.
            License l = Load(file);
            if (!l.Valid) throw new InvalidDataException(l.Problem);

            // Targets in preference order; the loop stops at the first that works.
            string[] targets = Util.IsWindows
                ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskSnap", FileName),
                          Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName) }
                : new[] { Path.Combine(Util.ConfigDir, FileName) };

            Exception last = null;
            bool saved = false;
            foreach (string t in targets)
            {
                try
                {
                    // If the chosen file already is the target, nothing is copied but the target
                    // still counts as saved.
                    if (!string.Equals(Path.GetFullPath(t), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(t));
                        File.Copy(file, t, true);
                    }
                    l.SourcePath = t; saved = true;
                    break;
                }
                catch (Exception e) { last = e; }
            }
            // auf dem Rettungsstick: Lizenz dauerhaft aufs Medium legen, sonst gilt sie bis zum Neustart
            if (IsPE) PersistOnMedium(file, l);
            else if (!saved) throw new IOException("Lizenz konnte nicht gespeichert werden: " + (last != null ? last.Message : ""));
            // When no target could be written, as can happen on a rescue medium, the license still
            // stays active from its original path until the program ends.
            if (!saved) l.SourcePath = file;
            Current = l;
            return l;
        }

        // DiskSnap.lic bei jedem Start auf dem Rettungsstick finden zu können
        static void PersistOnMedium(string file, License l)
        {
            // Writes the file to the root of the drive it was chosen from. A source on the system
            // drive's root, which the existing comment calls the RAM disk, or on a UNC path is
            // refused through the catch block, so Note then tells the user the unlock lasts only
            // until reboot.
            string src = Path.GetFullPath(file);
            string media = Path.GetPathRoot(src);
            string sys = Path.GetPathRoot(Environment.SystemDirectory); // X:\ – die RAM-Disk
            string dest = Path.Combine(media, FileName);
            try
            {
                if (string.Equals(media, sys, StringComparison.OrdinalIgnoreCase) || media.StartsWith("\\\\"))
                    throw new IOException("liegt auf der RAM-Disk bzw. im Netzwerk");
                // Skips the copy when the source already is that root file.
                if (!string.Equals(dest, src, StringComparison.OrdinalIgnoreCase))
                    File.Copy(src, dest, true);
                l.SourcePath = dest;
                l.Note = $"Dauerhaft gespeichert unter {dest} – wird bei jedem Start des Rettungssticks automatisch gefunden.";
            }
            catch (Exception e)
            {
                l.Note = $"Freigeschaltet bis zum Neustart ({e.Message}). Für dauerhaft: {FileName} ins Hauptverzeichnis des USB-Sticks oder einer Platte kopieren.";
            }
        }

        /// <summary>
        /// A valid license shows customer, number, optional edition and update date; otherwise the
        /// stored reason or a default text.
        /// </summary>
        public string Summary => Valid
            ? $"{Customer}  ·  Lizenz {Number}{(Edition.Length > 0 ? $"  ·  {Edition}" : "")}  ·  Updates bis {UpdatesUntil}"
            : (Problem ?? "Nicht lizenziert.");

        /// <summary>
        /// Set only by PersistOnMedium; null otherwise.
        /// </summary>
        public string Note;
    }
}
