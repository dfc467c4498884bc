namespace DiskSnap;

/// <summary>
/// Dateisicherung: einzelne Dateien und Ordner statt Sektoren. Die Dateien werden als Quelle (FolderSource) über
/// denselben Backup-Ablauf wie Festplatten geschrieben; eine Vorgänger-Sicherung liefert die Blöcke unveränderter
/// Dateien.
/// </summary>
internal static class FileBackupRunner
{
    // Meldung, wenn die Dateien nicht mehr in die Vorgänger-Sicherung passen
    public const string NeedFull = "Die Dateien passen nicht mehr in die Kette der Vorgänger-Sicherung – eine Vollsicherung ist nötig.";
    /// <summary>Führt eine Dateisicherung aus und liefert die Zahl der nicht lesbaren Dateien.</summary>
    public static int Run(Engine e, FileBackupSpec spec, BackupOptions o)
    {
        IDiskSource prev = null;
        try
        {
            FileArchive prevArchive = null;
            long prevSize = 0;
            // A previous backup is opened only when o.Kind is above 1 and a parent path is given.
            // Otherwise planning sizes a fresh container.
            if (o.Kind > 1 && !String.IsNullOrEmpty(o.ParentPath))
            {
                prev = VirtualDisks.Open(o.ParentPath);
                // der Katalog der Vorgänger-Sicherung wird für unveränderte Dateien übernommen; ist sie keine
                // Dateisicherung, wird das als solches gemeldet
                prevArchive = new FileArchive(prev.Read);
                // Load's InvalidDataException is replaced by a message saying a full backup is
                // needed.
                try { prevArchive.Load(); }
                catch (InvalidDataException) { throw new InvalidDataException("Die Vorgänger-Sicherung ist keine Dateisicherung – eine Vollsicherung ist nötig."); }
                // The previous container's size becomes the size of this backup (see
                // FolderSource.Build).
                prevSize = prev.Size;
            }
            e.Log("Sammle Dateien: " + spec.Describe() + (spec.Excludes.Trim().Length > 0 ? " (ohne " + spec.Excludes.Trim() + ")" : "") + " …");
            using (var source = FolderSource.Plan(spec, prevArchive, prevSize, e.Log))
            {
                // Checked before Backup, so nothing is written when the files no longer fit.
                if (!source.Fits) throw new InvalidDataException(NeedFull);
                if (source.FileCount == 0) e.Log("WARNUNG: Keine Dateien gefunden – die Sicherung enthält nur die Ordnerstruktur.");
                o.Source = source;                    // the file set replaces the disk: everything below works as for a disk
                o.SourceTitle = "Dateien: " + spec.Describe();
                o.UsedOnly = true;
                o.UseVss = false;                     // the file source creates its own snapshots
                o.ExcludeSwap = false;
                var dirsAndFiles = new List<string>();
                // '|' separates entries and '\n' ends the metadata line, so both are replaced
                // inside each path to keep ExtraMeta splittable.
                foreach (var p in spec.Sources) dirsAndFiles.Add(p.Replace("|", "/").Replace("\n", " "));
                o.ExtraMeta = "files=" + string.Join("|", dirsAndFiles.ToArray()) + "\n";
                e.Backup(o);
                if (source.Failed > 0) e.Log("WARNUNG: " + source.Failed + " Datei(en) waren nicht lesbar und sind in der Sicherung leer (siehe oben).");
                return source.Failed;
            }
        }
        finally { if (prev != null) prev.Dispose(); }
    }

    /// <summary>Opens an existing file backup for listing and restore of single files.</summary>
    public static FileArchive Open(string imagePath, out IDiskSource src)
    {
        src = VirtualDisks.Open(imagePath);
        // On failure the source is disposed and src is set to null before rethrowing.
        try { var a = new FileArchive(src.Read); a.Load(); return a; }
        catch { src.Dispose(); src = null; throw; }
    }
}

