/*
 * Runs the service's background work. Schedules are loaded and saved through JobStore under
 * jobLock, and runs live in a capped in-memory list that is also its own lock. StartLauf allows
 * only one running Lauf at a time and runs its work on a thread of its own. RunJob wraps StartLauf
 * for a schedule and writes the outcome back, and the scheduler thread starts due schedules
 * through RunJob once a minute. Each Lauf keeps its log lines in memory and in its own file.
 */
namespace DiskSnap.Server;

/// <summary>
/// Der Dienst hinter der Weboberfläche: Zeitpläne (über JobStore, unter einer Sperre), die Vorgänge – immer nur
/// einer zur Zeit, jeder in einem eigenen Thread mit eigenem Protokoll – und der Planer, der fällige Zeitpläne startet.
/// </summary>
internal static class Dienst
{
    /// <summary>
    /// Serializes every load-and-save of the schedule file, so a read never sees a half-applied
    /// update and two updates cannot overwrite each other.
    /// </summary>
    static readonly object jobLock = new object();
    static readonly List<Lauf> runs = new List<Lauf>();     // älteste zuerst

    public static string LogDir => Path.Combine(Util.ConfigDir, "protokolle");

    // ---------------------------------------------------------------- Zeitpläne

    public static List<BackupJob> Jobs() { lock (jobLock) return JobStore.Load(); }

    /// <summary>
    /// Loads a fresh copy on each call, so changes to the returned object are not saved; use
    /// UpdateJob for that.
    /// </summary>
    public static BackupJob Job(string id)
        => Jobs().Find(j => j.Id == id) ?? throw new KeyNotFoundException("Zeitplan nicht gefunden.");

    /// <summary>
    /// Load, change and save happen inside one lock. If change throws, Save is skipped and the file
    /// stays as it was.
    /// </summary>
    public static void UpdateJobs(Action<List<BackupJob>> change)
    {
        lock (jobLock)
        {
            var all = JobStore.Load();
            change(all);
            JobStore.Save(all);
        }
    }

    public static void UpdateJob(string id, Action<BackupJob> change)
        => UpdateJobs(all => change(all.Find(j => j.Id == id) ?? throw new KeyNotFoundException("Zeitplan nicht gefunden.")));

    // ---------------------------------------------------------------- Vorgänge

    /// <summary>Der zuletzt gestartete Vorgang (laufend oder beendet), null vor dem ersten.</summary>
    public static Lauf Current { get { lock (runs) return runs.Count > 0 ? runs[runs.Count - 1] : null; } }

    public static Lauf Find(string id) { lock (runs) return runs.Find(l => l.Id == id); }

    public static List<Lauf> RecentRuns() { lock (runs) { var r = new List<Lauf>(runs); r.Reverse(); return r; } }

    public static bool Cancel()
    {
        var l = Current;
        if (l == null || !l.Running) return false;
        l.E.Cancel();
        l.E.Log("Abbruch angefordert …");
        return true;
    }

    /// <summary>Startet work im Hintergrund; end läuft danach mit dem Fehler (oder null) und ob abgebrochen wurde.</summary>
    public static Lauf StartLauf(string kind, string title, string jobId, string firstLine, Func<Engine, string> work, Action<Lauf, Exception, bool> end)
    {
        Lauf l;
        lock (runs)
        {
            // Current takes the same lock again. Monitor locks are reentrant, so the running check
            // and the Add happen as one step and two callers cannot both start a run.
            var cur = Current;
            if (cur != null && cur.Running) throw new InvalidOperationException("Es läuft schon ein Vorgang („" + cur.Title + "“) – bitte warten, bis er fertig ist.");
            l = new Lauf(kind, title, jobId);
            runs.Add(l);
            // When a 51st entry arrives, the oldest is removed, so the 50 most recent runs are
            // kept and Find returns null for older ids.
            if (runs.Count > 50) runs.RemoveAt(0);
        }
        l.E.Log(firstLine);
        var t = new Thread(() =>
        {
            // S3Client's hooks are static, so each run points them at its own engine; StartLauf
            // lets only one run's work execute at a time.
            S3Client.Log = l.E.Log;
            S3Client.Cancelled = () => l.E.CancelRequested;
            Exception err = null;
            string result = null;
            try { result = work(l.E); }
            catch (Exception ex) { err = ex; }
            // A failure counts as cancelled if it is an OperationCanceledException or any
            // exception after a cancel request. Work that ends without error after a request is
            // reported as succeeded.
            bool cancelled = err != null && (err is OperationCanceledException || l.E.CancelRequested);
            l.Finish(result, err, cancelled);
            // end runs after Finish, so the run already shows as finished while end is still
            // working. An exception from end is only logged and leaves the run's result unchanged.
            try { end?.Invoke(l, err, cancelled); }
            catch (Exception ex) { l.E.Log("Fehler beim Abschluss: " + ex.Message); }
        }) { IsBackground = true, Name = "Vorgang " + l.Id };
        t.Start();
        return l;
    }

