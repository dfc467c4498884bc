/*
 * Runs one scheduled backup job for a disk, a file set or Hyper-V VMs, and keeps its backup chains
 * consistent. Run checks the licence and password, then hands VM and file jobs to their own
 * runners; otherwise it resolves the source disk, connects the target with Prepare and lists the
 * existing backups. NextKind then picks full, differential or incremental and the parent, the
 * engine writes the image, Object Lock on the parent chain is extended, and Cleanup drops surplus
 * chains. Backups are recognised only by their file name, a timestamp plus a kind tag, and are
 * grouped into chains by counting full backups in time order. Key material unlocked during a run
 * is dropped again in a finally block through ImageKeys.Snapshot and RemoveNew.
 */
using System.Diagnostics;

namespace DiskSnap;

/// <summary>
/// Führt einen geplanten Auftrag aus und hält die Kette zusammen: Vorgänger suchen, Art wählen,
/// sichern, verdrängte Ketten wieder löschen.
/// </summary>
internal static class JobRunner
{
    /// <summary>Platten erscheinen mit fremder Nummer wieder, z. B. nach Neustart oder neuem Laufwerk.</summary>
    public static string DiskKey(DiskInfo d) => d.Raid != null
        ? "raid|" + d.Raid.Family.ToString("X8") + "|" + d.Raid.Name
        : d.Model + "|" + d.Serial + "|" + d.Size;

    /// <summary>
    /// Matches disks by DiskKey first, then prefers the one still carrying the stored disk number.
    /// If no number matches, it accepts a single key match, which covers a renumbered disk. With
    /// two identical disks at new numbers 4 and 5 and a stored 3 it throws rather than guess, and
    /// it throws if nothing matches the key.
    /// </summary>
    public static DiskInfo FindDisk(BackupJob j, List<DiskInfo> disks)
    {
        var same = new List<DiskInfo>();
        foreach (var d in disks)
            if (DiskKey(d) == j.DiskKey) same.Add(d);
        foreach (var d in same) if (d.Number == j.DiskNumber) return d;
        if (same.Count == 1) return same[0];
        if (same.Count > 1) throw new Exception("Die Quellplatte ist nicht eindeutig (mehrere gleiche Platten) – bitte im Zeitplan neu auswählen.");
        throw new Exception("Die Quellplatte „" + j.DiskTitle + "“ wurde nicht gefunden.");
    }

    /// <summary>
    /// Only S3 targets and UNC folders (leading double backslash) can report a network error, so a
    /// local folder always yields false.
    /// </summary>
    public static bool IsNetworkError(BackupJob j, Exception err)
    {
        if (!j.ToS3 && !j.Folder.StartsWith("\\\\")) return false;
        // Walks the InnerException chain, and the first S3Exception decides via
        // S3Client.Transient. Web and socket errors count as network errors, as do IOExceptions
        // other than file-not-found and directory-not-found.
        for (var e = err; e != null; e = e.InnerException)
        {
            if (e is S3Exception s) return S3Client.Transient(s);
            if (e is System.Net.WebException || e is System.Net.Sockets.SocketException) return true;
            if (e is IOException && e is not FileNotFoundException && e is not DirectoryNotFoundException) return true;
        }
        return false;
    }

    /// <summary>Sitzung (S3) bzw. NAS-Anmeldung herstellen.</summary>
    public static void Prepare(BackupJob j)
    {
        j.ApplyTarget();
        // S3 targets register the connection with ImageStore and share targets log on with the
        // stored share credentials; either must happen before the store is accessed.
        if (j.ToS3) ImageStore.Register(j.Connection);
        else NetShare.Connect(j.Folder, j.ShareUser, j.SharePassword);
    }

    public static List<JobBackup> ListBackups(BackupJob j)
    {
        // Prepare runs on every listing, so Run, Cleanup and quota refresh each reconnect even
        // when a connection already exists.
        Prepare(j);
        return ListBackupsIn(j.TargetPath);
    }