/// <summary>
/// Einzeldateien aus einer Dateisicherung zurückspielen – an den ursprünglichen Ort (mit den Änderungsdaten und
/// Attributen der Sicherung) oder in einen beliebigen Zielordner.
/// </summary>
internal static class FileRestore
{
    public static void Run(FileArchive a, List<FsEntry> items, string targetRoot, bool overwrite, Engine en)
    {
        en.StartClock();
        // Null items means everything under the root.
        if (items == null) items = new List<FsEntry>(a.Root.Children);
        long total = 0; int files = 0;
        foreach (var e in items) Measure(a, e, ref total, ref files);
        en.Log("Stelle " + files.ToString("N0") + " Dateien (" + Util.Size(total) + ") wieder her "
            + (targetRoot == null ? "an den ursprünglichen Ort" : "nach " + targetRoot)
            + (overwrite ? " – vorhandene Dateien werden überschrieben." : " – vorhandene Dateien bleiben unverändert."));
        var rel = new Dictionary<long, string>();
        // Maps each entry Id to its backslash-joined path relative to the root, built once over
        // the whole tree.
        Index(a.Root, "", rel);
        // Restoring to the original place is refused when the backup's path style does not match
        // the running system. A target folder works either way.
        if (targetRoot == null)           // an den ursprünglichen Ort nur auf derselben Art von System
            foreach (var e in items)
                if (FileArchive.IsLinuxPath(rel[e.Id]) == Util.IsWindows)
                    throw new IOException("Diese Sicherung stammt " + (Util.IsWindows ? "von einem NAS bzw. Linux" : "von Windows") + " – an den ursprünglichen Ort geht hier nicht. Bitte einen Zielordner wählen.");
        long done = 0; int ok = 0, kept = 0, bad = 0;
        foreach (var e in items)
        {
            Restore(a, e, rel, targetRoot, overwrite, en, ref done, total, ref ok, ref kept, ref bad);
        }
        en.Report("Wiederherstellen abgeschlossen", total, total, 0, true);
        en.Log(ok.ToString("N0") + " Dateien wiederhergestellt"
            + (kept > 0 ? ", " + kept.ToString("N0") + " vorhandene nicht überschrieben" : "")
            + (bad > 0 ? ", " + bad + " fehlgeschlagen (siehe oben)" : "") + ".");
        // Thrown only after every item was attempted, so one failure does not stop the rest.
        if (bad > 0) throw new IOException(bad + " Datei(en) ließen sich nicht wiederherstellen (siehe Protokoll).");
    }

    private static void Index(FsEntry d, string path, Dictionary<long, string> rel)
    {
        if (d.Children == null) return;
        foreach (var e in d.Children)
        {
            string p = path.Length == 0 ? e.Name : path + "\\" + e.Name;
            rel[e.Id] = p;
            Index(e, p, rel);
        }
    }

    private static void Measure(FileArchive a, FsEntry e, ref long total, ref int files)
    {
        if (!e.IsDir) { total += e.Size; files++; return; }
        foreach (var c in a.Children(e)) Measure(a, c, ref total, ref files);
    }

