/*
 * Keeps backup schedules, saves and loads them, and describes the backups a schedule has produced.
 * BackupJob holds a schedule's source, target, timing and last-run state. Its derived properties
 * build display text, the target path and the S3 connection, and LastDue, NextRun and IsDue work
 * out run times from a weekday bitmask and a minute of the day. RecordResult updates the run state
 * after a run and counts network failures, which RetryDue then reads. JobStore writes every job as
 * a "[Zeitplan]" section of key=value lines, encrypting credentials with the Windows data
 * protection API, and reads them back. A failed decryption becomes that job's last result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DiskSnap
{
    // Ein angelegter Zeitplan.
    internal class BackupJob
    {
        // Datenquelle: Datenträger (DiskNumber ≥ 0), eine oder mehrere VMs (VmId ist
        // die kommagetrennte Liste der VM-Kennungen, bei "*" alle VMs) oder
        // Dateien & Ordner (Folders '|'-getrennt).
        // Mit mehreren VMs bekommt jede ihren eigenen Ablageordner (Unterordner ihres
        // Namens beim Ablegen im Ordner; je Name im S3-Prefix).
        public const string AllVms = "*";
        /// <summary>
        /// Selects the S3 branch in TargetText, TargetPath and VmTargetPath; when false, Folder is
        /// the target.
        /// </summary>
        public bool ToS3;
        /// <summary>
        /// Copied into the S3Connection as LockDays; Load clamps negative stored values to 0.
        /// </summary>
        public int S3LockDays;
        public bool S3LockCompliance;
        // Drosselung des S3-Versands in Mbit/s (0 = keine)
        public int S3MaxMbit;
        public bool Encrypt;
        public bool Verify;
        public bool LastOk;
        /// <summary>
        /// RecordResult sets this and NetRetries after every run, and RetryDue reads both to
        /// schedule an early repeat.
        /// </summary>
        public bool LastNetError;
        public int NetRetries;
        /// <summary>
        /// RetryDue only fires while NetRetries is 1 to 3. A fourth network failure in a row raises
        /// it to 4, so no further early retry happens and only the regular schedule applies.
        /// </summary>
        public const int MaxNetRetries = 3;
        public static readonly TimeSpan NetRetryDelay = TimeSpan.FromMinutes(15);

        /// <summary>
        /// A fresh GUID of 32 hex digits without hyphens for every new instance; Load overwrites it
        /// with the stored Id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public bool Enabled = true;
        public string VmId = "";
        public string VmName = "";
        public string Folders = "";
        public string Excludes = "";
        /// <summary>
        /// -1 marks that no disk is chosen, as the data-source comment above describes.
        /// </summary>
        public int DiskNumber = -1;
        public string DiskKey = "";
        public string DiskTitle = "";
        public string TargetId = "";
        public string Folder = "";
        public string ShareUser = "";
        public string SharePassword = "";
        public string S3Endpoint = "";
        public string S3Bucket = "";
        public string S3Prefix = "";
        public string S3AccessKey = "";
        public string S3Secret = "";
        // Wochentage als Bitmaske (Bit 0 = Montag … Bit 6 = Sonntag); 127 = täglich
        public int Days = 127;
        // Uhrzeit in Minuten ab Mitternacht
        public int Minute = 1320;
        // 0 = immer vollständig, 1 = inkrementell, 2 = differentiell
        public int Method = 1;
        /// <summary>
        /// Load clamps FullEvery and KeepChains to at least 1.
        /// </summary>
        public int FullEvery = 7;
        public int KeepChains = 2;
        public string Password = "";
        public bool Vss = true;
        /// <summary>
        /// Defaults to the time of construction. IsDue uses it as a lower bound, so a new job does
        /// not run for a slot that lay before it was created.
        /// </summary>
        public DateTime Created = DateTime.Now;
        public DateTime LastRun = DateTime.MinValue;
        public DateTime LastSuccess = DateTime.MinValue;
        public string LastResult = "";
        public string QuotaInfo = "";
        public string QuotaWarning = "";
        public DateTime QuotaChecked = DateTime.MinValue;

        /// <summary>
        /// True for any non-empty VmId, including the "*" wildcard.
        /// </summary>
        public bool IsVm { get { return VmId.Length > 0; } }
        public bool AllVmsSelected { get { return VmId == AllVms; } }
        /// <summary>
        /// Builds a new list on every access and drops empty entries from stray commas. For "*" it
        /// returns a one-element list holding "*" itself.
        /// </summary>
        public List<string> VmIds { get { return new List<string>(VmId.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); } }
        /// <summary>
        /// True for "*" even if only one VM exists. VmTargetPath then still adds a per-VM
        /// subfolder.
        /// </summary>
        public bool MultiVm { get { return AllVmsSelected || VmIds.Count > 1; } }
        public bool IsFiles { get { return Folders.Length > 0; } }

        /// <summary>
        /// Returns a new spec on every access, so changes to it are not written back to the job.
        /// </summary>
        public FileBackupSpec FileSpec
        {
            get
            {
                FileBackupSpec spec = new FileBackupSpec();
                // Source paths are split on '|' and empty pieces are dropped.
                spec.Sources.AddRange(Folders.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                spec.Excludes = Excludes;
                spec.UseVss = Vss;
                return spec;
            }
        }

        // Nach einem Netzwerkfehler wird der Lauf nach kurzer Wartezeit wiederholt.
        public bool RetryDue(DateTime now)
        {
            // LastRun must hold a real time, and RecordResult does not set it. Example: a network
            // failure with LastRun 10:00 and NetRetries 1 makes the retry due from 10:15 on.
            return Enabled && !LastOk && LastNetError && NetRetries >= 1 && NetRetries <= MaxNetRetries
                && LastRun != DateTime.MinValue && now - LastRun >= NetRetryDelay;
        }

        /// <summary>
        /// Records the outcome of one run; a null err counts as success even when cancelled is
        /// true.
        /// </summary>
        public void RecordResult(Exception err, bool cancelled, string summary)
        {
            LastOk = err == null;
            // A cancelled run with an error shows "Abgebrochen." instead of the exception message.
            LastResult = err == null ? summary : (cancelled ? "Abgebrochen." : err.Message);
            if (err == null) LastSuccess = DateTime.Now;
            // A cancelled run never counts as a network error. Whether err is a network error is
            // left to JobRunner.IsNetworkError.
            LastNetError = err != null && !cancelled && JobRunner.IsNetworkError(this, err);
            // Consecutive network failures count upward; any other result resets the counter to 0.
            NetRetries = LastNetError ? NetRetries + 1 : 0;
            // The retry hint is appended only within the limit. Example: the third failure ends
            // with "(3 von 3)", and the fourth shows the plain message.
            if (LastNetError && NetRetries <= MaxNetRetries)
                LastResult = LastResult + " – neuer Versuch um " + DateTime.Now.Add(NetRetryDelay).ToString("HH:mm")
                    + " (" + NetRetries.ToString() + " von " + MaxNetRetries.ToString() + ")";
        }

        public string When
        {
            get
            {
                // Example: Minute 1320 gives "22:00".
                string time = (Minute / 60).ToString("00") + ":" + (Minute % 60).ToString("00");
                if (Days == 127) return "täglich um " + time;
                // 31 sets bits 0 to 4, Monday to Friday.
                if (Days == 31) return "werktags um " + time;
                // Other masks list the set days in order; Days 0 yields just " um " and the time.
                string[] names = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
                List<string> days = new List<string>();
                for (int i = 0; i < 7; i++)
                    if ((Days & (1 << i)) != 0) days.Add(names[i]);
                return string.Join(", ", days) + " um " + time;
            }
        }

        /// <summary>
        /// Every Method value other than 0 or 1 is shown as differential.
        /// </summary>
        public string MethodName { get { return Method == 0 ? "immer vollständig" : (Method == 1 ? "inkrementell" : "differentiell"); } }

        public string TargetText
        {
            get
            {
                if (!ToS3) return Folder;
                // Slashes are trimmed off the prefix for display. Example: endpoint "E", bucket
                // "B" and prefix "/x/" give "S3 E/B/x".
                return "S3 " + S3Endpoint + "/" + S3Bucket + (S3Prefix.Trim('/').Length > 0 ? "/" + S3Prefix.Trim('/') : "");
            }
        }

        public S3Connection Connection
        {
            get
            {
                // Builds a new connection on every access from the current field values.
                return new S3Connection
                {
                    Endpoint = S3Endpoint,
                    Bucket = S3Bucket,
                    AccessKey = S3AccessKey,
                    SecretKey = S3Secret,
                    LockDays = S3LockDays,
                    LockCompliance = S3LockCompliance,
                    MaxBytesPerSecond = License.Allows("Bandbreite") ? S3MaxMbit * 125000L : 0L
                };
            }
        }

        // Übernimmt die Angaben eines gespeicherten Speicherorts.
        public void ApplyTarget()
        {
            // Without a TargetId, or when TargetStore finds nothing, the job's own target fields
            // stay unchanged.
            if (TargetId.Length == 0) return;
            SavedTarget target = TargetStore.Find(TargetId);
            if (target != null) target.CopyTo(this);
        }

        public string TargetPath
        {
            get
            {
                // The job name, passed through SafeName, is the last path segment for both folder
                // and S3 targets.
                string name = FileSystems.SafeName(Name);
                if (!ToS3) return Path.Combine(Folder, name);
                // Whitespace and then slashes are trimmed. Example: prefix " a/ " and name "N"
                // pass the key "a/N/" to ImageStore.S3Path.
                string prefix = S3Prefix.Trim().Trim('/');
                return ImageStore.S3Path(Connection, (prefix.Length > 0 ? prefix + "/" : "") + name + "/");
            }
        }

        public string VmTargetPath(string vmName)
        {
            // A single-VM job uses the job's path unchanged.
            if (!MultiVm) return TargetPath;
            string basePath = TargetPath;
            string name = FileSystems.SafeName(vmName);
            if (!ToS3) return Path.Combine(basePath, name);
            // For S3 the VM name and a trailing '/' are appended directly to the string, not with
            // Path.Combine.
            return basePath + name + "/";
        }

        // letzter planmäßiger Zeitpunkt bis jetzt
        public DateTime LastDue(DateTime now)
        {
            // Checks today and the seven days before, so with a single weekday the same day a week
            // back is reached. Example: Monday only, 22:00, now Monday 21:00: today's slot is
            // later than now, so i = 7 returns last Monday 22:00.
            for (int i = 0; i <= 7; i++)
            {
                DateTime day = now.Date.AddDays(-i);
                if ((Days & (1 << DayIndex(day))) != 0)
                {
                    DateTime t = day.AddMinutes(Minute);
                    if (t <= now) return t;
                }
            }
            // Reached only when none of bits 0 to 6 are set in Days.
            return DateTime.MinValue;
        }

        public DateTime NextRun(DateTime now)
        {
            // No day selected means no next run.
            if (Days == 0) return DateTime.MaxValue;
            for (int i = 0; i <= 7; i++)
            {
                DateTime day = now.Date.AddDays(i);
                if ((Days & (1 << DayIndex(day))) != 0)
                {
                    DateTime t = day.AddMinutes(Minute);
                    // A slot exactly at now is not next: LastDue counts it with <=, so at the slot
                    // time it is due, not upcoming.
                    if (t > now) return t;
                }
            }
            return DateTime.MaxValue;
        }

        public bool IsDue(DateTime now)
        {
            // Disabled jobs and jobs with no day selected are never due.
            if (!Enabled || Days == 0) return false;
            DateTime due = LastDue(now);
            // The later of LastRun and Created is the reference time.
            DateTime since = LastRun > Created ? LastRun : Created;
            // The slot must be strictly after that reference. Example: slot 22:00 and LastRun
            // 22:00:05 means nothing is due until the next slot.
            return due != DateTime.MinValue && due > since;
        }

        // Montag = 0 … Sonntag = 6
        private static int DayIndex(DateTime d) { return ((int)d.DayOfWeek + 6) % 7; }
    }

    // Speichert und lädt die Zeitpläne.
    internal static class JobStore
    {
        /// <summary>
        /// When set, these replace DPAPI in Protect and Unprotect. Both must be set to match,
        /// because Load decrypts what Save encrypted.
        /// </summary>
        public static System.Func<string, string> ProtectHook;
        public static System.Func<string, string> UnprotectHook;
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it leaves every stored
        /// value undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("DiskSnap-Zeitplan-v1:3f9c1e7a");

        /// <summary>
        /// Recomputed from Util.ConfigDir on every access.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Util.ConfigDir, "zeitplaene.cfg"); } }

        // Kennwörter werden mit der Windows-Datenschutz-API verschlüsselt – das Ergebnis
        // taugt zum Speichern und lässt sich nur in diesem Benutzerkonto öffnen.
        public static string Protect(string plain)
        {
            // Null and empty values are stored as "" without encryption, and Unprotect maps ""
            // back to "".
            if (string.IsNullOrEmpty(plain)) return "";
            if (ProtectHook != null) return ProtectHook(plain);
            // The plaintext bytes are zeroed in finally once encryption is done; the input string
            // itself stays in memory.
            byte[] data = Encoding.UTF8.GetBytes(plain);
            try
            {
                byte[] enc = System.Security.Cryptography.ProtectedData.Protect(data, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The "dpapi:" prefix marks the format that Unprotect requires.
                return "dpapi:" + Convert.ToBase64String(enc);
            }
            finally { Array.Clear(data, 0, data.Length); }
        }

        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return "";
            if (UnprotectHook != null) return UnprotectHook(stored);
            // Raises InvalidDataException, the type Load catches and records per job.
            if (!stored.StartsWith("dpapi:")) throw new InvalidDataException("Unverschlüsselter Eintrag in den Zeitplänen.");
            try
            {
                // Substring(6) skips the six-character "dpapi:" prefix.
                byte[] enc = Convert.FromBase64String(stored.Substring(6));
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(enc, Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Converts the decryption failure into InvalidDataException, so Load marks the job
                // as failed instead of stopping.
                throw new InvalidDataException("Die gespeicherten Zugangsdaten lassen sich nicht entschlüsseln (anderes Windows-Benutzerkonto?). Bitte im Zeitplan neu eingeben.");
            }
        }

        /// <summary>
        /// MinValue is written as "". ParseDate maps "" and unparseable text back to MinValue. The
        /// round-trip "o" format keeps the DateTimeKind.
        /// </summary>
        private static string DateText(DateTime t) { return t == DateTime.MinValue ? "" : t.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// RoundtripKind restores the DateTimeKind that the "o" format wrote.
        /// </summary>
        private static DateTime ParseDate(string s) { DateTime d; return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d) ? d : DateTime.MinValue; }
        /// <summary>
        /// Each value must stay on one line, because Load reads the file line by line; null becomes
        /// "".
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " "); }

        /// <summary>
        /// Rewrites the whole file from the given list; jobs left out of the list are gone
        /// afterwards.
        /// </summary>
        public static void Save(List<BackupJob> jobs)
        {
            StringBuilder s = new StringBuilder();
            s.Append("# DiskSnap-Zeitpläne – Kennwörter sind verschlüsselt (Windows-DPAPI, nur für dieses Benutzerkonto lesbar)\r\n");
            foreach (BackupJob j in jobs)
            {
                s.Append("[Zeitplan]\r\n");
                foreach (var kv in new[] {
                    new KeyValuePair<string,string>("Id", j.Id),
                    new KeyValuePair<string,string>("Name", j.Name),
                    new KeyValuePair<string,string>("Aktiv", j.Enabled ? "1" : "0"),
                    new KeyValuePair<string,string>("Datentraeger", j.DiskNumber.ToString()),
                    new KeyValuePair<string,string>("DatentraegerKennung", j.DiskKey),
                    new KeyValuePair<string,string>("DatentraegerName", j.DiskTitle),
                    new KeyValuePair<string,string>("HyperVId", j.VmId),
                    new KeyValuePair<string,string>("HyperVName", j.VmName),
                    new KeyValuePair<string,string>("Quellordner", j.Folders),
                    new KeyValuePair<string,string>("Ausnahmen", j.Excludes),
                    new KeyValuePair<string,string>("Speicherort", j.TargetId),
                    new KeyValuePair<string,string>("S3", j.ToS3 ? "1" : "0"),
                    new KeyValuePair<string,string>("Ordner", j.Folder),
                    new KeyValuePair<string,string>("Benutzer", j.ShareUser),
                    new KeyValuePair<string,string>("Kennwort", Protect(j.SharePassword)),
                    new KeyValuePair<string,string>("S3Server", j.S3Endpoint),
                    new KeyValuePair<string,string>("S3Bucket", j.S3Bucket),
                    new KeyValuePair<string,string>("S3Praefix", j.S3Prefix),
                    new KeyValuePair<string,string>("S3Zugang", Protect(j.S3AccessKey)),
                    new KeyValuePair<string,string>("S3Kennwort", Protect(j.S3Secret)),
                    new KeyValuePair<string,string>("S3Sperre", j.S3LockDays.ToString()),
                    new KeyValuePair<string,string>("S3SperreStreng", j.S3LockCompliance ? "1" : "0"),
                    new KeyValuePair<string,string>("S3MaxMbit", j.S3MaxMbit.ToString()),
                    new KeyValuePair<string,string>("Tage", j.Days.ToString()),
                    new KeyValuePair<string,string>("Minute", j.Minute.ToString()),
                    new KeyValuePair<string,string>("Art", j.Method.ToString()),
                    new KeyValuePair<string,string>("VollNach", j.FullEvery.ToString()),
                    new KeyValuePair<string,string>("Ketten", j.KeepChains.ToString()),
                    new KeyValuePair<string,string>("Verschluesseln", j.Encrypt ? "1" : "0"),
                    new KeyValuePair<string,string>("Passwort", Protect(j.Password)),
                    new KeyValuePair<string,string>("Pruefen", j.Verify ? "1" : "0"),
                    new KeyValuePair<string,string>("Vss", j.Vss ? "1" : "0"),
                    new KeyValuePair<string,string>("Angelegt", DateText(j.Created)),
                    new KeyValuePair<string,string>("LetzterLauf", DateText(j.LastRun)),
                    new KeyValuePair<string,string>("LetzterErfolg", DateText(j.LastSuccess)),
                    new KeyValuePair<string,string>("Ergebnis", j.LastResult),
                    new KeyValuePair<string,string>("ErgebnisOk", j.LastOk ? "1" : "0"),
                    new KeyValuePair<string,string>("Netzfehler", j.LastNetError ? "1" : "0"),
                    new KeyValuePair<string,string>("Wiederholungen", j.NetRetries.ToString()),
                    new KeyValuePair<string,string>("QuotaInfo", j.QuotaInfo),
                    new KeyValuePair<string,string>("QuotaWarnung", j.QuotaWarning),
                    new KeyValuePair<string,string>("QuotaGeprueft", DateText(j.QuotaChecked)),
                })
                {
                    // Only CR and LF are replaced. A value may contain '=', since Load splits at
                    // the first one.
                    s.Append(kv.Key).Append('=').Append(Clean(kv.Value)).Append("\r\n");
                }
            }
            string target = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Writes to a ".neu" file first and then swaps it in, so the old file stays until the
            // new one is complete.
            string tmp = target + ".neu";
            // UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, s.ToString(), new UTF8Encoding(false));
            // File.Replace with a null backup path replaces the existing file; on first save the
            // temporary file is just renamed.
            if (File.Exists(target)) File.Replace(tmp, target, null); else File.Move(tmp, target);
        }

        public static List<BackupJob> Load()
        {
            List<BackupJob> jobs = new List<BackupJob>();
            // A missing file yields an empty list.
            if (!File.Exists(FilePath)) return jobs;
            BackupJob cur = null;
            // A value that cannot be decrypted marks its job as failed after all lines are read, so
            // the saved result lines do not hide it.
            var failed = new List<KeyValuePair<BackupJob, string>>();
            foreach (string raw in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                // Lines are trimmed, so leading and trailing spaces of values are lost on load.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Each header starts a job with BackupJob defaults, and keys missing from the file
                // keep those defaults.
                if (line == "[Zeitplan]") { cur = new BackupJob(); jobs.Add(cur); continue; }
                int eq = line.IndexOf('=');
                // Lines before the first header, lines without '=' and lines starting with '=' are
                // skipped.
                if (cur == null || eq <= 0) continue;
                string key = line.Substring(0, eq), val = line.Substring(eq + 1);
                // n is 0 for non-numeric text. A bad "Minute" becomes midnight, a bad "Tage" a job
                // that is never due, and a bad "Datentraeger" disk 0.
                int n; int.TryParse(val, out n);
                try
                {
                    // Unknown keys are ignored; for a repeated key the later line wins.
                    switch (key)
                    {
                        case "Id": cur.Id = val; break;
                        case "Name": cur.Name = val; break;
                        case "Aktiv": cur.Enabled = val == "1"; break;
                        case "Datentraeger": cur.DiskNumber = n; break;
                        case "DatentraegerKennung": cur.DiskKey = val; break;
                        case "DatentraegerName": cur.DiskTitle = val; break;
                        case "HyperVId": cur.VmId = val; break;
                        case "HyperVName": cur.VmName = val; break;
                        case "Quellordner": cur.Folders = val; break;
                        case "Ausnahmen": cur.Excludes = val; break;
                        case "Speicherort": cur.TargetId = val; break;
                        case "S3Sperre": cur.S3LockDays = Math.Max(0, n); break;
                        case "S3SperreStreng": cur.S3LockCompliance = val == "1"; break;
                        case "S3MaxMbit": cur.S3MaxMbit = Math.Max(0, n); break;
                        case "S3": cur.ToS3 = val == "1"; break;
                        case "Ordner": cur.Folder = val; break;
                        case "Benutzer": cur.ShareUser = val; break;
                        case "Kennwort": cur.SharePassword = Unprotect(val); break;
                        case "S3Server": cur.S3Endpoint = val; break;
                        case "S3Bucket": cur.S3Bucket = val; break;
                        case "S3Praefix": cur.S3Prefix = val; break;
                        case "S3Zugang": cur.S3AccessKey = Unprotect(val); break;
                        case "S3Kennwort": cur.S3Secret = Unprotect(val); break;
                        case "Tage": cur.Days = n; break;
                        case "Minute": cur.Minute = n; break;
                        case "Art": cur.Method = n; break;
                        case "VollNach": cur.FullEvery = Math.Max(1, n); break;
                        case "Ketten": cur.KeepChains = Math.Max(1, n); break;
                        case "Verschluesseln": cur.Encrypt = val == "1"; break;
                        case "Passwort": cur.Password = Unprotect(val); break;
                        case "Pruefen": cur.Verify = val == "1"; break;
                        case "Vss": cur.Vss = val == "1"; break;
                        case "Angelegt": cur.Created = ParseDate(val); break;
                        case "LetzterLauf": cur.LastRun = ParseDate(val); break;
                        case "LetzterErfolg": cur.LastSuccess = ParseDate(val); break;
                        case "Ergebnis": cur.LastResult = val; break;
                        case "ErgebnisOk": cur.LastOk = val == "1"; break;
                        case "Netzfehler": cur.LastNetError = val == "1"; break;
                        case "Wiederholungen": cur.NetRetries = Math.Max(0, n); break;
                        case "QuotaInfo": cur.QuotaInfo = val; break;
                        case "QuotaWarnung": cur.QuotaWarning = val; break;
                        case "QuotaGeprueft": cur.QuotaChecked = ParseDate(val); break;
                    }
                }
                catch (InvalidDataException ex) { failed.Add(new KeyValuePair<BackupJob, string>(cur, ex.Message)); }
            }
            // Applied after all lines are read, so later "Ergebnis" or "ErgebnisOk" lines cannot
            // overwrite it. With several failures, the last one is kept.
            foreach (var f in failed) { f.Key.LastResult = f.Value; f.Key.LastOk = false; }
            return jobs;
        }
    }

    /// <summary>
    /// Pairs one stored image with its time, kind, chain number and VM.
    /// </summary>
    internal class JobBackup
    {
        public StoredImage Image;
        public DateTime Time;
        public int Kind;            // 1 = Vollsicherung, 2 = differentiell, 3 = inkrementell
        public int Chain;           // Kettennummer
        /// <summary>
        /// Any Kind other than 1 or 2 is shown as an incremental backup.
        /// </summary>
        public string KindName { get { return Kind == 1 ? "Vollsicherung" : (Kind == 2 ? "Differentiell" : "Inkrementell"); } }
        /// <summary>
        /// Empty by default.
        /// </summary>
        public string Vm = "";
    }
}
