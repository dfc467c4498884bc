/*
 * Keeps the dashboard settings, a storage target id and a report flag, in a key=value UTF-8 file
 * in the config folder. JobStatus holds one job's state for the overview and decides whether it is
 * overdue.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DiskSnap {
// ===================================================================== Sicherungsübersicht (Dashboard)

static class OverviewSettings
{
    public static string TargetId = "";
    public static bool Report;
    static string FilePath { get { return Path.Combine(Util.ConfigDir, "einstellungen.cfg"); } }
    public static void Load()
    {
        // Defaults are reset first, so a missing or unreadable file leaves them in place. Lines
        // without "=", or starting with it, are ignored, and read errors are swallowed.
        TargetId = ""; Report = false;
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (string ln in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int eq = ln.IndexOf('=');
                if (eq <= 0) continue;
                string key = ln.Substring(0, eq).Trim(), val = ln.Substring(eq + 1).Trim();
                if (key == "UebersichtSpeicherort") TargetId = val;
                else if (key == "UebersichtMelden") Report = val == "1";
            }
        }
        catch { }
    }
    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Written without a byte-order mark; the folder is created if needed.
        File.WriteAllText(FilePath, "# DiskSnap-Einstellungen\r\nUebersichtSpeicherort=" + TargetId
            + "\r\nUebersichtMelden=" + (Report ? "1" : "0") + "\r\n", new UTF8Encoding(false));
    }
    public static SavedTarget Target { get { return TargetStore.Find(TargetId); } }
}
class JobStatus
{
    public string Name = "", Kind = "", Source = "", Target = "", When = "", Result = "", Quota = "";
    public bool Enabled, Ok;
    public int Days, Minute;
    public DateTime LastRun = DateTime.MinValue, LastSuccess = DateTime.MinValue, Next = DateTime.MaxValue;
    public DateTime Created = DateTime.MinValue;   // Anlagezeitpunkt des Jobs
    public bool Overdue(DateTime now)
    {
        if (!Enabled || Days == 0) return false;
        DateTime due = new BackupJob { Days = Days, Minute = Minute }.LastDue(now);
        DateTime baseline = LastSuccess > Created ? LastSuccess : Created;
        return due != DateTime.MinValue && due > baseline && now - due > TimeSpan.FromHours(2);
    }
}

}