    private static string Target(string relPath, string root)
    {
        if (!Util.IsWindows)
            return root != null ? Within(root, Path.Combine(root, relPath.Replace('\\', '/').Replace('＼', '\\'))) : FileArchive.OriginalPath(relPath);
        string full = root == null ? FileArchive.OriginalPath(relPath) : Within(root, Path.Combine(root, WindowsName(relPath)));
        // Paths of 240 chars or more get the \\?\ prefix to get past the 260-char limit.
        // \\server\share\x becomes \\?\UNC\server\share\x.
        if (full.Length < 240 || full.StartsWith(@"\\?\")) return full;
        return full.StartsWith(@"\\") ? @"\\?\UNC\" + full.Substring(2) : @"\\?\" + full;   // lange Pfade
    }

    /// <summary>Liefert den Pfad unverändert, wenn er im Zielordner liegt, sonst eine IOException.</summary>
    private static string Within(string root, string full)
    {
        // GetFullPath resolves ".." first. With root C:\R, "..\x" resolves to C:\x and is
        // rejected. The trailing separator on prefix keeps C:\Rx from passing as inside C:\R. An
        // empty root means the current folder.
        string bas = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Length == 0 ? "." : root));
        string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(full));
        var cmp = Util.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string prefix = Path.EndsInDirectorySeparator(bas) ? bas : bas + Path.DirectorySeparatorChar;
        if (!string.Equals(path, bas, cmp) && !path.StartsWith(prefix, cmp))
            throw new IOException("„" + full + "“ liegt außerhalb des Zielordners.");
        return full;
    }

    /// <summary>Ersetzt unter Windows unzulässige Zeichen sowie abschließende Punkte und Leerzeichen in jedem
    /// Pfadteil durch '_'.</summary>
    private static string WindowsName(string relPath)
    {
        var segments = relPath.Split('\\');
        for (int i = 0; i < segments.Length; i++)
        {
            var chars = new System.Text.StringBuilder(segments[i]);
            for (int j = 0; j < chars.Length; j++)
                if (chars[j] < 0x20 || "<>:\"/|?*".IndexOf(chars[j]) >= 0) chars[j] = '_';
            if (chars.Length > 0 && (chars[chars.Length - 1] == '.' || chars[chars.Length - 1] == ' '))
                chars[chars.Length - 1] = '_';   // würde von Win32 sonst abgeschnitten
            segments[i] = chars.ToString();
        }
        return string.Join("\\", segments);
    }

    private static void Restore(FileArchive a, FsEntry e, Dictionary<long, string> rel, string root,
        bool overwrite, Engine en, ref long done, long total, ref int ok, ref int kept, ref int bad)
    {
        en.CheckCancel();
        string target;
        try { target = Target(rel[e.Id], root); }
        catch (Exception x) { en.Log("Fehler bei " + rel[e.Id] + ": " + x.Message); bad++; if (!e.IsDir) done += e.Size; return; }
        if (e.IsDir)
        {
            try { Directory.CreateDirectory(target); } catch (Exception x) { en.Log("Fehler bei " + target + ": " + x.Message); bad++; return; }
            foreach (var ch in a.Children(e)) Restore(a, ch, rel, root, overwrite, en, ref done, total, ref ok, ref kept, ref bad);
            return;
        }
        if (!overwrite && File.Exists(target))
        {
            kept++; done += e.Size;                  // das zaehlt auch ohne zu schreiben: die Uhr und die %-Anzeige sollen laufen
            return;
        }
        long start = done, local = 0;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // FileMode.Create on a read-only file would fail, so the existing file's attributes
            // are reset first.
            if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);   // Übergeschriebene schreibgeschützt
            using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                a.CopyFile(e, fs, delegate(long n) { local += n; en.Report("Stelle Dateien wieder her", start + local, total, 0, false); }, delegate { return en.CancelRequested; });
            // Times are set after the stream is closed, because writing would change the
            // last-write time.
            if (e.Modified != DateTime.MinValue) File.SetLastWriteTime(target, e.Modified);
            if (Util.IsWindows)                        // Anlegedatum und Attribute nur unter Windows
            {
                if (e.CreatedTime != DateTime.MinValue) File.SetCreationTime(target, e.CreatedTime);
                // 0x27 = 0x01 | 0x02 | 0x04 | 0x20. Applied after content and times.
                uint attr = e.Attributes & 0x27u;      // schreibgeschützt, versteckt, System, Archiv
                if (attr != 0) File.SetAttributes(target, (FileAttributes)attr);
            }
            ok++;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception x) { en.Log("Fehler bei " + target + ": " + x.Message); bad++; }
        // Progress jumps to the entry's full size whatever was copied, so partial copies do not
        // skew the total.
        done = start + e.Size;
    }
}