    /// <summary>Alle gültigen Sicherungen im Ziel mit Typ und ihrer Zugehörigkeit zu einer Kette.</summary>
    static List<JobBackup> ListBackupsIn(string folder)
    {
        var all = new List<JobBackup>();
        foreach (var img in ImageStore.List(folder))
        {
            // Expected layout is "yyyy-MM-dd_HHmmss_tag…", with 17 timestamp characters, an
            // underscore at index 17 and a four-letter tag at 18–21. Shorter names or names
            // without that underscore get an empty tag and are skipped.
            var name = img.Name.ToLowerInvariant();
            var tag = name.Length >= 22 && name[17] == '_' ? name.Substring(18, 4) : "";
            var kind = tag == "voll" ? 1 : tag == "diff" ? 2 : tag == "inkr" ? 3 : 0;
            if (kind == 0) continue;
            // Substring(0, 17) cannot overrun here because any name that reached this point is at
            // least 22 characters long.
            if (!DateTime.TryParseExact(name.Substring(0, 17), "yyyy-MM-dd_HHmmss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time)) continue;
            all.Add(new JobBackup { Image = img, Time = time, Kind = kind });
        }
        // Sorting by the parsed time matters because chain numbers are assigned in this order.
        all.Sort((a, b) => a.Time.CompareTo(b.Time));
        // The chain counter starts at -1 and grows with each full backup; Math.Max puts anything
        // before the first full into chain 0. Example: inkr, voll, diff, voll, inkr gives chains
        // 0, 0, 0, 1, 1.
        var chain = -1;
        foreach (var b in all)
        {
            if (b.Kind == 1) chain++;
            b.Chain = Math.Max(chain, 0);
        }
        // If no full backup exists at all, everything is dropped. Otherwise non-full backups older
        // than the first full are removed, so the leading inkr in the example above disappears.
        all.RemoveAll(b => chain < 0 || (b.Kind != 1 && !HasFullBefore(all, b)));
        return all;
    }

    /// <summary>
    /// Scans from the oldest entry and compares by reference; it is true only if a full backup
    /// appears before x itself is reached.
    /// </summary>
    static bool HasFullBefore(List<JobBackup> l, JobBackup x)
    {
        foreach (var b in l)
        {
            if (b == x) return false;
            if (b.Kind == 1) return true;
        }
        return false;
    }

    /// <summary>Entschlüsselt alle Sicherungen der Kette, damit Verifikation und Verrechnung sie prüfen können.</summary>
    public static void UnlockChain(BackupJob j, string path)
    {
        // Unencrypted jobs or jobs without a password unlock nothing.
        if (!j.Encrypt || j.Password.Length == 0) return;
        ImageKeys.UnlockChain(path, j.Password);
    }

    public static string Run(BackupJob j, Engine e)
    {
        var sw = Stopwatch.StartNew();
        // The licence check comes first, so unlicensed schedules fail before any disk or target is
        // touched.
        if (!License.Allows("Zeitpläne")) throw new Exception("Zeitgesteuerte Sicherungen sind eine Pro-Funktion – bitte eine Lizenz einspielen.");
        // A stored password that could not be decrypted is empty; the backup would not be encrypted.
        if (j.Encrypt && j.Password.Length == 0) throw new Exception("Das Passwort für die Verschlüsselung fehlt – bitte im Zeitplan neu eingeben.");
        // VM and file jobs branch off before the disk lookup, because they have no source disk.
        if (j.IsVm) return RunVm(j, e, sw);
        if (j.IsFiles) return RunFiles(j, e, sw);
        var disk = FindDisk(j, Disks.EnumerateDisks());
        Prepare(j);
        e.Log("Zeitplan „" + j.Name + "“: " + disk.Title + " → " + j.TargetText);
        LogLock(j, e);
        var backups = ListBackups(j);
        int kind = NextKind(j, backups, out JobBackup parent);
        // The quota check only logs; it never stops the backup.
        if (j.ToS3) CheckQuota(j, disk, backups, kind, e);
        var now = DateTime.Now;
        // The local-time stamp and tag must match the format ListBackupsIn parses, or the new
        // image would be ignored by the next run and by Cleanup.
        var imageName = now.ToString("yyyy-MM-dd_HHmmss") + (kind == 2 ? "_diff" : kind == 1 ? "_voll" : "_inkr") + ".dsnap";
        // The file name is passed to ImageStore.Sibling together with an "x" entry inside
        // TargetPath. Slash-terminated targets get the "x" appended directly, while other targets
        // use Path.Combine.
        var imagePath = ImageStore.Sibling(j.TargetPath.EndsWith("/") ? j.TargetPath + "x" : Path.Combine(j.TargetPath, "x"), imageName);

        // Keys added after this snapshot, by unlocking the parent chain or by the backup itself,
        // are removed in finally even when the backup throws.
        var snapshot = ImageKeys.Snapshot();
        var opt = new BackupOptions { DiskNumber = disk.Number, ImagePath = imagePath,
            UseVss = j.Vss, VerifyAfter = j.Verify, Comment = "Zeitplan " + j.Name };
        if (j.Encrypt) opt.ImagePassword = j.Password;
        opt.Kind = kind;
        if (parent != null) opt.ParentPath = parent.Image.Path;
        try
        {
            if (parent != null) UnlockChain(j, opt.ParentPath);
            e.Backup(opt);
        }
        catch (InvalidDataException ex) when (kind != 1 && ex.Message.Contains("Vollsicherung ist nötig"))
        {
            e.Log(ex.Message + " Erstelle stattdessen eine Vollsicherung.");
            // The fallback full keeps the same timestamp and only swaps the tag. CloneFull builds
            // fresh options without ParentPath.
            opt = CloneFull(opt, j, imagePath.Replace(imageName, now.ToString("yyyy-MM-dd_HHmmss") + "_voll.dsnap"));
            e.Backup(opt);
        }
        finally { ImageKeys.RemoveNew(snapshot); }
        // A null Result makes the lifted comparison false, so the lock is extended only when a
        // dependent backup was really written.
        if (opt.Result?.Kind > 1 && parent != null) ExtendChainLock(j, ChainPaths(j, backups, parent), e);
        // Cleanup runs after the backup so that a new full can push the oldest chain beyond
        // KeepChains.
        Cleanup(j, e);
        var r = opt.Result;
        return (r == null ? "" : KindText(r.Kind))
            + (r != null ? ", " + Util.Size(r.StoredBytes) : "") + ", Dauer " + Util.Duration(sw.Elapsed.TotalSeconds) + ".";
    }

    // ---------- Dateisicherung ----------
    static string RunFiles(BackupJob j, Engine e, Stopwatch sw)
    {
        Prepare(j);
        var spec = j.FileSpec;
        e.Log("Zeitplan „" + j.Name + "“: Dateien " + spec.Describe() + " → " + j.TargetText);
        LogLock(j, e);
        var backups = ListBackups(j);
        int kind = NextKind(j, backups, out JobBackup? parent);
        var now = DateTime.Now;
        var stamp = now.ToString("yyyy-MM-dd_HHmmss");
        // Both the first attempt and a fallback full share one stamp through this closure.
        Func<int, string> pathFor = k => ImageStore.Sibling(j.TargetPath.EndsWith("/") ? j.TargetPath + "x" : Path.Combine(j.TargetPath, "x"),
            stamp + (k == 2 ? "_diff" : k == 1 ? "_voll" : "_inkr") + ".dsnap");
        Func<int, BackupOptions> make = k =>
        {
            var o = new BackupOptions { ImagePath = pathFor(k), VerifyAfter = j.Verify, Comment = "Zeitplan " + j.Name };
            if (j.Encrypt) o.ImagePassword = j.Password;
            o.Kind = k;
            // NextKind returns a parent whenever it picks kind 2 or 3, and make(1) skips this
            // line, so the null-forgiving access holds.
            if (k > 1) o.ParentPath = parent!.Image.Path;
            return o;
        };
        var opt = make(kind);
        var snapshot = ImageKeys.Snapshot();
        int skipped;
        try
        {
            if (parent != null) UnlockChain(j, opt.ParentPath);
            // The fallback sits inside the outer try so that the finally cleanup of keys covers
            // both attempts.
            try
            {
                // FileBackupRunner.Run returns the number of files it could not read; that count
                // only adds a note to the summary.
                skipped = FileBackupRunner.Run(e, spec, opt);
            }
            catch (InvalidDataException ex) when (kind != 1 && ex.Message.Contains("Vollsicherung ist nötig"))
            {
                e.Log(ex.Message + " Erstelle stattdessen eine Vollsicherung.");
                opt = make(1);
                skipped = FileBackupRunner.Run(e, spec, opt);
            }
        }
        finally { ImageKeys.RemoveNew(snapshot); }
        if (opt.Result?.Kind > 1 && parent != null) ExtendChainLock(j, ChainPaths(j, backups, parent), e);
        Cleanup(j, e);
        var r = opt.Result;
        return (r == null ? "" : KindText(r.Kind)) + " der Dateien"
            + (r != null ? ", " + Util.Size(r.StoredBytes) : "") + ", Dauer " + Util.Duration(sw.Elapsed.TotalSeconds) + "."
            + (skipped > 0 ? " " + skipped + " Datei(en) nicht lesbar (siehe Protokoll)." : "");
    }

    // ---------- Hyper-V ----------
    /// <summary>Alle Sicherungsvorgänge eines VM-Ordners, mit Art und Kettenzugehörigkeit wie bei Festplatten.</summary>
    public static List<JobBackup> ListVmBackups(BackupJob j, string folder)
    {
        // Parses and chains manifests exactly like ListBackupsIn, but over HyperV.ListBackups for
        // one VM folder.
        Prepare(j);
        var all = new List<JobBackup>();
        foreach (var img in HyperV.ListBackups(folder))
        {
            var name = img.Name.ToLowerInvariant();
            var tag = name.Length >= 22 && name[17] == '_' ? name.Substring(18, 4) : "";
            var kind = tag == "voll" ? 1 : tag == "diff" ? 2 : tag == "inkr" ? 3 : 0;
            if (kind == 0) continue;
            if (!DateTime.TryParseExact(name.Substring(0, 17), "yyyy-MM-dd_HHmmss",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var time)) continue;
            all.Add(new JobBackup { Image = img, Time = time, Kind = kind });
        }
        all.Sort((a, b) => a.Time.CompareTo(b.Time));
        var chain = -1;
        foreach (var b in all)
        {
            if (b.Kind == 1) chain++;
            b.Chain = Math.Max(chain, 0);
        }
        all.RemoveAll(b => chain < 0 || (b.Kind != 1 && !HasFullBefore(all, b)));
        return all;
    }

    /// <summary>Die ausgewählten VMs oder jede VM des Hosts; nicht gefundene Ids landen in <paramref name="missing"/>.</summary>
    public static List<HyperV.VmInfo> ResolveVms(BackupJob j, List<string> missing)
    {
        var all = HyperV.ListVms();
        var vms = new List<HyperV.VmInfo>();
        // With all VMs selected the whole host list is returned and missing stays untouched.
        if (j.AllVmsSelected) return all;
        foreach (var id in j.VmIds)
        {
            // VM ids are compared case-insensitively.
            var v = all.Find(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            if (v != null) vms.Add(v); else missing.Add(id);
        }
        return vms;
    }

    static string RunVm(BackupJob j, Engine e, Stopwatch sw)
    {
        License.Require("Hyper-V");
        Prepare(j);
        LogLock(j, e);
        if (!j.MultiVm)
        {
            // A single-VM job uses the first selected id, or VmId if none is listed, writes into
            // TargetPath itself and lets every error propagate.
            var vm = HyperV.FindVm(j.VmIds.Count > 0 ? j.VmIds[0] : j.VmId);
            e.Log("Zeitplan „" + j.Name + "“: Hyper-V-VM " + vm.Name + " (" + HyperV.StateText(vm.State) + ") → " + j.TargetText);
            var man = RunOneVm(j, vm, j.TargetPath, e);
            return KindText(man.Kind) + " der VM, " + man.Images.Count + " Platte(n), Dauer " + Util.Duration(sw.Elapsed.TotalSeconds) + ".";
        }
        var missing = new List<string>();
        var vms = ResolveVms(j, missing);
        return RunVms(j, vms, missing, e, sw);
    }

    /// <summary>Mehrere VMs eines Hosts nacheinander sichern und als EIN Lauf melden. Einzelne VM-Fehler brechen
    /// den Lauf nicht ab; fehlende und fehlgeschlagene VMs lassen ihn am Ende aber mit einer Ausnahme scheitern.</summary>
    internal static string RunVms(BackupJob j, List<HyperV.VmInfo> vms, List<string> missing, Engine e, Stopwatch sw)
    {
        // Only missing ids with no found VMs fall through, and the final throw then reports them.
        if (vms.Count == 0 && missing.Count == 0)
            throw new Exception("Auf diesem Hyper-V-Host gibt es keine virtuellen Maschinen.");
        e.Log("Zeitplan „" + j.Name + "“: " + vms.Count + " Hyper-V-VM(s) → " + j.TargetText);
        var ok = new List<string>();
        var bad = new List<string>();
        foreach (var id in missing) bad.Add("VM mit der Id " + id + " nicht gefunden");
        for (var i = 0; i < vms.Count; i++)
        {
            var vm = vms[i];
            e.Log("─── VM " + (i + 1) + " von " + vms.Count + ": " + vm.Name + " (" + HyperV.StateText(vm.State) + ")");
            try
            {
                var man = RunOneVm(j, vm, j.VmTargetPath(vm.Name), e);
                ok.Add(vm.Name + " (" + KindText(man.Kind) + ")");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any error raised while cancellation is requested is treated as cancellation too.
                if (e.CancelRequested) throw;
                e.Log("FEHLER bei VM „" + vm.Name + "“: " + ex.Message);
                // Trailing dots and spaces are trimmed so the joined list reads cleanly.
                bad.Add(vm.Name + ": " + ex.Message.TrimEnd('.', ' '));
            }
        }
        var tail = "Dauer " + Util.Duration(sw.Elapsed.TotalSeconds) + ".";
        // Example: three found VMs, one missing id and one failed backup gives "2 von 4 VM(s)
        // nicht gesichert" followed by the successful ones.
        if (bad.Count > 0)
            throw new Exception(bad.Count + " von " + (vms.Count + missing.Count)
                + " VM(s) nicht gesichert – " + string.Join("; ", bad)
                + (ok.Count > 0 ? ". Gesichert: " + string.Join(", ", ok) : "") + ". " + tail);
        return ok.Count + " VM(s) gesichert: " + string.Join(", ", ok) + ", " + tail;
    }

    /// <summary>
    /// Any kind other than 1 or 2 reads as incremental.
    /// </summary>
    static string KindText(int kind) => kind == 2 ? "Differentiell" : kind == 1 ? "Vollsicherung" : "Inkrementell";

    static HyperV.Manifest RunOneVm(BackupJob j, HyperV.VmInfo vm, string folder, Engine e)
    {
        var backups = ListVmBackups(j, folder);
        int kind = NextKind(j, backups, out JobBackup? parent);
        var snapshot = ImageKeys.Snapshot();
        HyperV.Manifest man;
        try
        {
            // The parent is a manifest, so every disk-image chain it lists is unlocked.
            if (parent != null) UnlockVmChain(j, parent.Image.Path);
            man = HyperV.Backup(vm, folder, kind, parent?.Image.Path,
                j.Encrypt ? j.Password : null, j.Verify, e);
        }
        finally { ImageKeys.RemoveNew(snapshot); }

        if (man.Kind > 1 && parent != null)
        {
            // For VMs both the manifests and the disk images each manifest names get their lock
            // extended. An unreadable manifest is still extended itself; only its images are
            // skipped, with a warning.
            if (j.ToS3 && j.S3LockDays > 0)
            {
                var extend = new List<string>();
                foreach (var m in ChainPaths(j, backups, parent))
                {
                    extend.Add(m);
                    try { foreach (var img in HyperV.Manifest.Parse(ImageStore.ReadText(m)).Images) extend.Add(ImageStore.Sibling(m, img)); }
                    catch (Exception ex) { e.Log("WARNUNG: " + ImageStore.FileName(m) + " nicht lesbar: " + ex.Message); }
                }
                ExtendChainLock(j, extend, e);
            }
        }

        // Re-listing after the backup lets the new manifest define the newest chain. Example: last
        // chain 4 and KeepChains 2 deletes chains 0–2.
        var after = ListVmBackups(j, folder);
        if (after.Count > 0)
        {
            int last = after[after.Count - 1].Chain;
            int deleted = 0;
            foreach (var b in after)
                if (b.Chain <= last - j.KeepChains)
                {
                    try
                    {
                        // Disk images go before their manifest; if one fails, the manifest stays
                        // and is retried on the next run.
                        foreach (var img in HyperV.Manifest.Parse(ImageStore.ReadText(b.Image.Path)).Images)
                            ImageStore.Delete(ImageStore.Sibling(b.Image.Path, img));
                        ImageStore.Delete(b.Image.Path);
                        deleted++;
                    }
                    catch (Exception ex) { e.Log("Aufräumen: " + b.Image.Name + " ließ sich nicht löschen: " + ex.Message); }
                }
            if (deleted > 0) e.Log("Aufbewahrung: " + deleted + " ältere VM-Sicherung(en) gelöscht, " + j.KeepChains + " Kette(n) bleiben erhalten." + LockCleanupNote(j));
        }
        return man;
    }

    /// <summary>Sicherungen des Ziels: je VM-Ordner, beim einzelnen VM-Schedule nur dessen Ordner.</summary>
    public static List<JobBackup> ListShownBackups(BackupJob j)
    {
        // Only multi-VM jobs list per VM subfolder. Each backup is tagged with its folder name,
        // and the list is sorted by time across all VMs.
        if (!j.IsVm || !j.MultiVm) return ListBackups(j);
        Prepare(j);
        var all = new List<JobBackup>();
        foreach (var vm in ImageStore.ListFolders(j.TargetPath))
            foreach (var b in ListBackupsIn(j.ToS3 ? j.TargetPath + vm + "/" : Path.Combine(j.TargetPath, vm)))
            { b.Vm = vm; all.Add(b); }
        all.Sort((a, b) => a.Time.CompareTo(b.Time));
        return all;
    }

    // ---------- Object Lock ----------
    static void LogLock(BackupJob j, Engine e)
    {
        // Only logs; the date shown is computed from local time at the start of the run.
        if (j.ToS3 && j.S3LockDays > 0)
            e.Log("Object Lock: neue Sicherungen sind " + j.S3LockDays + " Tage unveränderlich ("
                + (j.S3LockCompliance ? "Compliance" : "Governance") + "-Modus) – bis " + DateTime.Now.AddDays(j.S3LockDays).ToString("dd.MM.yyyy") + ".");
    }

    /// <summary>Die Sicherungen der Kette des Vorgängers, deren Sperrfrist bei einer neuen Folgesicherung
    /// verlängert werden muss – bei differentieller Methode nur die Vollsicherung.</summary>
    static List<string> ChainPaths(BackupJob j, List<JobBackup> backups, JobBackup parent)
    {
        var paths = new List<string>();
        foreach (var b in backups)
            if (b.Chain == parent.Chain && !(j.Method == 2 && b.Kind != 1)) paths.Add(b.Image.Path);
        return paths;
    }

    /// <summary>Verlängert die Object-Lock-Frist der Vorgänger-Dateien; schlägt das fehl, könnte die Sperre
    /// referenzierter Vorgänger vor der neuen Sicherung ablaufen – also laut protokollieren.</summary>
    static void ExtendChainLock(BackupJob j, List<string> paths, Engine e)
    {
        // Does nothing unless the target is S3 with a lock period and there is something to
        // extend.
        if (!j.ToS3 || j.S3LockDays <= 0 || paths.Count == 0) return;
        var until = DateTime.UtcNow.AddDays(j.S3LockDays);
        int done = 0;
        foreach (var p in paths)
        {
            // A failure on one file is logged, and the loop continues; done counts only successes.
            try { ImageStore.Resolve(p, out var rel).ExtendRetention(rel, until); done++; }
            catch (Exception ex) { e.Log("WARNUNG: Sperrfrist von " + ImageStore.FileName(p) + " ließ sich nicht verlängern: " + ex.Message); }
        }
        if (done > 0) e.Log("Object Lock: Sperrfrist von " + done + " Vorgänger-Datei(en) bis " + until.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " verlängert.");
    }

    /// <summary>Entschlüsselt die Ketten aller Platten-Images, die ein VM-Manifest aufführt.</summary>
    static void UnlockVmChain(BackupJob j, string manifestPath)
    {
        if (!j.Encrypt || j.Password.Length == 0) return;
        foreach (var img in HyperV.Manifest.Parse(ImageStore.ReadText(manifestPath)).Images)
            ImageKeys.UnlockChain(ImageStore.Sibling(manifestPath, img), j.Password);
    }

    // ---------- Einzelsicherung und Aufräumen ----------
    /// <summary>Art der nächsten Sicherung anhand Regel und vorhandener Sicherungen.</summary>
    public static int NextKind(BackupJob j, List<JobBackup> backups, out JobBackup? parent)
    {
        parent = null;
        // Method 0, or no usable backups, always gives a full backup and no parent.
        if (j.Method == 0 || backups.Count == 0) return 1;
        int lastChain = backups[backups.Count - 1].Chain;
        var chainList = backups.FindAll(b => b.Chain == lastChain);
        // Example: FullEvery 7 with a chain of one full and six incrementals starts a new full.
        if (chainList.Count >= j.FullEvery) return 1;
        // Incremental (method 1) builds on the newest chain member; differential builds on
        // chainList[0], the chain's full, since orphans before a full were already removed.
        parent = j.Method == 1 ? chainList[chainList.Count - 1] : chainList[0];
        return j.Method == 1 ? 3 : 2;
    }

    /// <summary>Geschätzte Größe der Vollsicherung aus der belegten Nutzdatenmenge.</summary>
    public static long EstimateFull(DiskInfo d)
    {
        long used = 0;
        foreach (var p in d.Partitions)
        {
            // Container partitions are skipped. Otherwise used space (total minus free, clamped at
            // 0) is counted when a volume size is known, else the whole partition length.
            if (p.IsContainer) continue;
            used += p.Volume != null && p.Volume.TotalBytes > 0
                ? Math.Max(0, p.Volume.TotalBytes - p.Volume.FreeBytes) : p.Length;
        }
        // Integer arithmetic: 100 GB used becomes an estimate of 70 GB.
        return used / 10 * 7; // geschätzt wird die komprimierte Sicherung, etwa 70 %
    }

    /// <summary>Erwartete Größe der nächsten Sicherung anhand der zuletzt erzeugten gleichen Art.</summary>
    public static long EstimateNext(DiskInfo disk, List<JobBackup> backups, int kind, out string how)
    {
        var last = backups.FindLast(b => b.Kind == 1);
        if (kind == 1)
        {
            // Next full is estimated as the last full plus 10 %, via /10*11.
            if (last != null && last.Image.Size > 0) { how = "wie die letzte Vollsicherung"; return last.Image.Size / 10 * 11; }
            how = "aus der Belegung der Platte"; return EstimateFull(disk);
        }
        long max = 0; int n = 0;
        // Takes the largest of up to three most recent backups of the same kind plus 50 %.
        // Example: 2, 4 and 3 GB gives 6 GB.
        for (int i = backups.Count - 1; i >= 0 && n < 3; i--)
            if (backups[i].Kind == kind) { max = Math.Max(max, backups[i].Image.Size); n++; }
        if (n > 0) { how = "nach den letzten " + (kind == 2 ? "differentiellen" : "inkrementellen") + " Sicherungen"; return max / 2 * 3; }
        how = "angenommen: etwa 10 % der Vollsicherung";
        // Without history of this kind the estimate is a tenth of the last full, or of the
        // estimated full.
        return (last != null && last.Image.Size > 0 ? last.Image.Size : EstimateFull(disk)) / 10;
    }

    static void CheckQuota(BackupJob j, DiskInfo disk, List<JobBackup> backups, int kind, Engine e)
    {
        var how = RefreshQuota(j, disk, backups, kind);
        // An empty QuotaInfo means the server delivered no quota.
        if (j.QuotaInfo.Length == 0) e.Log("Bucket-Quota: vom Server nicht abfragbar – keine Prüfung."); else e.Log("Bucket-Quota: " + j.QuotaInfo + ".");
        if (j.QuotaWarning.Length > 0) e.Log("WARNUNG: " + j.QuotaWarning + " (Schätzung " + how + ")");
    }

    /// <summary>Bucket-Quota abfragen und Warnung aus der erwarteten Sicherungsgröße berechnen.</summary>
    public static string RefreshQuota(BackupJob j, DiskInfo disk, List<JobBackup> backups, int kind)
    {
        var how = "";
        // Non-S3 jobs get no quota, which clears QuotaInfo below.
        var q = j.ToS3 ? new S3Client(j.Connection).GetQuota() : null;
        // This early return also skips QuotaChecked and the hook, and leaves how empty.
        if (q == null && j.ToS3 && j.QuotaInfo.Length > 0) return how; // Anbieter kann das Quota nicht liefern: alte Anzeige stehen lassen
        j.QuotaInfo = q == null ? "" : q.Describe() + " (" + q.Source + ")";
        j.QuotaWarning = "";
        if (q != null)
        {
            var need = EstimateNext(disk, backups, kind, out how);
            j.QuotaWarning = QuotaProblem(q, need, j.S3Bucket) ?? "";
        }
        // The timestamp and the hook fire only when the quota info was actually rewritten.
        j.QuotaChecked = DateTime.Now;
        QuotaChecked(j);
        return how;
    }

    public static void RefreshQuota(BackupJob j)
    {
        j.ApplyTarget();
        // Only S3 disk jobs are refreshed this way. FindDisk can throw here when the source disk
        // is gone.
        if (!j.ToS3 || j.IsVm || j.IsFiles) return;
        var disk = FindDisk(j, Disks.EnumerateDisks());
        var backups = ListBackups(j);
        RefreshQuota(j, disk, backups, NextKind(j, backups, out var _));
    }

    public static string? QuotaProblem(S3Quota q, long need, string bucket)
    {
        // No warning without a positive limit, with an unknown free value (negative) or when the
        // estimate fits. Example: 50 GB free and 70 GB needed yields the message.
        if (q == null || q.Limit <= 0 || q.Free < 0 || need <= q.Free) return null;
        return "Die Sicherung (ca. " + Util.Size(need) + ") passt voraussichtlich nicht mehr in das Quota des Buckets „" + bucket + "“ – frei sind "
            + Util.Size(q.Free) + " von " + Util.Size(q.Limit) + ". Bitte das Quota erhöhen oder weniger Ketten aufbewahren.";
    }

    /// <summary>
    /// Copies the disk, VSS, verify and comment settings, leaves out ParentPath and takes the
    /// password from the job again.
    /// </summary>
    static BackupOptions CloneFull(BackupOptions o, BackupJob j, string path) => new()
    {
        DiskNumber = o.DiskNumber, ImagePath = path, UseVss = o.UseVss, VerifyAfter = o.VerifyAfter,
        Comment = o.Comment,
        ImagePassword = j.Encrypt ? j.Password : null,
        Kind = 1
    };

    /// <summary>Ketten löschen, die über die Zahl der aufzubewahrenden Ketten hinausgehen.</summary>
    public static void Cleanup(BackupJob j, Engine e)
    {
        var backups = ListBackups(j);
        if (backups.Count == 0) return;
        int lastChain = backups[backups.Count - 1].Chain;
        int deleted = 0;
        foreach (var b in backups)
            if (b.Chain <= lastChain - j.KeepChains)
            {
                // A failed delete is logged and the remaining images are still tried.
                try { ImageStore.Delete(b.Image.Path); deleted++; }
                catch (Exception ex) { e.Log("Aufräumen: " + b.Image.Name + " ließ sich nicht löschen: " + ex.Message); }
            }
        if (deleted > 0) e.Log("Aufbewahrung: " + deleted + " ältere Sicherung(en) gelöscht, " + j.KeepChains + " Kette(n) bleiben erhalten." + LockCleanupNote(j));
    }

    /// <summary>Lebenszyklus-Hinweis für Object Lock: gesperrte Versionen lässt DeleteObject stehen und legt
    /// nur eine Löschmarkierung auf – ohne Lebenszyklus-Regel am Bucket bleibt der Speicherverbrauch dauerhaft erhalten.</summary>
    static string LockCleanupNote(BackupJob j)
        => j.ToS3 && j.S3LockDays > 0
            ? " Wegen Object Lock bleiben die Daten bis zum Ende ihrer Sperrfrist als ältere Version im Bucket; eine Lebenszyklus-Regel des Buckets („ältere Versionen nach N Tagen löschen“) räumt sie danach auf."
            : "";

    /// <summary>
    /// Called with the job after each completed quota refresh; the default does nothing.
    /// </summary>
    public static Action<BackupJob> QuotaChecked = _ => { };
}
