/*
 * Starts the server: sets up the Linux file source, or runs only the self test when asked.
 * Otherwise it reads the port and DSM secret from the environment, loads settings and license, and
 * starts the scheduler and the web server.
 */
using System.Security.Cryptography;
using DiskSnap.Server;

namespace DiskSnap;

static class Program
{
    static int Main(string[] args)
    {
        if (!Util.IsWindows) FolderSource.Files = new LinuxFiles();
        if (Array.IndexOf(args, "--selbsttest") >= 0) return SelfTest.Run(Console.WriteLine) ? 0 : 1;

        // A missing or non-numeric DISKSNAP_PORT falls back to 8080.
        int port = int.TryParse(Environment.GetEnvironmentVariable("DISKSNAP_PORT"), out int p) ? p : 8080;
        string secret = Environment.GetEnvironmentVariable("DISKSNAP_DSM_SECRET");
        Web.DsmSecret = string.IsNullOrEmpty(secret) ? null : secret;
        Directory.CreateDirectory(Util.ConfigDir);
        ServerSettings.Load();
        if (ServerSettings.DeviceName.Length > 0) Util.MachineName = ServerSettings.DeviceName;
        License.Find();
        if (!Util.IsWindows) { JobStore.ProtectHook = Secrets.Protect; JobStore.UnprotectHook = Secrets.Unprotect; }
        FolderSource.AccessHint = Web.GrantHint();
        if (ServerSettings.PasswordHash.Length == 0)
        {
            // While no password is set, each start creates a new 10-character code, written both
            // to einrichtungscode.txt and to the console.
            Web.SetupCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 10);
            File.WriteAllText(Path.Combine(Util.ConfigDir, "einrichtungscode.txt"), Web.SetupCode + "\n");
            Console.WriteLine("Einrichtungscode: " + Web.SetupCode + " (auch in " + Path.Combine(Util.ConfigDir, "einrichtungscode.txt") + ")");
        }
        Dienst.StartScheduler();
        Web.Run(port, Web.DsmSecret != null);
        return 0;
    }
}
