/*
 * Opens a backup image for browsing and serves its volumes' listings, ZIP downloads and restores
 * into a folder. Open builds the volume list once, and Fs opens each file system on first use and
 * caches it. Children records every entry it returns by id and by parent, which Entry and PathOf
 * then look up. The dictionaries and nextId are only touched under the lock on fss. Ansichten
 * keeps views by random id and closes idle ones whenever a new one is added.
 */
using System.IO.Compression;

namespace DiskSnap.Server;

/// <summary>
/// Eine zum Durchsehen geöffnete Sicherung: ihre Volumes, deren Dateisysteme und die Einträge, die die Oberfläche
/// bekommen hat – jeder mit einer Nummer, die in seinem Volume eindeutig ist (ext, XFS und Btrfs liefern keine).
/// </summary>
internal sealed class Ansicht : IDisposable
{
    public string Id = "", Title;
    public RandomImage Image;
    public List<BrowseTarget> Volumes = new List<BrowseTarget>();
    public int Busy;
    public DateTime Used = DateTime.Now;
    readonly string password;
    readonly Dictionary<int, IFileSystem> fss = new Dictionary<int, IFileSystem>();
    readonly Dictionary<int, Dictionary<long, FsEntry>> byId = new Dictionary<int, Dictionary<long, FsEntry>>();
    /// <summary>
    /// Keyed by reference, so each entry object maps to the directory it was listed under,
    /// regardless of its own equality.
    /// </summary>
    readonly Dictionary<FsEntry, FsEntry> parentOf = new Dictionary<FsEntry, FsEntry>(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Shared across all volumes; ids start at 1, so they never collide with -1 for the root.
    /// </summary>
    long nextId;

    Ansicht(string title, string password) { Title = title; this.password = password ?? ""; }

    public static Ansicht Open(string path, string title, string password)
    {
        var h = ImageStore.ReadHeader(path);
        // A password is needed only when no stored key already opens the image. An empty password
        // and a wrong one produce different messages, both as PasswordNeeded.
        if (h.Encrypted && ImageKeys.Find(path, h) == null)
        {
            if (string.IsNullOrEmpty(password)) throw new PasswordNeeded("Die Sicherung ist verschlüsselt – bitte das Passwort eingeben.");
            if (!ImageKeys.UnlockChain(path, password)) throw new PasswordNeeded("Das Passwort passt nicht zu dieser Sicherung.");
        }
        var v = new Ansicht(title, password) { Image = new RandomImage(path, null) };
        try
        {
            ReadFn read = v.Image.ReadDisk;
            long size = v.Image.Header.DiskSize;
            if (v.Image.Header.IsFileBackup)
                v.Volumes.Add(new BrowseTarget { Label = v.Image.Header.FileSources, Fs = "Dateisicherung", Read = read, Length = size });
            else
            {
                var disk = VirtualDisks.Describe(new ImageDiskSource(v.Image), title);
                var parts = disk.Partitions.FindAll(p => !p.IsContainer);
                // Without non-container partitions, the whole disk is searched for file systems.
                if (parts.Count == 0) v.Volumes.AddRange(FileSystems.Targets(read, size, "Datenträger", 0));
                for (int i = 0; i < parts.Count; i++)
                {
                    // Declared per iteration so each lambda adds its own partition's offset to
                    // every read.
                    long start = parts[i].Offset;
                    v.Volumes.AddRange(FileSystems.Targets((o, b, off, n) => read(start + o, b, off, n), parts[i].Length,
                        FileSystems.PartitionName(parts[i], i), 0));
                }
            }
            return v;
        }
        catch { v.Dispose(); throw; }
    }

    public IFileSystem Fs(int vol)
    {
        lock (fss)
        {
            if (fss.TryGetValue(vol, out var fs)) return fs;
            if (vol < 0 || vol >= Volumes.Count) throw new KeyNotFoundException("Volume nicht gefunden.");
            var t = Volumes[vol];
            ReadFn read = t.Read;
            if (t.Locked != null)
            {
                // An already unlocked LUKS volume is read directly; otherwise the view's password
                // is tried, and an empty password fails without trying.
                if (!t.Locked.Unlocked && (password.Length == 0 || !t.Locked.Unlock(password)))
                    throw new PasswordNeeded("Das Volume ist mit LUKS verschlüsselt und lässt sich mit diesem Passwort nicht öffnen.");
                read = t.Locked.ReadPlain;
            }
            fs = FileSystems.Open(read, _ => { }, () => false);
            fss[vol] = fs;
            byId[vol] = new Dictionary<long, FsEntry>();
            if (fs.Root.Ext) fs.Root.Id = -1;
            // The root is reachable both as -1 and under its own id; ext roots are given -1, so
            // both keys coincide.
            byId[vol][-1] = byId[vol][fs.Root.Id] = fs.Root;
            return fs;
        }
    }

    /// <summary>-1 ist der oberste Eintrag; sonst ein Eintrag, den Children schon ausgegeben hat.</summary>
    public FsEntry Entry(int vol, long id)
    {
        var fs = Fs(vol);
        // -1 resolves straight to the root; other ids exist only once Children has listed that
        // entry.
        lock (fss)
            return id == -1 ? fs.Root : byId[vol].TryGetValue(id, out var e) ? e : throw new KeyNotFoundException("Eintrag nicht gefunden.");
    }

    public List<FsEntry> Children(int vol, FsEntry dir)
    {
        var list = Fs(vol).Children(dir);
        lock (fss)
            foreach (var e in list)
            {
                // Ext entries carry no usable id, so each new entry object gets the next number,
                // while one already in parentOf keeps its number when listed again. Other entries
                // keep the id their file system gave them.
                if (e.Ext && !parentOf.ContainsKey(e)) e.Id = ++nextId;
                parentOf[e] = dir;
                byId[vol][e.Id] = e;
            }
        return list;
    }

    /// <summary>Die Einträge vom obersten bis zu e.</summary>
    public List<FsEntry> PathOf(int vol, FsEntry e)
    {
        var path = new List<FsEntry>();
        lock (fss)
            for (var x = e; x != null; x = parentOf.TryGetValue(x, out var p) ? p : null) path.Insert(0, x);
        return path;
    }

    /// <summary>Schreibt den Ordner als ZIP – auch in einen Strom, der nicht springen kann.</summary>
    public void Zip(int vol, FsEntry dir, Stream output, Func<bool> cancelled)
    {
        var fs = Fs(vol);
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        void Add(FsEntry d, string prefix)
        {
            foreach (var e in Children(vol, d))
            {
                if (cancelled()) throw new OperationCanceledException();
                string name = prefix + e.Name.Replace('＼', '\\');
                if (e.IsDir) { zip.CreateEntry(name + "/"); Add(e, name + "/"); continue; }
                // Files with a Problem are left out silently; CopyTo logs them instead.
                if (e.Problem != null) continue;
                var z = zip.CreateEntry(name, CompressionLevel.Fastest);
                // ZIP timestamps only hold the years 1980 to 2107; outside that range,
                // LastWriteTime is left unset.
                if (e.Modified.Year >= 1980 && e.Modified.Year < 2108) z.LastWriteTime = e.Modified;
                using var s = z.Open();
                fs.CopyFile(e, s, null, cancelled);
            }
        }
        Add(dir, "");
    }

    /// <summary>Spielt Einträge eines Volumes (keine Dateisicherung) in einen Ordner zurück, mit Fortschritt und Protokoll.</summary>
    public void CopyTo(int vol, List<FsEntry> items, string folder, bool overwrite, Engine en)
    {
        var fs = Fs(vol);
        en.StartClock();
        long total = 0, done = 0;
        int ok = 0, kept = 0, bad = 0;
        // Walks the whole tree once up front to know the byte total for progress.
        void Sum(FsEntry e) { if (e.IsDir) foreach (var c in Children(vol, e)) Sum(c); else total += e.Size; }
        foreach (var e in items) Sum(e);
        en.Log("Stelle " + items.Count + " Einträge (" + Util.Size(total) + ") nach " + folder + " wieder her"
            + (overwrite ? " – vorhandene Dateien werden überschrieben." : " – vorhandene Dateien bleiben unverändert."));
        void Copy(FsEntry e, string dir)
        {
            en.CheckCancel();
            string name = e.Name.Replace('＼', '\\');
            // Names that are empty, "." or "..", or that contain a slash cannot serve as a single
            // path segment, so they are skipped and counted as errors.
            if (name.Length == 0 || name == "." || name == ".." || name.Contains('/')) { en.Log("Übersprungen: ungültiger Name „" + name + "“."); bad++; return; }
            string target = Path.Combine(dir, name);
            // A failure of one entry is logged and counted, and the copy goes on with the rest;
            // only cancellation escapes.
            try
            {
                if (e.IsDir)
                {
                    Directory.CreateDirectory(target);
                    foreach (var c in Children(vol, e)) Copy(c, target);
                    return;
                }
                if (e.Problem != null) { en.Log("Nicht wiederherstellbar: " + target + " (" + e.Problem + ")."); bad++; done += e.Size; return; }
                if (File.Exists(target) && !overwrite) { kept++; done += e.Size; return; }
                long start = done;
                using (var s = new FileStream(target, FileMode.Create, FileAccess.Write))
                    fs.CopyFile(e, s, n => { done += n; en.Report("Stelle Dateien wieder her", done, total, 0, false); }, () => en.CancelRequested);
                // Sets done to exactly the file size added, so progress stays right whatever the
                // callback summed.
                done = start + e.Size;
                if (e.Modified != DateTime.MinValue) File.SetLastWriteTime(target, e.Modified);
                ok++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception x) { en.Log("Fehler bei " + target + ": " + x.Message); bad++; }
        }
        Directory.CreateDirectory(folder);
        foreach (var e in items) Copy(e, folder);
        en.Report("Wiederherstellen abgeschlossen", total, total, 0, true);
        en.Log(ok + " Dateien wiederhergestellt" + (kept > 0 ? ", " + kept + " vorhandene unverändert" : "") + (bad > 0 ? ", " + bad + " mit Fehlern" : "") + ".");
        // Errors are raised only after every entry was tried, as one IOException carrying the
        // count.
        if (bad > 0) throw new IOException(bad + " Einträge ließen sich nicht wiederherstellen (siehe Protokoll).");
    }

    public void Dispose() { Image?.Dispose(); Image = null; }
}

/// <summary>Die geöffneten Ansichten; was eine halbe Stunde weder benutzt noch beschäftigt war, wird geschlossen.</summary>
internal static class Ansichten
{
    static readonly Dictionary<string, Ansicht> open = new Dictionary<string, Ansicht>();
    static readonly TimeSpan Idle = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Idle views are closed only here, when a new view is added, and only if they are not busy and
    /// have been unused for over 30 minutes.
    /// </summary>
    public static Ansicht Add(Ansicht v)
    {
        lock (open)
        {
            foreach (var old in new List<Ansicht>(open.Values))
                if (old.Busy == 0 && DateTime.Now - old.Used > Idle) { open.Remove(old.Id); old.Dispose(); }
            v.Id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
            open[v.Id] = v;
            return v;
        }
    }

    public static Ansicht Get(string id)
    {
        lock (open)
        {
            if (id == null || !open.TryGetValue(id, out var v)) throw new KeyNotFoundException("Die Sicherung ist nicht mehr geöffnet – bitte erneut öffnen.");
            // Each lookup refreshes Used, which keeps the view from being closed as idle.
            v.Used = DateTime.Now;
            return v;
        }
    }
}
