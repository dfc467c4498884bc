/*
 * Builds one device's status report from its schedules and stores it as JSON in a shared folder of
 * a backup target, where each device writes a file named after itself. ReadAll loads every
 * device's file, and State turns one report into a level from 0 to 2 with a note. Paths are joined
 * with '/' for S3 targets and with Path.Combine for folder targets.
 */
using System.Text.Json;

namespace DiskSnap.Server;

/// <summary>
/// Der Statusbericht eines Geräts für die Übersicht: je Gerät eine JSON-Datei im Ordner DiskSnap-Uebersicht des
/// gewählten Speicherorts. Jedes Gerät schreibt seinen eigenen, die Übersicht liest alle.
/// </summary>
internal sealed class StatusReport
{
    public string Pc = "", Version = "", Windows = "";
    public DateTime Reported = DateTime.MinValue, LastSuccess = DateTime.MinValue;
    public List<JobStatus> Jobs = new List<JobStatus>();

    const string Folder = "DiskSnap-Uebersicht";
    /// <summary>
    /// IncludeFields is needed because StatusReport keeps its data in public fields.
    /// </summary>
    static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    static string PathIn(SavedTarget t, string name)
        => t.ToS3 ? t.RootPath + Folder + "/" + name : Path.Combine(t.Folder, Folder, name);

    public static void Write(SavedTarget target, List<BackupJob> schedules)
    {
        var now = DateTime.Now;
        var r = new StatusReport { Pc = Util.MachineName, Version = Web.Version, Windows = Util.SystemName, Reported = now };
        foreach (var j in schedules)
        {
            // LastSuccess becomes the newest success of any schedule.
            if (j.LastSuccess > r.LastSuccess) r.LastSuccess = j.LastSuccess;
            j.ApplyTarget();
            // Manual schedules (Days 0) show "nur von Hand", and disabled or manual ones get
            // DateTime.MaxValue as Next.
            r.Jobs.Add(new JobStatus
            {
                Name = j.Name, Kind = j.MethodName, Source = j.IsFiles ? j.Folders.Replace("|", ", ") : j.DiskTitle, Target = j.TargetText,
                When = j.Days == 0 ? "nur von Hand" : j.When, Result = j.LastResult, Quota = j.QuotaInfo, Enabled = j.Enabled, Ok = j.LastOk,
                Days = j.Days, Minute = j.Minute, LastRun = j.LastRun, LastSuccess = j.LastSuccess,
                Next = j.Enabled && j.Days != 0 ? j.NextRun(now) : DateTime.MaxValue, Created = j.Created
            });
        }
        target.Register();
        // The file name comes from the device name, so each device overwrites only its own report.
        ImageStore.WriteText(PathIn(target, FileSystems.SafeName(r.Pc) + ".json"), JsonSerializer.Serialize(r, Opts));
    }

    /// <summary>Alle Berichte im Speicherort; die Namen nicht lesbarer Dateien kommen in unreadable.</summary>
    public static List<StatusReport> ReadAll(SavedTarget target, List<string> unreadable)
    {
        target.Register();
        var list = new List<StatusReport>();
        string folder = target.ToS3 ? target.RootPath + Folder + "/" : Path.Combine(target.Folder, Folder);
        foreach (var f in ImageStore.ListFiles(folder, ".json"))
        {
            // A file that fails to parse, or that deserializes to null, is listed in unreadable
            // and skipped, so one bad report does not hide the others.
            try { list.Add(JsonSerializer.Deserialize<StatusReport>(ImageStore.ReadText(f.Path), Opts) ?? throw new InvalidDataException()); }
            catch (Exception) { unreadable.Add(f.Name); }
        }
        list.Sort((a, b) => string.Compare(a.Pc, b.Pc, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>0 in Ordnung, 1 Warnung (überfällig, alter Bericht), 2 Fehler (letzter Lauf fehlgeschlagen).</summary>
    public int State(DateTime now, out string note)
    {
        var notes = new List<string>();
        int state = 0;
        foreach (var j in Jobs)
        {
            // An enabled job that has run and failed gives 2, and this takes precedence over an
            // overdue note for that job.
            if (j.Enabled && !j.Ok && j.LastRun != DateTime.MinValue) { state = 2; notes.Add("„" + j.Name + "“ fehlgeschlagen"); }
            else if (j.Overdue(now)) { state = Math.Max(state, 1); notes.Add("„" + j.Name + "“ überfällig"); }
        }
        // Example: one job failed, another overdue and the report three days old gives 2 with the
        // note "„A“ fehlgeschlagen, „B“ überfällig, letzter Bericht vom …".
        if (now - Reported > TimeSpan.FromDays(2))
        {
            state = Math.Max(state, 1);
            notes.Add("letzter Bericht vom " + Reported.ToString("dd.MM.yyyy HH:mm"));
        }
        note = notes.Count == 0 ? "Alles in Ordnung." : string.Join(", ", notes) + ".";
        return state;
    }
}