    /// <summary>Startet einen Zeitplan über JobRunner.Run und trägt Start, Ergebnis und Quota in ihn ein.</summary>
    public static Lauf RunJob(string id, string verb)
    {
        var job = Job(id);
        var l = StartLauf("Zeitplan", job.Name, id, verb + " Zeitplan „" + job.Name + "“ …", e => JobRunner.Run(job, e),
            delegate (Lauf run, Exception err, bool cancelled)
            {
                UpdateJob(id, j =>
                {
                    j.RecordResult(err, cancelled, run.Result);
                    // UpdateJob works on a freshly loaded copy, so the quota fields are copied
                    // over from the job object handed to JobRunner.Run; otherwise they would be
                    // lost.
                    j.QuotaInfo = job.QuotaInfo; j.QuotaWarning = job.QuotaWarning; j.QuotaChecked = job.QuotaChecked;
                });
                OverviewSettings.Load();
                // Jobs() is read after the update above, so the report already contains this run's
                // result.
                if (OverviewSettings.Report && OverviewSettings.Target != null) StatusReport.Write(OverviewSettings.Target, Jobs());
            });
        UpdateJob(id, j => j.LastRun = l.Start);
        return l;
    }

    // ---------------------------------------------------------------- Planer

    /// <summary>Prüft etwa einmal pro Minute, ob ein Zeitplan fällig ist (oder nach einem Netzwerkfehler erneut).</summary>
    public static void StartScheduler()
    {
        new Thread(() =>
        {
            while (true)
            {
                // Sleeps before the first check, so nothing starts during the scheduler's first
                // minute.
                Thread.Sleep(TimeSpan.FromMinutes(1));
                // Any error, such as StartLauf refusing because a manual run began in between, is
                // printed and the loop continues.
                try
                {
                    var cur = Current;
                    if (cur != null && cur.Running) continue;
                    var now = DateTime.Now;
                    // Only the first due schedule in list order is started per pass.
                    var due = Jobs().Find(j => j.IsDue(now) || j.RetryDue(now));
                    if (due != null) RunJob(due.Id, due.RetryDue(now) ? "Neuer Versuch:" : "Geplanter Start:");
                }
                catch (Exception ex) { Console.WriteLine("Planer: " + ex.Message); }
            }
        }) { IsBackground = true, Name = "Planer" }.Start();
    }
}

/// <summary>Ein Vorgang: Sicherung eines Zeitplans oder Wiederherstellung, mit Protokollzeilen und Protokolldatei.</summary>
internal sealed class Lauf
{
    /// <summary>
    /// Shared by all runs and incremented atomically, so two runs started in the same second still
    /// get different Ids.
    /// </summary>
    static int counter;
    readonly List<string> lines = new List<string>();

    public readonly string Id, Title, Kind, JobId, LogFile;
    public readonly DateTime Start = DateTime.Now;
    public DateTime End = DateTime.MinValue;
    public volatile bool Running = true;
    public bool Ok, Cancelled;
    public string Result = "";
    public readonly Engine E = new Engine();

    public Lauf(string kind, string title, string jobId)
    {
        Kind = kind; Title = title; JobId = jobId;
        Id = Start.ToString("yyyyMMddHHmmss") + "-" + Interlocked.Increment(ref counter);
        Directory.CreateDirectory(Dienst.LogDir);
        string stem = Path.Combine(Dienst.LogDir, Start.ToString("yyyy-MM-dd_HHmmss") + "_" + FileSystems.SafeName(title));
        LogFile = stem + ".txt";
        // Example: a second run with the same title in the same second gets stem_2.txt, and a
        // third gets stem_3.txt.
        for (int n = 2; File.Exists(LogFile); n++) LogFile = stem + "_" + n + ".txt";    // eigene Datei je Vorgang
        E.Logged += Add;
    }

    public Engine.ProgressInfo Progress => E.Progress;

    void Add(string line)
    {
        string s = DateTime.Now.ToString("HH:mm:ss") + "  " + line;
        lock (lines)
        {
            lines.Add(s);
            // The file write happens under the same lock, so lines reach the file in the same
            // order as in memory. A failed write is ignored and the line still stays in memory.
            try { File.AppendAllText(LogFile, s + "\n"); } catch { }
        }
    }

    /// <summary>Die Zeilen ab Nummer from (0 = von Anfang an).</summary>
    public List<string> Lines(int from)
    {
        // A negative from counts as 0. Example: with 10 lines, from 7 returns the last 3, and from
        // 10 or more returns an empty list, so a poller can pass the count it has already seen.
        lock (lines) return from >= lines.Count ? new List<string>() : lines.GetRange(Math.Max(0, from), lines.Count - Math.Max(0, from));
    }

    public void Finish(string result, Exception err, bool cancelled)
    {
        Ok = err == null;
        Cancelled = cancelled;
        // Ok is false for cancelled runs too. Result holds the work's text on success,
        // "Abgebrochen." when cancelled, and otherwise the exception message.
        Result = err == null ? result ?? "" : cancelled ? "Abgebrochen." : err.Message;
        Add(err == null ? "Fertig: " + Result : cancelled ? "Abgebrochen." : "FEHLER: " + err.Message);
        End = DateTime.Now;
        // Running is volatile and written last, so a thread that reads it as false also sees Ok,
        // Result and End already set.
        Running = false;
    }
}
