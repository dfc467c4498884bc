/*
 * Serves a small web interface over HttpListener. Run binds the port, retrying if needed, and
 * hands each request to a pool thread. Handle adds common headers, sends embedded page files for
 * any path outside /api/, passes /api/ paths to the JSON routes, and turns exception types into
 * HTTP status codes. Api requires a custom header on POST and answers the login routes openly.
 * Every other route needs a session cookie or a loopback DSM header pair. Sessions and
 * failed-attempt times live in two static collections that all pool threads share under locks.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DiskSnap.Server;

/// <summary>Die kleine Weboberfläche – .NETs eingebauter HttpListener, kein Paket nötig. Die Oberflächen-Dateien
/// kommen aus eingebetteten Ressourcen, alle Daten holt die Oberfläche aus /api/… .</summary>
internal static class Web
{
    /// <summary>
    /// Compared against the trimmed "code" field during setup and set to null after a successful
    /// setup. While it is null, every setup attempt counts as a wrong code, so one code works only
    /// once in this process.
    /// </summary>
    public static string SetupCode; // einmaliger Einrichtungscode – in einrichtungscode.txt im Ordner abgelegt
    public const string Version = "1.4"; // Paketversion – erscheint im Status und in den Einstellungen

    // Anmeldung: zwölf Stunden ohne Anfrage ist man abgemeldet; Fehlversuche bremsen zehn Minuten lang aus
    private static readonly Dictionary<string, DateTime> sessions = new();
    /// <summary>
    /// Measured from the last accepted request, not from login. Each successful LoggedIn refreshes
    /// the timestamp, so a session lasts as long as it is used at least once every twelve hours.
    /// </summary>
    private static readonly TimeSpan SessionIdle = TimeSpan.FromHours(12);
    /// <summary>
    /// Times of wrong setup codes and wrong passwords, shared by all clients. Brake prunes entries
    /// older than ten minutes before counting them.
    /// </summary>
    private static readonly List<DateTime> failures = new();

    // Das DSM-Anwendungspaket startet diesen Server mit einem Geheimnis; damit meldet es DSM-Benutzer an
    // (Kopfzeilen X-DSM-*), ohne dass dafür ein eigenes Kennwort nötig ist.
    public static string? DsmSecret;

    /// <summary>
    /// POSIX access(2) from libc. Only Writable uses it, to test directory permissions for the
    /// process user without creating a file.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int access(string path, int mode);

    public static void Run(int port, bool localOnly)
    {
        HttpListener http;
        // At most 20 attempts. An HttpListenerException is retried through attempt 10 and escapes
        // on attempt 11. Other exceptions are retried through attempt 19. With the 500 ms sleep,
        // that is at most about 9.5 seconds of waiting.
        for (int attempt = 1; ; attempt++)
        {
            // A new listener is needed on each attempt, because the failed one is closed in the
            // catch block.
            http = new HttpListener();
            http.Prefixes.Add((localOnly ? "http://127.0.0.1:" : "http://*:") + port + "/");
            try
            {
                http.Start();
                break;
            }
            catch (Exception ex) when (attempt < 20 && (ex is not HttpListenerException || attempt <= 10))
            {
                // Der Port kann kurz nach einem Update noch belegen sein – erst aufgeben, wenn es lange nicht klappt.
                Console.WriteLine("Start der Weboberfläche fehlgeschlagen (" + ex.GetType().Name + ": " + ex.Message + ") – neuer Versuch …");
                try { http.Close(); } catch { }
                GC.Collect(); GC.WaitForPendingFinalizers();   // eine noch offene Verbindung gibt den Port dann so frei
                Thread.Sleep(500);
            }
        }
        Console.WriteLine("DiskSnap-Server läuft: " + (localOnly ? "http://127.0.0.1:" + port + "/ (nur über DSM erreichbar)" : "http://<NAS>:" + port + "/"));
        while (true)
        {
            HttpListenerContext ctx;
            // A failed GetContext, such as an aborted connection, is skipped so the accept loop
            // keeps running.
            try { ctx = http.GetContext(); } catch (HttpListenerException) { continue; }
            // Each request runs on a pool thread, so a slow download does not block accepting.
            // Requests therefore run concurrently, which is why the session and failure lists are
            // locked.
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    /// <summary>
    /// Error mapping: PasswordNeeded gives 401 with needsPassword, KeyNotFoundException gives 404,
    /// and UnauthorizedAccessException gives 403 (missing header, wrong password, brake).
    /// Everything else gives 400. TrySend is used because part of the response may already be
    /// written. The finally block always closes the response.
    /// </summary>
    private static void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            // Kopfzeilen für die Sicherheit: keinen Typ erraten, nicht in fremde Seiten einbetten lassen, kein Woher melden
            res.Headers["X-Content-Type-Options"] = "nosniff";
            // SAMEORIGIN only when a DSM secret is set, so the page can be framed by its own
            // origin; standalone it cannot be framed at all. The frame-ancestors rule in Static
            // follows the same choice.
            res.Headers["X-Frame-Options"] = DsmSecret != null ? "SAMEORIGIN" : "DENY";
            res.Headers["Referrer-Policy"] = "no-referrer";

            string path = ctx.Request.Url.AbsolutePath;
            if (!path.StartsWith("/api/"))   // Die Oberflächen-Dateien kommen aus dem Programm selbst
            { Static(ctx, path); return; }
            res.Headers["Cache-Control"] = "no-store"; // aktuelle Daten – und dass niemand eine alte Antwort wiederverwendet
            // Substring(5) removes "/api/", so "/api/zeitplan/aktiv" becomes the route
            // "zeitplan/aktiv".
            Api(ctx, path.Substring(5));
        }
        catch (PasswordNeeded ex) { TrySend(res, 401, new { error = ex.Message, needsPassword = true }); }
        catch (KeyNotFoundException ex) { TrySend(res, 404, new { error = ex.Message }); }
        catch (UnauthorizedAccessException ex) { TrySend(res, 403, new { error = ex.Message }); }
        catch (Exception ex)
        {
            while (ex is AggregateException ag && ag.InnerException != null) ex = ag.InnerException;
            // Any other exception, such as ArgumentException, FormatException or JsonException, is
            // reported as 400 with its innermost message.
            TrySend(res, 400, new { error = ex.Message });
        }
        finally { try { res.Close(); } catch { } }
    }

    /// <summary>Die Oberflächen-Dateien (Anzeige, Skript, Stil, Bild) aus den eingebetteten Ressourcen – Ordnername als
    /// Vorsilbe. Bei der Entwicklung lässt sich stattdessen ein Ordner verwenden, den die Umgebungsvariable
    /// DISKSNAP_WEB nennt – dann greift eine Änderung in der Datei ohne Neustart.</summary>
    private static void Static(HttpListenerContext ctx, string path)
    {
        // "/" maps to index.html; otherwise only the leading slash is dropped, so "/app.js"
        // becomes "app.js" and "/a/b.css" becomes "a/b.css".
        string name = path == "/" ? "index.html" : path.TrimStart('/');
        // The type is chosen only by extension. Anything that is not .js, .css or .svg is sent as
        // HTML.
        string type = name.EndsWith(".js") ? "text/javascript" : name.EndsWith(".css") ? "text/css" : name.EndsWith(".svg") ? "image/svg+xml" : "text/html";
        string dev = Environment.GetEnvironmentVariable("DISKSNAP_WEB")!;
        // The development folder is used only when the variable is set, the name has no slash and
        // no "..", and the file exists there. In every other case the embedded resource
        // "web/"+name is used, which is null when no such resource exists.
        Stream? src = !string.IsNullOrEmpty(dev) && name.IndexOf('/') < 0 && name.IndexOf("..") < 0 && System.IO.File.Exists(System.IO.Path.Combine(dev, name))
            ? System.IO.File.OpenRead(System.IO.Path.Combine(dev, name))
            : Assembly.GetExecutingAssembly().GetManifestResourceStream("web/" + name);
        // Only the status is set; the finally block in Handle closes the empty response.
        if (src == null) { ctx.Response.StatusCode = 404; return; }
        ctx.Response.ContentType = type + "; charset=utf-8";
        // Scripts, styles and images may come only from the same origin (images also as data:
        // URLs). Inline script or style in the pages would be blocked by the browser.
        ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; img-src 'self' data:; style-src 'self'; script-src 'self'; frame-ancestors " + (DsmSecret != null ? "'self'" : "'none'");
        ctx.Response.Headers["Cache-Control"] = "no-cache"; // erneut holen, aber gern prüfen – so sieht man Änderungen
        using (src) src.CopyTo(ctx.Response.OutputStream);
    }

    // ------------------------------------------------------ JSON-Programmierschnittstelle ------------------------------------------------------

    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Routes are matched as exact strings. Only anmeldung, einrichten, anmelden and abmelden work
    /// without a login; every other route passes LoggedIn first. The HTTP method matters only for
    /// the header check and in the einstellungen branch, so other routes behave the same for GET
    /// and POST.
    /// </summary>
    private static void Api(HttpListenerContext ctx, string route)
    {
        var req = ctx.Request;
        bool post = req.HttpMethod == "POST";
        // Nur die eigene Oberfläche setzt diese Kopfzeile – fremde Seiten können so nichts auslösen
        if (post && req.Headers["X-DiskSnap"] != "1") throw new UnauthorizedAccessException("Anfrage ohne Kennung abgelehnt.");

        switch (route)
        {
            // Was die Anzeige vor der Anmeldung braucht
            case "anmeldung":
                // eingerichtet is true once a password hash exists. dsmBenutzer is set only when
                // the DSM header pair checks out. benutzer is the process OS user name, sent only
                // in DSM mode.
                Send(ctx, new { eingerichtet = ServerSettings.PasswordHash.Length > 0, angemeldet = LoggedIn(req), computer = Util.MachineName, dsmBenutzer = DsmUser(req), benutzer = DsmSecret == null ? null : Environment.UserName });
                break;

            case "einrichten":
                var neu = Body(req);
                // Refused as soon as any password hash exists, so this route can only set the
                // first password. Later changes go through "kennwort", which needs the old one.
                if (ServerSettings.PasswordHash.Length > 0) throw new UnauthorizedAccessException("Der Server ist bereits eingerichtet.");
                // The brake is checked before the code is compared. After ten failures within ten
                // minutes, even a correct code is refused until older failures expire.
                Brake();
                // A null SetupCode (already used or never set) is treated as a wrong code and is
                // also recorded as a failure.
                if (SetupCode == null || S(neu, "code").Trim() != SetupCode) { Fail(); throw new UnauthorizedAccessException("Der Einrichtungscode stimmt nicht. Er steht im Protokoll des Containers bzw. in /config/einrichtungscode.txt."); }
                string pw = S(neu, "kennwort");
                CheckNewPassword(pw);
                // Once the hash is set, the check above refuses any further setup request.
                ServerSettings.PasswordHash = Secrets.HashPassword(pw);
                ServerSettings.Save();
                SetupCode = null;
                // Deleting the file is best effort. The code is already cleared in memory, so a
                // leftover file does not allow another setup in this process.
                try { File.Delete(Path.Combine(Util.ConfigDir, "einrichtungscode.txt")); } catch { }
                // The person who set the password is logged in at once with a fresh session
                // cookie.
                NewSession(ctx);
                Send(ctx, new { ok = true });
                break;

            case "anmelden":
                var anm = Body(req);
                Brake();
                // On a wrong password the failure is recorded and the answer is delayed by 800 ms
                // on this pool thread, which slows repeated tries even before the brake applies.
                if (!Secrets.CheckPassword(S(anm, "kennwort"), ServerSettings.PasswordHash))
                { Fail(); Thread.Sleep(800); throw new UnauthorizedAccessException("Kennwort falsch."); }
                NewSession(ctx);
                Send(ctx, new { ok = true });
                break;

            case "abmelden":
                // Removes the server-side session when the cookie carries one. A Max-Age=0 cookie
                // then tells the browser to drop it. The answer is ok even without a cookie.
                string? tok = Token(req);
                if (tok != null) lock (sessions) sessions.Remove(tok);
                ctx.Response.Headers.Add("Set-Cookie", "disksnap=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0");
                Send(ctx, new { ok = true });
                break;

            default:
                // Answered directly rather than thrown, so it does not pass through the error
                // mapping in Handle. needsPassword lets the page switch to the login view.
                if (!LoggedIn(req)) { Send(ctx, new { error = "Bitte anmelden.", needsPassword = true }, 401); return; }
                switch (route)
                {
                    // Der Stand für die Anzeige
                    case "status":
                        Send(ctx, Status());
                        break;

                    case "abbrechen":
                        Send(ctx, new { ok = Dienst.Cancel() });
                        break;

                    case "lauf":
                        // "ab" is the number of lines the client already has; a missing or
                        // non-numeric value parses as 0, which returns lines from the start. "bis"
                        // is where to continue next time: ab=40 with 15 new lines gives bis=55.
                        Lauf lauf = Dienst.Find(req.QueryString["id"]) ?? throw new KeyNotFoundException("Vorgang nicht gefunden.");
                        int.TryParse(req.QueryString["ab"], out int ab);
                        var zeilen = lauf.Lines(ab);
                        Send(ctx, new { lauf = LaufJson(lauf), lines = zeilen, bis = ab + zeilen.Count });
                        break;

                    case "protokolle":
                        Send(ctx, Protokolle());
                        break;

                    case "protokoll":
                        // Path.GetFileName strips any directory part, so "x/../y.txt" becomes
                        // "y.txt". Only files directly inside the log folder can be named.
                        string name = Path.GetFileName(req.QueryString["datei"] ?? "");
                        string file = Path.Combine(Dienst.LogDir, name);
                        if (name.Length == 0 || !File.Exists(file)) throw new KeyNotFoundException("Protokoll nicht gefunden.");
                        // ReadShared also reads a log that a running job is still writing.
                        SendText(ctx, ReadShared(file));
                        break;

                    // Zeitpläne: lesen, anlegen, ändern, abschalten, starten, Speicherorte, Bestand prüfen
                    case "zeitplaene":
                        Send(ctx, Dienst.Jobs().ConvertAll<object>(JobJson));
                        break;

                    case "zeitplan":
                        Send(ctx, new { id = SaveJob(Body(req)) });
                        break;

                    case "zeitplan/loeschen":
                        string delId = S(Body(req), "id");
                        // Deleting an id that does not exist still answers ok.
                        Dienst.UpdateJobs(all => all.RemoveAll(x => x.Id == delId));
                        Send(ctx, new { ok = true });
                        break;

                    case "zeitplan/aktiv":
                        var aktivBody = Body(req);
                        // B treats only true or 1 as on, so a missing "aktiv" field switches the
                        // job off.
                        bool on = B(aktivBody, "aktiv");
                        Dienst.UpdateJob(S(aktivBody, "id"), x => x.Enabled = on);
                        Send(ctx, new { ok = true });
                        break;

                    case "zeitplan/starten":
                        string startId = S(Body(req), "id");
                        // The run id is returned so the page can poll "lauf" with it.
                        Lauf started = Dienst.RunJob(startId, "Starte");
                        Send(ctx, new { lauf = started.Id });
                        break;

                    case "zeitplan/sicherungen":
                        var liste = JobRunner.ListBackups(Dienst.Job(req.QueryString["id"]));
                        liste.Reverse();
                        Send(ctx, liste.ConvertAll<object>(b => new { name = b.Image.Name, time = T(b.Time), type = b.KindName, size = b.Image.Size, chain = b.Chain }));
                        break;

                    case "speicherorte":
                        Send(ctx, TargetStore.Load().ConvertAll<object>(TargetJson));
                        break;

                    case "speicherort":
                        Send(ctx, new { id = SaveTarget(Body(req)) });
                        break;

                    case "speicherort/loeschen":
                        string delTargetId = S(Body(req), "id");
                        // A target that any job still references cannot be deleted. The loop
                        // throws on the first such job, which Handle answers with 400.
                        foreach (var job in Dienst.Jobs())
                            if (job.TargetId == delTargetId) throw new InvalidOperationException("Der Speicherort wird vom Zeitplan „" + job.Name + "“ benutzt.");
                        var kept = TargetStore.Load();
                        kept.RemoveAll(t => t.Id == delTargetId);
                        TargetStore.Save(kept);
                        Send(ctx, new { ok = true });
                        break;

                    case "speicherort/testen":
                        // Tests the submitted form values without saving them. TargetFrom applies
                        // the same validation and keeps stored S3 keys, exactly as saving does.
                        Send(ctx, new { detail = TestTarget(TargetFrom(Body(req))) });
                        break;

                    case "speicherort/images":
                        var target = TargetStore.Find(req.QueryString["id"]) ?? throw new KeyNotFoundException("Speicherort nicht gefunden.");
                        Send(ctx, TargetStore.AllImages(target).ConvertAll<object>(s => new { name = s.Name, size = s.Size, modified = T(s.Modified) }));
                        break;

                    // Eine einzelne Sicherung durchsehen
                    case "oeffnen":
                        Send(ctx, OpenImage(Body(req)));
                        break;

                    case "liste":
                        Ansicht view = Ansichten.Get(req.QueryString["ansicht"]);
                        // vol defaults to 0 and id to -1, the same parent id that Restore lists
                        // when restoring everything. A non-numeric value throws FormatException,
                        // which is answered with 400.
                        int vol = int.Parse(req.QueryString["vol"] ?? "0");
                        long id = long.Parse(req.QueryString["id"] ?? "-1");
                        FsEntry parent = view.Entry(vol, id);
                        var list = view.Children(vol, parent);
                        // Names pass through Shown on the way out, so stored full-width
                        // backslashes come back as ordinary backslashes.
                        Send(ctx, new { pfad = view.PathOf(vol, parent).ConvertAll<object>(e => new { id = e.Id, name = Shown(e.Name) }), eintraege = list.ConvertAll<object>(e => new { id = e.Id, name = Shown(e.Name), ordner = e.IsDir, groesse = e.Size, geaendert = T(e.Modified) }) });
                        break;

                    case "herunterladen":
                        Download(ctx);
                        break;

                    case "wiederherstellen":
                        Send(ctx, new { lauf = Restore(Body(req)).Id });
                        break;

                    case "ordner":
                        Send(ctx, Folders(req.QueryString["pfad"]));
                        break;

                    case "uebersicht":
                        Send(ctx, Overview());
                        break;

                    case "uebersicht/einstellungen":
                        var ov = Body(req);
                        OverviewSettings.Load();
                        OverviewSettings.TargetId = S(ov, "speicherort");
                        OverviewSettings.Report = B(ov, "melden");
                        OverviewSettings.Save();
                        Send(ctx, new { ok = true });
                        break;

                    case "uebersicht/melden":
                        OverviewSettings.Load();
                        var shareTarget = OverviewSettings.Target ?? throw new InvalidOperationException("Bitte zuerst einen Speicherort für die Übersicht wählen.");
                        StatusReport.Write(shareTarget, JobStore.Load());
                        Send(ctx, new { ok = true });
                        break;

                    // Einstellungen
                    case "einstellungen":
                        // POST renames the device; GET reads the settings.
                        if (post)
                        {
                            string dev = S(Body(req), "geraet").Trim();
                            if (dev.Length == 0) throw new ArgumentException("Bitte einen Gerätenamen angeben.");
                            ServerSettings.DeviceName = dev;
                            ServerSettings.Save();
                            // Also updated in memory, so status answers and later responses show
                            // the new name without a restart.
                            Util.MachineName = dev;
                            Send(ctx, new { ok = true });
                        }
                        else
                            Send(ctx, new { computer = Util.MachineName, version = Version, system = Util.SystemName, configDir = Util.ConfigDir, lizenz = LicenseJson() });
                        break;

                    case "kennwort":
                        var pwIn = Body(req);
                        // The old password must match, and a mismatch counts toward the brake just
                        // like a failed login.
                        Brake();
                        if (!Secrets.CheckPassword(S(pwIn, "alt"), ServerSettings.PasswordHash)) { Fail(); throw new UnauthorizedAccessException("Das bisherige Kennwort stimmt nicht."); }
                        CheckNewPassword(S(pwIn, "neu"));
                        ServerSettings.PasswordHash = Secrets.HashPassword(S(pwIn, "neu"));
                        ServerSettings.Save();
                        // Die anderen Anmeldungen stammen vom alten Kennwort und enden – die eigene bleibt
                        string keep = Token(req)!;
                        // Iterates over a copy of the keys, because removing entries while
                        // enumerating the dictionary itself would throw.
                        lock (sessions) foreach (string session in new List<string>(sessions.Keys)) if (session != keep) sessions.Remove(session);
                        Send(ctx, new { ok = true });
                        break;

                    case "lizenz":
                        // License text of up to 65536 characters is written to a temporary file,
                        // because License.Install takes a path. The file is removed whether
                        // installation succeeds or throws.
                        string text = ReadBody(req, 65536);
                        string tmp = Path.Combine(Util.ConfigDir, "lizenz-neu.tmp");
                        // UTF8Encoding(false) writes no byte-order mark.
                        File.WriteAllText(tmp, text, new UTF8Encoding(false));
                        try { License.Install(tmp); }
                        finally { try { File.Delete(tmp); } catch { } }
                        Send(ctx, LicenseJson());
                        break;

                    default:
                        throw new KeyNotFoundException("Unbekannte Anfrage.");
                }
                break;
        }
    }

    // ------------------------------------------------------ Anmeldung ------------------------------------------------------

    private static string? Token(HttpListenerRequest req)
    {
        var c = req.Cookies["disksnap"];
        // An empty value, like the one the logout cookie sets, counts as no token.
        return c != null && c.Value.Length > 0 ? c.Value : null;
    }

    /// <summary>Der DSM-Benutzer, den das Anwendungspaket in der Kopfzeile mitschickt. Er zählt nur zusammen mit dem
    /// richtigen Geheimnis und nur bei einer Anfrage vom eigenen Rechner.</summary>
    private static string? DsmUser(HttpListenerRequest req)
    {
        string? user = req.Headers["X-DSM-Benutzer"];
        string? secret = req.Headers["X-DSM-Geheimnis"];
        // All of these must hold: a secret configured at start, a non-empty user header, a secret
        // header, and a loopback remote address. If any fails, the headers are ignored.
        if (DsmSecret == null || string.IsNullOrEmpty(user) || secret == null || !IPAddress.IsLoopback(req.RemoteEndPoint.Address)) return null;
        // FixedTimeEquals takes the same time wherever the bytes differ. Inputs of different
        // lengths return false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(DsmSecret)) ? user : null;
    }

    /// <summary>
    /// A valid DSM header pair is enough on its own and does not touch sessions. Otherwise an
    /// unknown or expired token is removed and refused, and a valid one has its timestamp
    /// refreshed.
    /// </summary>
    private static bool LoggedIn(HttpListenerRequest req)
    {
        if (DsmUser(req) != null) return true;
        string? token = Token(req);
        if (token == null) return false;
        lock (sessions)
        {
            // Example: last use at 10:00. A request at 21:59 passes and resets the clock. With no
            // use in between, a request at 22:01 is more than twelve hours later, so it fails and
            // the session is removed.
            if (!sessions.TryGetValue(token, out DateTime last) || DateTime.Now - last > SessionIdle) { sessions.Remove(token); return false; }
            sessions[token] = DateTime.Now;
            return true;
        }
    }

    private static void NewSession(HttpListenerContext ctx)
    {
        // 32 bytes from the cryptographic random generator, written as 64 hex characters.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (sessions) sessions[token] = DateTime.Now;
        // HttpOnly keeps the token out of page scripts. SameSite=Strict stops the browser sending
        // it with requests started from other sites.
        ctx.Response.Headers.Add("Set-Cookie", "disksnap=" + token + "; Path=/; HttpOnly; SameSite=Strict");
    }

    /// <summary>Nach zehn Fehlversuchen in zehn Minuten: eine Weile lang keine neuen Versuche mehr (ohne das Ergebnis
    /// zu verraten).</summary>
    private static void Brake()
    {
        // Prunes entries older than ten minutes, then refuses if ten or more remain. The count is
        // global, not per client. A refused attempt records nothing, so it does not extend the
        // lockout.
        lock (failures) { failures.RemoveAll(t => DateTime.Now - t > TimeSpan.FromMinutes(10)); if (failures.Count >= 10) throw new UnauthorizedAccessException("Zu viele Fehlversuche – bitte in einigen Minuten erneut versuchen."); }
    }
    /// <summary>
    /// Called only after a wrong setup code or a wrong password.
    /// </summary>
    private static void Fail() { lock (failures) failures.Add(DateTime.Now); }

    private static void CheckNewPassword(string? pw)
    {
        // Null counts as empty. Length is counted in UTF-16 characters, so "abcdefgh" passes and
        // "abcdefg" fails.
        if ((pw ?? "").Length < 8) throw new ArgumentException("Das Kennwort muss mindestens 8 Zeichen lang sein.");
    }

    // ------------------------------------------------------ Status ------------------------------------------------------

    private static object Status()
    {
        var zuletzt = new List<object>();
        foreach (var l in Dienst.RecentRuns())
        {
            // Keeps the first ten runs in the order RecentRuns yields them.
            if (zuletzt.Count >= 10) break;
            zuletzt.Add(LaufJson(l));
        }
        var aktiv = Dienst.Current;
        // Everything the main view needs in one answer, including every job in the same form the
        // "zeitplaene" route sends.
        return new { computer = Util.MachineName, version = Version, lizenz = LicenseJson(), lauf = aktiv != null ? LaufJson(aktiv) : null, letzte = zuletzt, zeitplaene = Dienst.Jobs().ConvertAll<object>(JobJson) };
    }

    private static object LaufJson(Lauf l)
    {
        var p = l.Progress;
        // cancelReq is true only while the run is still running, so a finished run no longer shows
        // a pending cancel. Only the log file name is sent, and the "protokoll" route resolves it
        // inside the log folder.
        return new { id = l.Id, title = l.Title, kind = l.Kind, zeitplan = l.JobId, start = T(l.Start), end = T(l.End), run = l.Running, ok = l.Ok, cancelled = l.Cancelled, result = l.Result, cancelReq = l.E.CancelRequested && l.Running, protokoll = l.LogFile != null ? Path.GetFileName(l.LogFile) : null,
            progress = p == null ? null : new { phase = p.Phase, done = p.Done, total = p.Total, written = p.Written, elapsed = p.Elapsed, uploaded = p.Uploaded, uploadTotal = p.UploadTotal } };
    }

    private static object LicenseJson()
    {
        var lic = License.Current;
        return new { licensed = License.Licensed, text = lic != null ? lic.Summary : "Nicht lizenziert." };
    }

    private static object Protokolle()
    {
        var liste = new List<object>();
        // A missing log folder gives an empty list instead of an error.
        var files = new List<string>(Directory.Exists(Dienst.LogDir) ? Directory.GetFiles(Dienst.LogDir, "*.txt") : new string[0]);
        // Ordinal sort followed by Reverse gives names in descending order. At most 100 are sent.
        files.Sort(StringComparer.Ordinal);
        files.Reverse();
        foreach (var f in files)
        {
            if (liste.Count >= 100) break;
            liste.Add(new { name = Path.GetFileName(f), size = new FileInfo(f).Length, time = T(File.GetLastWriteTime(f)) });
        }
        return liste;
    }

    // ------------------------------------------------------ Zeitpläne ------------------------------------------------------

    private static object JobJson(BackupJob j)
    {
        Lauf? running = Dienst.Current;
        SavedTarget? target = TargetStore.Find(j.TargetId);
        DateTime now = DateTime.Now;
        // quellen splits the "|"-joined list that SaveJob stores. zielname shows "Speicherort
        // fehlt" when the id matches no saved target, and uses TargetText only when no id is set.
        // naechster is null for disabled jobs and for Days 0. Only whether a password exists is
        // sent, never the password itself.
        return new { id = j.Id, name = j.Name, aktiv = j.Enabled,
            quellen = j.Folders.Split('|', StringSplitOptions.RemoveEmptyEntries), ausnahmen = j.Excludes, snapshot = j.Vss,
            speicherort = j.TargetId, zielname = target != null ? target.Name + " (" + target.Text + ")" : (j.TargetId.Length > 0 ? "Speicherort fehlt" : j.TargetText),
            tage = j.Days, minute = j.Minute, wann = j.Days == 0 ? "nur von Hand" : j.When,
            art = j.Method, artname = j.MethodName, vollNach = j.FullEvery, ketten = j.KeepChains, verschluesselt = j.Encrypt, hatPasswort = j.Password.Length > 0, pruefen = j.Verify,
            letzterStart = T(j.LastRun), letzterErfolg = T(j.LastSuccess), letztesErgebnis = j.LastResult, letztesOk = j.LastOk, naechster = j.Enabled && j.Days != 0 ? T(j.NextRun(now)) : null,
            hinweis = j.QuotaWarning.Length > 0 ? j.QuotaWarning : j.QuotaInfo, laeuft = running != null && running.Running && running.JobId == j.Id,
            dateien = j.IsFiles };
    }

    /// <summary>
    /// Validates name, sources and target before touching the job list. The name-clash check and
    /// the changes run inside Dienst.UpdateJobs. An empty or unknown id creates a new job, and the
    /// returned id is the one that job carries, not the submitted one.
    /// </summary>
    private static string SaveJob(JsonObject b)
    {
        string id = S(b, "id");
        string? result = null;
        string name = S(b, "name").Trim();
        if (name.Length == 0) throw new ArgumentException("Bitte einen Namen angeben.");
        var sources = new List<string>();
        // Sources are trimmed, and empty entries and exact duplicates are dropped: ["/a", " /a ",
        // ""] becomes ["/a"].
        if (b["quellen"] is JsonArray arr)
            foreach (var node in arr)
            {
                string one = node == null ? "" : node.ToString().Trim();
                if (one.Length > 0 && !sources.Contains(one)) sources.Add(one);
            }
        if (sources.Count == 0) throw new ArgumentException("Bitte mindestens einen Ordner zum Sichern wählen.");
        foreach (string folder in sources)
            if (!folder.StartsWith("/")) throw new ArgumentException("„" + folder + "“ ist kein vollständiger Pfad (muss mit / beginnen).");
        string target = S(b, "speicherort");
        // The target must already exist among the saved targets.
        if (TargetStore.Find(target) == null) throw new ArgumentException("Bitte einen Speicherort wählen (unter „Speicherorte“ anlegen).");
        Dienst.UpdateJobs(delegate(List<BackupJob> all)
        {
            // Gleicher Name ergäbe denselben Ordner für die Sicherungen
            foreach (BackupJob other in all)
                if (other.Id != id && string.Equals(FileSystems.SafeName(other.Name), FileSystems.SafeName(name), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Es gibt schon einen Zeitplan „" + other.Name + "“ – die Sicherungen lägen im selben Ordner.");
            var job = all.Find(x => x.Id == id);
            if (job == null) { job = new BackupJob(); all.Add(job); }
            job.Name = name;
            job.Folders = string.Join('|', sources);
            job.Excludes = S(b, "ausnahmen");
            job.Vss = B(b, "snapshot");
            job.TargetId = target;
            // Keeps only the low seven bits: 200 & 127 = 72 and -1 & 127 = 127. Zero is shown as
            // manual only by JobJson.
            job.Days = I(b, "tage") & 127;
            job.Minute = Math.Max(0, Math.Min(1439, I(b, "minute")));
            job.Method = Math.Max(0, Math.Min(2, I(b, "art")));
            job.FullEvery = Math.Max(1, I(b, "vollNach"));
            job.KeepChains = Math.Max(1, I(b, "ketten"));
            job.Verify = B(b, "pruefen");
            job.Encrypt = B(b, "verschluesselt");
            string pw = S(b, "passwort");
            // An empty password field keeps the stored password, and switching encryption off
            // clears it. Encryption with neither a stored nor a new password is refused.
            if (pw.Length > 0) job.Password = pw;
            if (!job.Encrypt) job.Password = "";
            if (job.Encrypt && job.Password.Length == 0) throw new ArgumentException("Bitte ein Passwort für die Verschlüsselung angeben.");
            // Changed only when the field is present, so an edit without "aktiv" keeps the current
            // state.
            if (b["aktiv"] != null) job.Enabled = B(b, "aktiv");
            result = job.Id;
        });
        return result!;
    }

    // ------------------------------------------------------ Sicherungsorte ------------------------------------------------------

    private static object TargetJson(SavedTarget t) => new { id = t.Id, name = t.Name, standard = t.IsDefault, s3 = t.ToS3,
        ordner = t.Folder, s3Server = t.S3Endpoint, s3Bucket = t.S3Bucket, s3Praefix = t.S3Prefix, s3Zugang = t.S3AccessKey.Length > 0, s3Kennwort = t.S3Secret.Length > 0,
        sperreTage = t.S3LockDays, sperreStreng = t.S3LockCompliance, maxMbit = t.S3MaxMbit, text = t.Text, optionen = t.Options };

    /// <summary>Die Angaben des Speicherorts aus der Anzeige. Ein leeres Kennwort beim S3-Zugang heißt „nicht ändern“ –
    /// die Anzeige zeigt das Kennwort ohnehin nie.</summary>
    private static SavedTarget TargetFrom(JsonObject b)
    {
        // Starts from a clone of the saved target with this id, or from a new SavedTarget. Id,
        // Options and S3 keys the form leaves empty carry over from the saved one.
        SavedTarget? hatBislang = TargetStore.Find(S(b, "id"));
        var t = hatBislang != null ? hatBislang.Clone() : new SavedTarget();
        t.Name = S(b, "name").Trim();
        t.ToS3 = B(b, "s3");
        t.Folder = S(b, "ordner").Trim();
        t.S3Endpoint = S(b, "s3Server").Trim();
        t.S3Bucket = S(b, "s3Bucket").Trim();
        t.S3Prefix = S(b, "s3Praefix").Trim();
        if (S(b, "s3Zugang").Length > 0) t.S3AccessKey = S(b, "s3Zugang").Trim();
        // The secret is taken untrimmed, unlike the access key.
        if (S(b, "s3Kennwort").Length > 0) t.S3Secret = S(b, "s3Kennwort");
        t.S3LockDays = Math.Max(0, I(b, "sperreTage"));
        t.S3LockCompliance = B(b, "sperreStreng");
        int maxMbit = Math.Max(0, I(b, "maxMbit"));
        // A positive limit needs the "Bandbreite" license feature. 0 and negative inputs become 0
        // and skip the check.
        if (maxMbit > 0 && !License.Allows("Bandbreite")) throw new ArgumentException("Die Bandbreitenbegrenzung ist eine Pro-Funktion.");
        t.S3MaxMbit = maxMbit;
        t.IsDefault = B(b, "standard");
        if (t.ToS3)
        {
            // Both keys are checked after the merge with the stored ones, so a form that leaves
            // them empty passes when they are already saved.
            if (t.S3Endpoint.Length == 0 || t.S3Bucket.Length == 0) throw new ArgumentException("Bitte S3-Server und Bucket angeben.");
            if (t.S3AccessKey.Length == 0 || t.S3Secret.Length == 0) throw new ArgumentException("Bitte Zugangsschlüssel und geheimen Schlüssel angeben.");
            if (!t.S3Endpoint.StartsWith("http://") && !t.S3Endpoint.StartsWith("https://")) t.S3Endpoint = "https://" + t.S3Endpoint;
        }
        else if (!t.Folder.StartsWith("/"))
            throw new ArgumentException("Bitte einen vollständigen Ordnerpfad angeben (beginnt mit /).");
        // A folder target must be absolute. The folder field is not checked for S3 targets, nor
        // the S3 fields for folder targets.
        return t;
    }

    private static string SaveTarget(JsonObject b)
    {
        var t = TargetFrom(b);
        // The name is checked here and not in TargetFrom, so testing works before a name is
        // entered.
        if (t.Name.Length == 0) throw new ArgumentException("Bitte einen Namen angeben.");
        var all = TargetStore.Load();
        int i = all.FindIndex(x => x.Id == t.Id);
        if (i >= 0) all[i] = t; else all.Add(t);
        // ReferenceEquals skips only the object just placed in the list, so every other target
        // loses the default flag.
        if (t.IsDefault) foreach (var other in all) if (!ReferenceEquals(other, t)) other.IsDefault = false;
        TargetStore.Save(all);
        return t.Id;
    }

    /// <summary>Prüft einen Speicherort: bei S3 die Verbindung, Object Lock und die Quota, bei einem Ordner das
    /// Schreiben und den freien Platz.</summary>
    private static string TestTarget(SavedTarget t)
    {
        if (t.ToS3)
        {
            var s3 = new S3Client(t.Connection);
            // If the connection test fails it throws, and Handle reports the error as 400 (or 403
            // for an UnauthorizedAccessException). Object Lock is queried only when a lock period
            // is set; null means the server would not say.
            s3.Test();
            string lockNote = "";
            if (t.S3LockDays > 0)
            {
                bool? on = s3.ObjectLockEnabled();
                lockNote = on == true ? " Object Lock ist für den Bucket eingeschaltet."
                         : on == false ? " ACHTUNG: Object Lock ist für diesen Bucket nicht eingeschaltet – Sicherungen mit Sperrfrist schlagen fehl."
                         : " Object Lock: vom Server nicht abfragbar.";
            }
            var q = s3.GetQuota();
            return "Verbindung in Ordnung: Schreiben, Lesen und Löschen klappen." + lockNote + (q != null ? " Quota: " + q.Describe() + "." : "");
        }
        // Creates the folder if needed, then writes and deletes a probe file with an
        // 8-hex-character random suffix to prove write access. A permission error reaches Handle
        // as 403.
        Directory.CreateDirectory(t.Folder);
        string probe = Path.Combine(t.Folder, ".disksnap-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        File.WriteAllText(probe, "DiskSnap");
        File.Delete(probe);
        var drive = new DriveInfo(t.Folder);
        // Free space is added only when the drive reports ready.
        return "Ordner ist beschreibbar." + (drive.IsReady ? " Frei: " + Util.Size(drive.AvailableFreeSpace) + " von " + Util.Size(drive.TotalSize) + "." : "");
    }

    // ------------------------------------------------------ Sicherungen öffnen und zurückspielen ------------------------------------------------------

    private static object OpenImage(JsonObject b)
    {
        // Backslashes become slashes first, so the checks see one separator. Absolute names, and
        // any ".." at the start or before a slash, are refused: "a\..\b" becomes "a/../b" and is
        // refused.
        string name = S(b, "name").Replace('\\', '/');
        if (name.Length == 0 || name.StartsWith("/") || name.Contains("../") || name.StartsWith("..")) throw new ArgumentException("Ungültiger Name.");
        string file;
        string pw = S(b, "passwort");
        string title;
        // With a job id, the name is resolved under the job's target path, and an encrypted job's
        // stored password is used when none was sent. Otherwise it is resolved under a saved
        // target: S3 roots are joined by concatenation, folders with Path.Combine.
        if (S(b, "zeitplan").Length > 0)
        {
            var job = Dienst.Job(S(b, "zeitplan"));
            JobRunner.Prepare(job);
            file = job.TargetPath.EndsWith("/") ? job.TargetPath + name : Path.Combine(job.TargetPath, name);
            if (pw.Length == 0 && job.Encrypt) pw = job.Password;
            title = job.Name + " · " + name;
        }
        else
        {
            var target = TargetStore.Find(S(b, "speicherort")) ?? throw new KeyNotFoundException("Speicherort nicht gefunden.");
            target.Register();
            file = target.ToS3 ? target.RootPath + name : Path.Combine(target.Folder, name);
            title = target.Name + " · " + name;
        }
        // The view's Id is what later "liste", "herunterladen" and "wiederherstellen" requests
        // send as "ansicht".
        Ansicht view = Ansichten.Add(Ansicht.Open(file, title, pw));
        var h = view.Image.Header;
        var vols = new List<object>();
        for (int i = 0; i < view.Volumes.Count; i++)
            vols.Add(new { nummer = i, name = view.Volumes[i].Label, typ = view.Volumes[i].Fs, gesperrt = view.Volumes[i].Locked != null });
        // zurueck, restoring to the original place, is offered only for file backups whose
        // recorded sources begin with /.
        return new { ansicht = view.Id, title, volumes = vols, datei = h.IsFileBackup, quellen = h.FileSources, computer = h.MetaValue("computer"), erstellt = T(h.Created), zurueck = h.IsFileBackup && h.FileSources.StartsWith("/") };
    }

    /// <summary>
    /// Streams one entry of an open view: a folder as a ZIP, a file as raw bytes. Chunked transfer
    /// is used because no length is set. Busy is raised for the duration, and the cancel callback
    /// always returns false, so the copy runs until it ends or writing fails.
    /// </summary>
    private static void Download(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        Ansicht view = Ansichten.Get(req.QueryString["ansicht"]);
        int vol = int.Parse(req.QueryString["vol"] ?? "0");
        FsEntry e = view.Entry(vol, long.Parse(req.QueryString["id"] ?? "-1"));
        // An entry with an empty name, such as the root, is offered as "Sicherung".
        string name = Shown(e.Name.Length > 0 ? e.Name : "Sicherung");
        var res = ctx.Response;
        res.SendChunked = true;
        Interlocked.Increment(ref view.Busy);
        try
        {
            if (e.IsDir)
            {
                res.ContentType = "application/zip";
                res.Headers["Content-Disposition"] = Disposition(name + ".zip");
                view.Zip(vol, e, res.OutputStream, () => false);
            }
            else
            {
                res.ContentType = "application/octet-stream";
                res.Headers["Content-Disposition"] = Disposition(name);
                view.Fs(vol).CopyFile(e, res.OutputStream, null, () => false);
            }
        }
        finally { Interlocked.Decrement(ref view.Busy); }
    }

    /// <summary>Der Dateiname im Kopf – ASCII für den einfachen Dateinamen, die volle UTF-8-Schreibweise daneben.</summary>
    private static string Disposition(string name)
    {
        var ascii = new StringBuilder();
        // Control characters, characters above "~", double quotes and backslashes become "_" in
        // the plain name: "Bericht ä.pdf" becomes "Bericht _.pdf". filename* carries the
        // percent-encoded UTF-8 form for browsers that read it.
        foreach (char c in name) ascii.Append(c < ' ' || c > '~' || c == '"' || c == '\\' ? '_' : c);
        return "attachment; filename=\"" + ascii + "\"; filename*=UTF-8''" + Uri.EscapeDataString(name);
    }

    /// <summary>
    /// Validates the request, raises the view's Busy count and starts a background run. The finish
    /// callback lowers the count again, and the catch block lowers it if StartLauf itself throws.
    /// </summary>
    private static Lauf Restore(JsonObject b)
    {
        Ansicht view = Ansichten.Get(S(b, "ansicht"));
        int vol = I(b, "vol");
        var items = new List<FsEntry>();
        // Each id is parsed as a long. A non-numeric id throws before anything is started.
        if (b["ids"] is JsonArray ids) foreach (var n in ids) items.Add(view.Entry(vol, long.Parse(n.ToString())));
        bool all = items.Count == 0;
        // A missing or empty ids list means everything: the children of entry -1 of the volume.
        if (all) items.AddRange(view.Children(vol, view.Entry(vol, -1)));
        bool original = B(b, "original");
        bool overwrite = B(b, "ueberschreiben");
        string target = S(b, "ziel").Trim();
        // A target folder is required unless restoring to the original place, and it must be
        // absolute.
        if (!original && !target.StartsWith("/")) throw new ArgumentException("Bitte einen Zielordner wählen (vollständiger Pfad).");
        IFileSystem fs = view.Fs(vol);
        var archive = fs as FileArchive;
        // Only a FileArchive can restore to the original place. Other file systems go through
        // view.CopyTo into the target folder.
        if (original && archive == null) throw new ArgumentException("An den ursprünglichen Ort geht nur bei Dateisicherungen – bitte einen Zielordner wählen.");
        Interlocked.Increment(ref view.Busy);
        // Text for the run title and result: three ids give "3 Einträge aus " plus the view title.
        string what = (all ? "alles" : items.Count == 1 ? "„" + Shown(items[0].Name) + "“" : items.Count + " Einträge") + " aus " + view.Title;
        try
        {
            return Dienst.StartLauf("Wiederherstellen", "Wiederherstellung", null, "Stelle " + what + " wieder her " + (original ? "(an den ursprünglichen Ort)" : "nach " + target) + " …",
                delegate (Engine en)
                {
                    // FileRestore receives null as the target when restoring to the original
                    // place.
                    if (archive != null)
                        FileRestore.Run(archive, items, original ? null : target, overwrite, en);
                    else
                        view.CopyTo(vol, items, target, overwrite, en);
                    return "Wiederhergestellt: " + what + ".";
                },
                delegate (Lauf l, Exception? err, bool c) { Interlocked.Decrement(ref view.Busy); });
        }
        catch { Interlocked.Decrement(ref view.Busy); throw; }
    }

    /// <summary>Der Ordnerwähler: ohne Pfad die freigegebenen Ordner (DSM), sonst die Unterordner des Pfads. Fehlt die
    /// Berechtigung, sagt der Wähler das – statt eine leere Liste zu zeigen (das sieht aus wie „keine Ordner da“).</summary>
    private static object Folders(string? path)
    {
        // The share list is returned only for an empty path on a system that has volume folders.
        // Otherwise the subfolders of the given path are listed, starting at / when the path is
        // empty.
        var shares = Volumes();
        if (string.IsNullOrEmpty(path) && shares.Count > 0) return Shares(shares);   // freigegebene Ordner (DSM)

        // GetFullPath resolves ".." and relative parts, so "/volume1/a/../b" becomes "/volume1/b".
        string dir = string.IsNullOrEmpty(path) ? "/" : Path.GetFullPath(path);
        string[] subs;
        // A permission error becomes 403 with the grant hint, and a missing folder becomes 404.
        try { subs = Directory.GetDirectories(dir); }
        catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException(NoAccess(dir)); }
        catch (DirectoryNotFoundException) { throw new KeyNotFoundException("Den Ordner „" + dir + "“ gibt es nicht."); }
        var dirs = new List<string>();
        foreach (var d in subs)
        {
            string n = Path.GetFileName(d);
            // Names starting with @, #recycle and #snapshot are hidden everywhere; proc, sys, dev
            // and run are hidden only at the root.
            if (n.StartsWith("@") || n == "#recycle" || n == "#snapshot") continue;
            if (dir == "/" && (n == "proc" || n == "sys" || n == "dev" || n == "run")) continue;
            dirs.Add(n);
        }
        dirs.Sort(StringComparer.CurrentCultureIgnoreCase);
        string? parent = dir == "/" ? null : Path.GetDirectoryName(dir);
        // "ueber" is the target of the up button: null at /. It is the empty string when the
        // folder is a volume or a direct child of one, which leads back to the share list.
        if (shares.Count > 0 && (shares.Contains(dir) || shares.Contains(parent))) parent = "";
        var list = new List<object>();
        // Paths are built by string so the root gives "/volume1", not "//volume1".
        foreach (var d in dirs) list.Add(new { name = d, path = (dir == "/" ? "" : dir) + "/" + d });
        return new { pfad = dir, ueber = parent, zeilen = list };
    }

    private static List<string> Volumes()
    {
        var l = new List<string>();
        // Only top-level folders named like volume1, volumeUSB1 or volumeSATA2 count. An error
        // reading / leaves the list empty, so Folders then browses from / instead.
        try { foreach (var d in Directory.GetDirectories("/")) if (Regex.IsMatch(Path.GetFileName(d), "^volume(USB|SATA)?[0-9]+$")) l.Add(d); }
        catch (Exception) { }
        l.Sort(StringComparer.Ordinal);
        return l;
    }

    private static object Shares(List<string> vols)
    {
        var list = new List<object>();
        bool broken = false;
        foreach (var vol in vols)
        {
            string[] entries;
            // An unreadable volume is skipped without notice.
            try { entries = Directory.GetDirectories(vol); } catch (Exception) { continue; }
            Array.Sort(entries, StringComparer.CurrentCultureIgnoreCase);
            foreach (var d in entries)
            {
                string n = Path.GetFileName(d);
                // Names starting with @, # or ., and lost+found, are not offered as shares.
                if (n.StartsWith("@") || n.StartsWith("#") || n.StartsWith(".") || n == "lost+found") continue;
                bool ok = true;
                // Reading the first entry tests read access. An exception greys out the share and
                // adds the grant hint to the answer. volume is named only when there is more than
                // one.
                try { using var it = Directory.EnumerateFileSystemEntries(d).GetEnumerator(); it.MoveNext(); }
                catch (Exception) { ok = false; broken = true; }
                list.Add(new { name = n, path = d, volume = vols.Count > 1 ? Path.GetFileName(vol) : null, lesen = ok, schreiben = ok && Writable(d) });
            }
        }
        return new { pfad = "", ueber = null as string, zeilen = list, hinweis = broken ? "Ausgegraute Ordner darf DiskSnap noch nicht lesen. " + GrantHint() : null };
    }

    /// <summary>Kann DiskSnap in den Ordner schreiben – etwa zum Zurückspielen dorthin?</summary>
    private static bool Writable(string dir)
    {
        if (!OperatingSystem.IsLinux()) return true;
        // On non-Linux systems, or if the libc call itself fails, the folder is assumed writable.
        // Mode 3 is W_OK|X_OK in POSIX access(2): write and search permission on the directory. 0
        // means granted.
        try { return access(dir, 3) == 0; } catch (Exception) { return true; }
    }

    /// <summary>Die Meldung bei fehlendem Zugriff, mit dem Hinweis, wie man ihn gewährt.</summary>
    private static string NoAccess(string p) { return "Kein Zugriff auf „" + p + "“. " + GrantHint(); }

    /// <summary>
    /// With a DSM secret, the hint gives DSM permission steps. Otherwise it is a general note about
    /// the process user and container mounts.
    /// </summary>
    public static string GrantHint()
    {
        if (DsmSecret == null)
            return "Der Ordner muss für den Benutzer lesbar sein, unter dem DiskSnap läuft (bei Docker: in den Container eingebunden).";
        return "Freigeben in DSM: Systemsteuerung → Freigegebener Ordner → Ordner wählen → Bearbeiten → Berechtigungen → oben „Systeminterner Benutzer“ → „DiskSnap“: Lesen (zum Zurückspielen dorthin: Lesen/Schreiben).";
    }

    // ------------------------------------------------------ Übersicht ------------------------------------------------------

    private static object Overview()
    {
        // Settings are reloaded on every call, so changes from "uebersicht/einstellungen" take
        // effect. Reports are read only with a target and the "Übersicht" license. A read error is
        // returned as "fehler" instead of failing the request, and rows gathered before it are
        // still sent. ReadAll fills files, which is sent as nichtLesbar.
        OverviewSettings.Load();
        var target = OverviewSettings.Target;
        var files = new List<string>();
        var rows = new List<object>();
        string? fehler = null;
        if (target != null && License.Allows("Übersicht"))
        {
            var now = DateTime.Now;
            try
            {
                foreach (var s in StatusReport.ReadAll(target, files))
                {
                    string note;
                    int state = s.State(now, out note);
                    rows.Add(new { pc = s.Pc, version = s.Version, windows = s.Windows, gemeldet = T(s.Reported), stand = state, standText = note,
                        letzterErfolg = T(s.LastSuccess), zeitplaene = s.Jobs.ConvertAll<object>(j => new { name = j.Name, art = j.Kind, quelle = j.Source, ziel = j.Target, wann = j.When, aktiv = j.Enabled, ok = j.Ok, ergebnis = j.Result, letzterStart = T(j.LastRun), letzterErfolg = T(j.LastSuccess), ueberfaellig = j.Overdue(now) }) });
                }
            }
            catch (Exception ex) { fehler = ex.Message; }
        }
        return new { speicherort = OverviewSettings.TargetId, melden = OverviewSettings.Report, lizenziert = License.Allows("Übersicht"), einzeln = rows, nichtLesbar = files, fehler };
    }

    // ------------------------------------------------------ Bausteine ------------------------------------------------------

    /// <summary>Macht den Ersatz im Namen rückgängig (＼ steht dort für \).</summary>
    private static string Shown(string? name) { return (name ?? "").Replace('＼', '\\'); }

    /// <summary>
    /// MinValue and MaxValue mean "no date" and become null. Other values are formatted with a
    /// 24-hour clock to the second, without a time zone.
    /// </summary>
    private static string? T(DateTime t) => t == DateTime.MinValue || t == DateTime.MaxValue ? null : t.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>Liest mit weiter offenem Schreibzugriff – für Protokolle, die gerade beschrieben werden.</summary>
    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite | Delete lets the writer keep the file open, and even delete it,
        // while this read runs.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var r = new StreamReader(fs, Encoding.UTF8);
        return r.ReadToEnd();
    }

    private static string ReadBody(HttpListenerRequest req, int max)
    {
        // A declared length above max is refused early. An unknown length (-1, for example with
        // chunked bodies) passes and is limited by the read loop.
        if (req.ContentLength64 > max) throw new ArgumentException("Anfrage zu groß.");
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        // The buffer holds max+1 characters, so one character beyond the limit can be detected.
        // Reading stops once more than max have arrived or the stream ends. The limit counts
        // decoded characters, not bytes.
        var buf = new char[max + 1];
        int read = 0, n;
        while (read <= max && (n = r.Read(buf, read, buf.Length - read)) > 0) read += n;
        if (read > max) throw new ArgumentException("Anfrage zu groß.");
        return new string(buf, 0, read);
    }

    private static JsonObject Body(HttpListenerRequest req)
    {
        string text = ReadBody(req, 1024 * 1024);
        // An empty or whitespace-only body gives an empty object, and so does JSON that is not an
        // object, such as an array. Malformed JSON throws JsonException, which is answered with
        // 400.
        if (text.Trim().Length == 0) return new JsonObject();
        return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    /// <summary>
    /// A JSON string yields its raw value; other nodes yield their JSON text. A missing key or JSON
    /// null gives "".
    /// </summary>
    private static string S(JsonObject o, string k) => o[k] is JsonNode n ? n.ToString() : "";
    /// <summary>
    /// Anything that does not parse as an int, including "1.5" and missing fields, becomes 0.
    /// </summary>
    private static int I(JsonObject o, string k) => int.TryParse(S(o, k), out int n) ? n : 0;
    /// <summary>
    /// True for JSON true, the number 1, or the strings "true" and "1". Everything else, including
    /// "yes", is false.
    /// </summary>
    private static bool B(JsonObject o, string k) => o[k] is JsonNode n && (n.ToString() == "true" || n.ToString() == "1");

    private static void Send(HttpListenerContext ctx, object o) => Send(ctx, o, 200);

    /// <summary>
    /// ContentLength64 is set before writing, so the written bytes match it exactly. JsonOpts
    /// leaves non-ASCII characters such as umlauts unescaped.
    /// </summary>
    private static void Send(HttpListenerContext ctx, object o, int status)
    {
        byte[] b = JsonSerializer.SerializeToUtf8Bytes(o, JsonOpts);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
    }

    private static void TrySend(HttpListenerResponse res, int status, object o)
    {
        // Used on error paths. Every failure here, such as headers already sent or a closed
        // connection, is swallowed so Handle can still close the response. No content length is
        // set.
        try { byte[] b = JsonSerializer.SerializeToUtf8Bytes(o, JsonOpts); res.StatusCode = status; res.ContentType = "application/json; charset=utf-8"; res.OutputStream.Write(b, 0, b.Length); } catch { }
    }

    private static void SendText(HttpListenerContext ctx, string text)
    {
        // The status is left at its default, normally 200.
        byte[] b = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.ContentLength64 = b.Length;
        ctx.Response.OutputStream.Write(b, 0, b.Length);
    }
}
