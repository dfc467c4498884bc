/*
 * Runs the S3 paths against a local s3rver started with a bucket named sicherung. The constructor
 * climbs from the test binary's folder to the folder that holds stubs/s3 and takes a free loopback
 * port. It then starts s3rver under node and blocks until the server reports that it is listening.
 * Dispose kills the process tree and deletes the bucket folder. One test drives target checking
 * and saving through the real server process. The other runs full and incremental file backups
 * straight into the bucket, then reads, verifies and prunes them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace DiskSnap.Tests;

/// <summary>S3 targets against s3rver (stubs/s3), started on a free loopback port and stopped after.</summary>
public class S3Tests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("disksnap-s3").FullName;
    readonly Process s3rver;
    readonly string endpoint;

    public S3Tests()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "s3"))) root = Path.GetDirectoryName(root);
        // Binding to port 0 lets the OS pick a free port, which is read and released again for
        // s3rver to take.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Directory.CreateDirectory(Path.Combine(dir, "buckets"));
        var psi = new ProcessStartInfo("node", $"{Path.Combine(root, "stubs", "s3", "node_modules", "s3rver", "bin", "s3rver.js")} -d {Path.Combine(dir, "buckets")} -a 127.0.0.1 -p {port} --configure-bucket sicherung")
        { RedirectStandardOutput = true, RedirectStandardError = true };
        s3rver = Process.Start(psi);
        // Error output is drained into a handler that does nothing, so s3rver cannot block on a
        // full error pipe.
        s3rver.ErrorDataReceived += (_, _) => { };
        s3rver.BeginErrorReadLine();
        string line;
        // A null line means s3rver ended before reporting that it listens, and the assertion below
        // then fails.
        while ((line = s3rver.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
        Assert.NotNull(line);
        Task.Run(() => s3rver.StandardOutput.ReadToEnd());            // keeps its log from filling the pipe
        endpoint = "http://127.0.0.1:" + port;
    }

    public void Dispose()
    {
        try { s3rver.Kill(true); s3rver.WaitForExit(); } catch { }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void TargetIsTestedAndRefusedWithAnUnknownKey()
    {
        using var s = new ServerProcess();
        s.Setup();
        var target = new { name = "S3", s3 = true, s3Server = endpoint, s3Bucket = "sicherung", s3Zugang = "S3RVER", s3Kennwort = "S3RVER" };
        Assert.StartsWith("Verbindung in Ordnung", s.Ok(s.Post("api/speicherort/testen", target))["detail"].ToString());
        string id = s.Ok(s.Post("api/speicherort", target))["id"].ToString();
        // The listing reports the stored secret only as a flag that is true when a secret is set.
        Assert.True((bool)s.Ok(s.Get("api/speicherorte"))[0]["s3Kennwort"]);
        // With the saved target's id and no credentials in the request, the test still succeeds,
        // so the server falls back to the stored access key and secret.
        Assert.StartsWith("Verbindung in Ordnung", s.Ok(s.Post("api/speicherort/testen", new { id, name = "S3", s3 = true, s3Server = endpoint, s3Bucket = "sicherung" }))["detail"].ToString());
        // s3rver checks the access key but not a V4 signature, so a wrong key stands for wrong credentials.
        Assert.Contains("InvalidAccessKeyId", ServerProcess.Error(s.Post("api/speicherort/testen", target with { s3Zugang = "FALSCH" }), HttpStatusCode.BadRequest));
    }

    [Fact]
    public void FileBackupsIntoABucketReadBackVerifyAndAreCleanedUp()
    {
        // FileBackupRunner reads source folders through this static hook, so it is set before any
        // backup runs.
        FolderSource.Files = new LinuxFiles();
        string src = Path.Combine(dir, "quelle");
        Directory.CreateDirectory(src);
        var big = new byte[20 << 20];                                  // above the 16 MiB first part: multi-part upload
        new Random(11).NextBytes(big);
        File.WriteAllBytes(Path.Combine(src, "gross.bin"), big);
        File.WriteAllText(Path.Combine(src, "a.txt"), "erste Fassung");
        // KeepChains = 1 is what makes Cleanup at the end remove the older chain.
        var j = new BackupJob { Name = "Bucket", ToS3 = true, S3Endpoint = endpoint, S3Bucket = "sicherung", S3Prefix = "nas",
            S3AccessKey = "S3RVER", S3Secret = "S3RVER", Folders = src, Vss = false, Method = 1, FullEvery = 2, KeepChains = 1 };
        // Prepare fills in TargetPath, and each image name is appended to it.
        JobRunner.Prepare(j);
        Assert.StartsWith("s3://", j.TargetPath);
        var e = new Engine();
        // Kind 1 is a full backup and 3 an incremental one. VerifyAfter makes each run check its
        // image, and the returned options carry the image path used as the next parent.
        BackupOptions Run(string name, int kind, string parent)
        {
            var o = new BackupOptions { ImagePath = j.TargetPath + name, Kind = kind, ParentPath = parent, VerifyAfter = true };
            FileBackupRunner.Run(e, j.FileSpec, o);
            return o;
        }
        var full = Run("2026-01-01_100000_voll.dsnap", 1, null);
        File.WriteAllText(Path.Combine(src, "a.txt"), "zweite Fassung");
        var incr = Run("2026-01-02_100000_inkr.dsnap", 3, full.ImagePath);

        var list = JobRunner.ListBackups(j);
        Assert.Equal(new[] { 1, 3 }, list.Select(b => b.Kind));
        // Only a.txt changed, so the incremental must not hold big.bin's 20 MiB again and stays
        // under a quarter of the full image.
        Assert.True(list[1].Image.Size < list[0].Image.Size / 4);
        var a = FileBackupRunner.Open(incr.ImagePath, out var img);
        using (img)
        {
            Assert.IsType<ImageDiskSource>(img);
            FsEntry d = a.Root;
            // src is absolute, so "LINUX" + src splits into LINUX and then each folder name.
            // "/tmp/x/quelle" gives LINUX, tmp, x, quelle.
            foreach (var part in ("LINUX" + src).Split('/')) d = a.Children(d).Single(x => x.Name == part);
            foreach (var (name, want) in new[] { ("gross.bin", big), ("a.txt", Encoding.UTF8.GetBytes("zweite Fassung")) })
            {
                var ms = new MemoryStream();
                // big.bin is unchanged since the full backup, so reading it through the
                // incremental also depends on the parent image in the bucket.
                a.CopyFile(a.Children(d).Single(x => x.Name == name), ms, null, () => false);
                Assert.Equal(want, ms.ToArray());
            }
        }
        e.Verify(incr.ImagePath);

        Run("2026-01-03_100000_voll.dsnap", 1, null);
        // After the third run there are two chains, and keeping one leaves only the newest full
        // backup.
        JobRunner.Cleanup(j, e);
        Assert.Equal(new[] { "2026-01-03_100000_voll.dsnap" }, JobRunner.ListBackups(j).Select(b => b.Image.Name));
    }
}
