/*
 * Holds ServerProcess, which runs the built DiskSnap.dll as a separate process, and ServerTests,
 * which drive it over HTTP. ServerProcess picks a free loopback port and passes it, a private
 * config folder and a secret through environment variables. It reads standard output until the
 * start line, catching the setup code on the way, and then talks to the server through one
 * HttpClient. The client's cookie container keeps the login between requests. Ok and Error turn
 * responses into JSON or error text after a status check, and WaitForRun polls a run until it
 * stops. The tests cover setup and login, targets and schedules, browsing and restoring backups,
 * and the overview report and licence.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace DiskSnap.Tests;

/// <summary>The real server, started as the program itself on a free loopback port with its own config folder.</summary>
sealed class ServerProcess : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("disksnap-server").FullName;
    /// <summary>
    /// Set only if the server prints a line starting with "Einrichtungscode: " before its start
    /// line; it is the second space-separated word of that line.
    /// </summary>
    public readonly string SetupCode;
    readonly Process proc;
    readonly HttpClient http;

    public string Config => Path.Combine(Dir, "config");

    public ServerProcess()
    {
        // Binding to port 0 lets the OS choose a free port, which is released again so the server
        // can listen on it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "DiskSnap.dll")) { RedirectStandardOutput = true };
        psi.Environment["DISKSNAP_CONFIG"] = Config;
        psi.Environment["DISKSNAP_PORT"] = port.ToString();
        psi.Environment["DISKSNAP_DSM_SECRET"] = "nur-lokal";          // listens on 127.0.0.1 only
        proc = Process.Start(psi);
        string line;
        // Blocks until the server's start line appears; a null line means the process ended first,
        // and the assertion below fails.
        while ((line = proc.StandardOutput.ReadLine()) != null && !line.StartsWith("DiskSnap-Server läuft"))
            if (line.StartsWith("Einrichtungscode: ")) SetupCode = line.Split(' ')[1];
        Assert.NotNull(line);
        // The cookie container keeps the session cookie that setup and login set, so later
        // requests in the same test count as logged in.
        http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
    }

    public HttpResponseMessage Get(string path) => http.GetAsync(path).Result;

    public HttpResponseMessage Post(string path, object body, bool marked = true)
    {
        // A string body is sent unchanged, which the licence upload uses; any other object is
        // serialized as JSON.
        var req = new HttpRequestMessage(HttpMethod.Post, path)
        { Content = new StringContent(body is string s ? s : System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        // The server refuses POST requests without this header, as the setup test checks with
        // marked set to false.
        if (marked) req.Headers.Add("X-DiskSnap", "1");
        return http.SendAsync(req).Result;
    }

    public static JsonNode Json(HttpResponseMessage r) => JsonNode.Parse(r.Content.ReadAsStringAsync().Result);

    /// <summary>The answer of a request that must succeed.</summary>
    public JsonNode Ok(HttpResponseMessage r)
    {
        string text = r.Content.ReadAsStringAsync().Result;
        // The status code and body go into the failure message, so a failed call shows the
        // server's reason.
        Assert.True(r.IsSuccessStatusCode, (int)r.StatusCode + " " + text);
        return JsonNode.Parse(text);
    }

    /// <summary>The error text of a request that must fail with this status.</summary>
    public static string Error(HttpResponseMessage r, HttpStatusCode status)
    {
        Assert.Equal(status, r.StatusCode);
        return Json(r)["error"].ToString();
    }

    /// <summary>
    /// Setup both sets the password and logs this client in, since the next status check already
    /// succeeds.
    /// </summary>
    public void Setup(string password = "geheim123") => Ok(Post("api/einrichten", new { code = SetupCode, kennwort = password }));

    public JsonNode WaitForRun(string id)
    {
        // Polls up to 600 times with 100 ms pauses, so a run gets about a minute before the
        // TimeoutException.
        for (int i = 0; i < 600; i++)
        {
            var l = Ok(Get("api/lauf?id=" + id));
            if (!(bool)l["lauf"]["run"]) return l;
            Thread.Sleep(100);
        }
        throw new TimeoutException("Vorgang endet nicht.");
    }

    public void Dispose()
    {
        // Kill(true) stops the whole process tree; errors are ignored so the config folder is
        // still deleted.
        try { proc.Kill(true); proc.WaitForExit(); } catch { }
        http.Dispose();
        Directory.Delete(Dir, true);
    }
}

public class ServerTests
{
    [Fact]
    public void SetupLoginLogoutPasswordChangeAndTheBrake()
    {
        using var s = new ServerProcess();
        Assert.NotNull(s.SetupCode);
        var page = s.Get("");
        Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
        Assert.Contains("app.js", page.Content.ReadAsStringAsync().Result);
        Assert.Equal("text/javascript", s.Get("app.js").Content.Headers.ContentType.MediaType);
        Assert.True(File.Exists(Path.Combine(s.Config, "einrichtungscode.txt")));
        // Before setup the login status reports the server as not yet set up, and the setup code
        // file exists.
        Assert.False((bool)s.Ok(s.Get("api/anmeldung"))["eingerichtet"]);
        Assert.Contains("Einrichtungscode stimmt nicht", ServerProcess.Error(s.Post("api/einrichten", new { code = "falsch", kennwort = "geheim123" }), HttpStatusCode.Forbidden));
        Assert.Contains("mindestens 8 Zeichen", ServerProcess.Error(s.Post("api/einrichten", new { code = s.SetupCode, kennwort = "kurz" }), HttpStatusCode.BadRequest));
        Assert.Equal("Anfrage ohne Kennung abgelehnt.", ServerProcess.Error(s.Post("api/einrichten", new { code = s.SetupCode, kennwort = "geheim123" }, false), HttpStatusCode.Forbidden));
        s.Setup();
        // A successful setup removes the setup code file from the config folder.
        Assert.False(File.Exists(Path.Combine(s.Config, "einrichtungscode.txt")));
        Assert.True((bool)s.Ok(s.Get("api/anmeldung"))["angemeldet"]);
        s.Ok(s.Get("api/status"));

        s.Ok(s.Post("api/abmelden", new { }));
        // After logout, status answers with needsPassword instead of data.
        Assert.True((bool)ServerProcess.Json(s.Get("api/status"))["needsPassword"]);
        Assert.Equal("Kennwort falsch.", ServerProcess.Error(s.Post("api/anmelden", new { kennwort = "falsch123" }), HttpStatusCode.Forbidden));
        s.Ok(s.Post("api/anmelden", new { kennwort = "geheim123" }));

        Assert.Contains("bisherige Kennwort", ServerProcess.Error(s.Post("api/kennwort", new { alt = "falsch123", neu = "anders456" }), HttpStatusCode.Forbidden));
        s.Ok(s.Post("api/kennwort", new { alt = "geheim123", neu = "anders456" }));
        s.Ok(s.Post("api/abmelden", new { }));
        s.Ok(s.Post("api/anmelden", new { kennwort = "anders456" }));

        for (int i = 0; i < 8; i++) s.Post("api/anmelden", new { kennwort = "falsch123" });   // 10 failures with the two above
        // Once the limit is reached, even the correct password is refused.
        Assert.Contains("Zu viele Fehlversuche", ServerProcess.Error(s.Post("api/anmelden", new { kennwort = "anders456" }), HttpStatusCode.Forbidden));
    }

    [Fact]
    public void TargetsSchedulesAndARunBehindTheLicenceCheck()
    {
        using var s = new ServerProcess();
        s.Setup();
        string folder = Path.Combine(s.Dir, "ziel"), source = Path.Combine(s.Dir, "quelle");
        Directory.CreateDirectory(source);
        Assert.Contains("vollständigen Ordnerpfad", ServerProcess.Error(s.Post("api/speicherort", new { name = "X", ordner = "relativ" }), HttpStatusCode.BadRequest));
        string target = s.Ok(s.Post("api/speicherort", new { name = "NAS", ordner = folder }))["id"].ToString();
        Assert.StartsWith("Ordner ist beschreibbar.", s.Ok(s.Post("api/speicherort/testen", new { id = target, name = "NAS", ordner = folder }))["detail"].ToString());
        Assert.Equal("NAS", s.Ok(s.Get("api/speicherorte"))[0]["name"].ToString());

        // tage 127 sets the seven lowest bits and lists as daily. minute 600 is 10 × 60 and lists
        // as 10:00.
        var job = new Dictionary<string, object> { ["name"] = "Daten", ["quellen"] = new[] { source }, ["speicherort"] = target, ["tage"] = 127, ["minute"] = 600, ["art"] = 1, ["vollNach"] = 7, ["ketten"] = 2 };
        foreach (var (change, message) in new (Action<Dictionary<string, object>>, string)[]
        {
            (j => j["name"] = " ", "Bitte einen Namen angeben."),
            (j => j["quellen"] = new string[0], "Bitte mindestens einen Ordner zum Sichern wählen."),
            (j => j["quellen"] = new[] { "relativ" }, "„relativ“ ist kein vollständiger Pfad (muss mit / beginnen)."),
            (j => j["speicherort"] = "fehlt", "Bitte einen Speicherort wählen (unter „Speicherorte“ anlegen)."),
            (j => j["verschluesselt"] = true, "Bitte ein Passwort für die Verschlüsselung angeben."),
        })
        {
            // Each case copies the valid job and breaks one field, so every message is checked on
            // its own.
            var bad = new Dictionary<string, object>(job);
            change(bad);
            Assert.Equal(message, ServerProcess.Error(s.Post("api/zeitplan", bad), HttpStatusCode.BadRequest));
        }
        string id = s.Ok(s.Post("api/zeitplan", job))["id"].ToString();
        // Saving the same job again without an id is refused as a duplicate.
        Assert.Contains("schon einen Zeitplan", ServerProcess.Error(s.Post("api/zeitplan", job), HttpStatusCode.BadRequest));
        s.Ok(s.Post("api/zeitplan/aktiv", new { id, aktiv = false }));
        var listed = s.Ok(s.Get("api/zeitplaene"))[0];
        Assert.False((bool)listed["aktiv"]);
        Assert.Equal("täglich um 10:00", listed["wann"].ToString());
        // A target still used by a schedule cannot be deleted.
        Assert.Contains("wird vom Zeitplan „Daten“ benutzt", ServerProcess.Error(s.Post("api/speicherort/loeschen", new { id = target }), HttpStatusCode.BadRequest));

        string run = s.Ok(s.Post("api/zeitplan/starten", new { id }))["lauf"].ToString();
        var done = s.WaitForRun(run);
        const string pro = "Zeitgesteuerte Sicherungen sind eine Pro-Funktion – bitte eine Lizenz einspielen.";
        // Without a licence a started run ends unsuccessfully with the Pro message as its result.
        // That message also closes the run's log and becomes the schedule's last result.
        Assert.False((bool)done["lauf"]["ok"]);
        Assert.Equal(pro, done["lauf"]["result"].ToString());
        Assert.Contains(done["lines"].AsArray(), l => l.ToString().EndsWith("FEHLER: " + pro));
        listed = s.Ok(s.Get("api/zeitplaene"))[0];
        Assert.Equal(pro, listed["letztesErgebnis"].ToString());
        Assert.NotNull(listed["letzterStart"]);
        Assert.Equal(run, s.Ok(s.Get("api/status"))["letzte"][0]["id"].ToString());
        string log = s.Ok(s.Get("api/protokolle"))[0]["name"].ToString();
        Assert.Contains(pro, s.Get("api/protokoll?datei=" + log).Content.ReadAsStringAsync().Result);
        Assert.Equal(HttpStatusCode.NotFound, s.Get("api/protokoll?datei=fehlt.txt").StatusCode);
        var starts = new List<string> { done["lauf"]["start"].ToString() };
        // Start times are compared as the server formats them, so runs are repeated, up to 20 of
        // them, until two share a value.
        while (starts.Distinct().Count() == starts.Count && starts.Count < 20)        // until two runs start in one second
            starts.Add(s.WaitForRun(s.Ok(s.Post("api/zeitplan/starten", new { id }))["lauf"].ToString())["lauf"]["start"].ToString());
        Assert.True(starts.Distinct().Count() < starts.Count);
        // Even two runs with the same start value must each leave their own log file.
        Assert.Equal(starts.Count, s.Ok(s.Get("api/protokolle")).AsArray().Count);
        // Saving with an id updates the existing schedule instead of adding a second one.
        s.Ok(s.Post("api/zeitplan", new Dictionary<string, object>(job) { ["id"] = id, ["verschluesselt"] = true, ["passwort"] = "geheim" }));
        File.WriteAllBytes(Path.Combine(s.Config, "schluessel.bin"), new byte[32]);     // the stored password no longer opens
        Assert.Contains("nicht entschlüsseln", s.Ok(s.Get("api/zeitplaene"))[0]["letztesErgebnis"].ToString());

        s.Ok(s.Post("api/zeitplan/loeschen", new { id }));
        s.Ok(s.Post("api/speicherort/loeschen", new { id = target }));
        Assert.Empty(s.Ok(s.Get("api/speicherorte")).AsArray());
    }

    static void FileBackup(string source, string image, string password = null)
    {
        FolderSource.Files = new LinuxFiles();
        var o = new BackupOptions { ImagePath = image, Kind = 1, ImagePassword = password };
        FileBackupRunner.Run(new Engine(), new FileBackupSpec { Sources = { source }, UseVss = false }, o);
        // Called only when a password was given; the test later expects opening that image without
        // a password to fail with 401.
        if (password != null) ImageKeys.Remove(image, o.Result);
    }

    [Fact]
    public void BrowseDownloadAndRestoreABackup()
    {
        using var s = new ServerProcess();
        s.Setup();
        string folder = Path.Combine(s.Dir, "ziel"), source = Path.Combine(s.Dir, "quelle"), back = Path.Combine(s.Dir, "zurueck");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "Inhalt A");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "Inhalt B");
        FileBackup(source, Path.Combine(folder, "2026-01-01_100000_voll.dsnap"));
        FileBackup(source, Path.Combine(folder, "2026-01-02_100000_voll.dsnap"), "richtig");
        string target = s.Ok(s.Post("api/speicherort", new { name = "NAS", ordner = folder }))["id"].ToString();
        Assert.Equal(2, s.Ok(s.Get("api/speicherort/images?id=" + target)).AsArray().Count);

        var opened = s.Ok(s.Post("api/oeffnen", new { speicherort = target, name = "2026-01-01_100000_voll.dsnap" }));
        Assert.True((bool)opened["zurueck"]);
        Assert.Equal("Dateisicherung", opened["volumes"][0]["typ"].ToString());
        string view = opened["ansicht"].ToString();
        // Lists one folder of volume 0 in the opened view by entry id; "-1" requests the root.
        JsonNode Dir(string id) => s.Ok(s.Get("api/liste?ansicht=" + view + "&vol=0&id=" + id));
        // Finds the id of the one entry with that name, and fails if there is none or several.
        string Child(JsonNode listing, string name) => listing["eintraege"].AsArray().Single(e => e["name"].ToString() == name)["id"].ToString();
        var listing = Dir("-1");
        // Walks LINUX and then each folder of the absolute source path, as the file backup stored
        // it.
        foreach (var part in ("LINUX" + source).Split('/')) listing = Dir(Child(listing, part));
        // pfad lists the folders from the root down, with the root as an empty name.
        Assert.Equal(new[] { "", "LINUX" }.Concat(source.Split('/', StringSplitOptions.RemoveEmptyEntries)), listing["pfad"].AsArray().Select(e => e["name"].ToString()));
        string a = Child(listing, "a.txt"), sub = Child(listing, "sub");
        Assert.Equal(HttpStatusCode.NotFound, s.Get("api/liste?ansicht=" + view + "&vol=0&id=999999").StatusCode);

        Assert.Equal("Inhalt A", s.Get("api/herunterladen?ansicht=" + view + "&vol=0&id=" + a).Content.ReadAsStringAsync().Result);
        // The last pfad entry is the source folder itself, and downloading a folder returns a ZIP
        // of its content.
        using (var zip = new ZipArchive(s.Get("api/herunterladen?ansicht=" + view + "&vol=0&id=" + listing["pfad"].AsArray().Last()["id"]).Content.ReadAsStream()))
        {
            Assert.Equal(new[] { "a.txt", "sub/", "sub/b.txt" }, zip.Entries.Select(e => e.FullName).Order());
            using var r = new StreamReader(zip.GetEntry("sub/b.txt").Open());
            Assert.Equal("Inhalt B", r.ReadToEnd());
        }

        var run = s.Ok(s.Post("api/wiederherstellen", new { ansicht = view, vol = 0, ids = new[] { long.Parse(a), long.Parse(sub) }, ziel = back }));
        Assert.True((bool)s.WaitForRun(run["lauf"].ToString())["lauf"]["ok"]);
        string restored = Path.Combine(back, "LINUX" + source);              // the backup's folders come along
        Assert.Equal("Inhalt A", File.ReadAllText(Path.Combine(restored, "a.txt")));
        Assert.Equal("Inhalt B", File.ReadAllText(Path.Combine(restored, "sub", "b.txt")));

        File.Delete(Path.Combine(source, "a.txt"));
        // original restores to the path the file was backed up from instead of a chosen target
        // folder.
        run = s.Ok(s.Post("api/wiederherstellen", new { ansicht = view, vol = 0, ids = new[] { long.Parse(a) }, original = true }));
        Assert.True((bool)s.WaitForRun(run["lauf"].ToString())["lauf"]["ok"]);
        Assert.Equal("Inhalt A", File.ReadAllText(Path.Combine(source, "a.txt")));

        string ext4 = Path.Combine(s.Dir, "ext4.img");
        using (var f = File.Create(ext4)) f.SetLength(8 << 20);
        FileSystemTests.Run("mke2fs", $"-q -F -t ext4 -d {source} {ext4}");
        // UsedOnly backs up only the parts the file system marks as used, and the volume is still
        // browsable afterwards.
        using (var raw = new RawFileSource(ext4))
            new Engine().Backup(new BackupOptions { Source = raw, ImagePath = Path.Combine(folder, "volume.dsnap"), UsedOnly = true });
        view = s.Ok(s.Post("api/oeffnen", new { speicherort = target, name = "volume.dsnap" }))["ansicht"].ToString();
        listing = Dir("-1");
        // The ext4 root holds mke2fs's lost+found next to the copied folders, with no LINUX
        // prefix.
        Assert.Contains(listing["eintraege"].AsArray(), e => e["name"].ToString() == "lost+found");
        var subDir = Dir(Child(listing, "sub"));
        Assert.Equal(new[] { "", "sub" }, subDir["pfad"].AsArray().Select(e => e["name"].ToString()));
        // Restoring to the original place is refused for a volume image.
        Assert.StartsWith("An den ursprünglichen Ort geht nur bei Dateisicherungen", ServerProcess.Error(s.Post("api/wiederherstellen", new { ansicht = view, vol = 0, original = true }), HttpStatusCode.BadRequest));
        run = s.Ok(s.Post("api/wiederherstellen", new { ansicht = view, vol = 0, ids = new[] { long.Parse(Child(listing, "sub")) }, ziel = back + "2" }));
        Assert.True((bool)s.WaitForRun(run["lauf"].ToString())["lauf"]["ok"]);
        Assert.Equal("Inhalt B", File.ReadAllText(Path.Combine(back + "2", "sub", "b.txt")));

        var locked = s.Post("api/oeffnen", new { speicherort = target, name = "2026-01-02_100000_voll.dsnap" });
        // An encrypted image without a password answers 401 with needsPassword, and a wrong
        // password is also refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, locked.StatusCode);
        Assert.True((bool)ServerProcess.Json(locked)["needsPassword"]);
        Assert.Equal(HttpStatusCode.Unauthorized, s.Post("api/oeffnen", new { speicherort = target, name = "2026-01-02_100000_voll.dsnap", passwort = "falsch" }).StatusCode);
        view = s.Ok(s.Post("api/oeffnen", new { speicherort = target, name = "2026-01-02_100000_voll.dsnap", passwort = "richtig" }))["ansicht"].ToString();
        Assert.Equal("LINUX", Dir("-1")["eintraege"][0]["name"].ToString());
    }

    [Fact]
    public void FolderPickerOverviewDeviceNameAndLicence()
    {
        using var s = new ServerProcess();
        s.Setup();
        string folder = Path.Combine(s.Dir, "ziel");
        Directory.CreateDirectory(Path.Combine(s.Dir, "unterordner"));
        var picked = s.Ok(s.Get("api/ordner?pfad=" + Uri.EscapeDataString(s.Dir)));
        // The picker lists subfolders of the given path with their full paths, and a missing
        // folder gives 404.
        Assert.Contains(picked["zeilen"].AsArray(), z => z["path"].ToString() == Path.Combine(s.Dir, "unterordner"));
        Assert.Equal(HttpStatusCode.NotFound, s.Get("api/ordner?pfad=" + Uri.EscapeDataString(Path.Combine(s.Dir, "fehlt"))).StatusCode);

        Assert.Contains("Gerätenamen", ServerProcess.Error(s.Post("api/einstellungen", new { geraet = " " }), HttpStatusCode.BadRequest));
        s.Ok(s.Post("api/einstellungen", new { geraet = "NAS-Keller" }));
        Assert.Equal("NAS-Keller", s.Ok(s.Get("api/einstellungen"))["computer"].ToString());

        string target = s.Ok(s.Post("api/speicherort", new { name = "NAS", ordner = folder }))["id"].ToString();
        s.Ok(s.Post("api/zeitplan", new { name = "Daten", quellen = new[] { s.Dir }, speicherort = target }));
        // melden switches on the status report that the server writes to the overview target.
        s.Ok(s.Post("api/uebersicht/einstellungen", new { speicherort = target, melden = true }));
        var overview = s.Ok(s.Get("api/uebersicht"));
        Assert.Equal(target, overview["speicherort"].ToString());
        Assert.True((bool)overview["melden"]);
        Assert.False((bool)overview["lizenziert"]);
        // Sending the report makes the server write its JSON into the target's DiskSnap-Uebersicht
        // folder, which ReadAll reads below.
        s.Ok(s.Post("api/uebersicht/melden", new { }));
        ImageStore.WriteText("ohne-ordner.json", "{}");                                  // a bare file name lands in the current folder
        Assert.Equal("{}", File.ReadAllText("ohne-ordner.json"));
        File.Delete("ohne-ordner.json");
        // A broken JSON file in the report folder is collected by name in unreadable instead of
        // stopping ReadAll.
        File.WriteAllText(Path.Combine(folder, "DiskSnap-Uebersicht", "kaputt.json"), "{");
        var unreadable = new List<string>();
        var report = Server.StatusReport.ReadAll(new SavedTarget { Folder = folder }, unreadable).Single();
        Assert.Equal("NAS-Keller", report.Pc);
        Assert.Equal(folder, report.Jobs.Single().Target);
        Assert.Equal(new[] { "kaputt.json" }, unreadable);
        // State is 0 for a fresh report and 1 three days later, with a note naming the last report
        // date.
        Assert.Equal(0, report.State(DateTime.Now, out _));
        Assert.Equal(1, report.State(DateTime.Now.AddDays(3), out string note));
        Assert.StartsWith("letzter Bericht vom", note);

        // A licence with the right header and fields but an all-zero signature is rejected, and
        // the settings stay unlicensed.
        string licence = License.HeaderLine + "\nKunde: X\nLizenz-Nr: 1\nEdition: Pro\nAusgestellt: 2026-01-01\nUpdates bis: 2099-12-31\nSignatur: "
            + Convert.ToBase64String(new byte[64]) + "\n";
        Assert.Equal("Die Lizenzdatei ist ungültig oder wurde verändert.", ServerProcess.Error(s.Post("api/lizenz", licence), HttpStatusCode.BadRequest));
        Assert.False((bool)s.Ok(s.Get("api/einstellungen"))["lizenz"]["licensed"]);
        Assert.InRange(License.BuildDate, DateTime.Now.AddDays(-1), DateTime.Now);      // the update period is checked against the real build time
    }
}
