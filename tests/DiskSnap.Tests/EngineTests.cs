/*
 * Exercises the backup engine end to end on temporary files. Each test instance gets its own temp
 * folder, which Dispose removes, and the constructor sets FolderSource.Files to LinuxFiles. File
 * backups go through Backup, which runs FileBackupRunner, and Contents compares each result with
 * Expected, a snapshot of the source in the same key form. Further tests cover encrypted chains
 * and verification, a parent of another size, JobRunner's chain and cleanup rules, a used-only
 * image of an MBR disk with ext4, and a HyperV incremental written to another folder.
 */
using System.Text;
using Xunit;

namespace DiskSnap.Tests;

/// <summary>Writing and reading .dsnap images: file backups through FileBackupRunner, disk images, chain rules.</summary>
public class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("disksnap-engine").FullName;
    readonly List<string> log = new();

    public EngineTests() { FolderSource.Files = new LinuxFiles(); }

    public void Dispose() => Directory.Delete(dir, true);

    string Src => Path.Combine(dir, "quelle");

    Engine NewEngine()
    {
        var e = new Engine();
        e.Logged += log.Add;
        return e;
    }

    void Write(string rel, byte[] data)
    {
        string p = Path.Combine(Src, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, data);
    }

    /// <summary>
    /// Fixed seeds make the data the same from run to run.
    /// </summary>
    static byte[] Random(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    BackupOptions Backup(string name, int kind, string parent = null, string password = null)
    {
        // Images go under dir/ziel. Kind is 1 for full, 2 for differential and 3 for incremental,
        // as the test file names show.
        var o = new BackupOptions { ImagePath = Path.Combine(dir, "ziel", name), Kind = kind, ParentPath = parent, ImagePassword = password };
        FileBackupRunner.Run(NewEngine(), new FileBackupSpec { Sources = { Src }, UseVss = false }, o);
        return o;
    }

    /// <summary>Every file and folder of the backup, by its original path, with the file bytes.</summary>
    static Dictionary<string, byte[]> Contents(string image)
    {
        var a = FileBackupRunner.Open(image, out var src);
        using (src)
        {
            var r = new Dictionary<string, byte[]>();
            void Walk(FsEntry d, string path)
            {
                foreach (var e in a.Children(d))
                {
                    string p = path + "/" + e.Name;
                    // Folders are keyed with a trailing '/' and a null value. Files are keyed by
                    // path with their bytes, after the copied length is checked against the
                    // recorded size.
                    if (e.IsDir) { r[p + "/"] = null; Walk(e, p); continue; }
                    var ms = new MemoryStream();
                    a.CopyFile(e, ms, null, () => false);
                    Assert.Equal(e.Size, ms.Length);
                    r[p] = ms.ToArray();
                }
            }
            Walk(a.Root, "");
            return r;
        }
    }

    /// <summary>The source folder as it is now, in the form of Contents (with the folders above it).</summary>
    Dictionary<string, byte[]> Expected()
    {
        var r = new Dictionary<string, byte[]>();
        string up = "";
        r["/LINUX/"] = null;
        // Adds every folder above Src, because the backup records full paths. Example: Src /a/b
        // adds /LINUX/, /LINUX/a/ and /LINUX/a/b/.
        foreach (var part in Src.Split('/', StringSplitOptions.RemoveEmptyEntries)) { up += "/" + part; r["/LINUX" + up + "/"] = null; }
        foreach (var d in Directory.EnumerateDirectories(Src, "*", SearchOption.AllDirectories)) r["/LINUX" + d + "/"] = null;
        foreach (var f in Directory.EnumerateFiles(Src, "*", SearchOption.AllDirectories)) r["/LINUX" + f] = File.ReadAllBytes(f);
        return r;
    }

    static void AssertSame(Dictionary<string, byte[]> want, Dictionary<string, byte[]> got)
    {
        // Key sets are compared in ordinal order first, so a missing or extra entry fails before
        // any byte comparison.
        Assert.Equal(want.Keys.OrderBy(k => k, StringComparer.Ordinal), got.Keys.OrderBy(k => k, StringComparer.Ordinal));
        foreach (var k in want.Keys) Assert.Equal(want[k], got[k]);
    }

    [Fact]
    public void FileBackupFullThenIncrementalAndDifferential()
    {
        Write("a.txt", Encoding.UTF8.GetBytes("erste Fassung\n"));
        Write("gross.bin", Random(8 << 20, 1));
        Write("sub/b.txt", Encoding.UTF8.GetBytes("bleibt\n"));
        Write("weg.txt", Encoding.UTF8.GetBytes("wird gelöscht\n"));
        FileSystemTests.Run("mkfifo", Path.Combine(Src, "rohr"));          // would block a reader: left out
        File.CreateSymbolicLink(Path.Combine(Src, "verweis"), "/etc");    // a link to a folder is not followed
        var full = Backup("2026-01-01_100000_voll.dsnap", 1);
        // The pipe and the link are deleted only after the full backup, so Expected, built
        // afterwards, checks that both were left out.
        File.Delete(Path.Combine(Src, "rohr"));
        File.Delete(Path.Combine(Src, "verweis"));
        var atFull = Expected();
        AssertSame(atFull, Contents(full.ImagePath));
        Assert.Equal(1, full.Result.Kind);

        Write("a.txt", Encoding.UTF8.GetBytes("zweite, längere Fassung\n"));
        Write("sub/neu.txt", Encoding.UTF8.GetBytes("neu\n"));
        File.Delete(Path.Combine(Src, "weg.txt"));
        var incr = Backup("2026-01-02_100000_inkr.dsnap", 3, full.ImagePath);
        AssertSame(Expected(), Contents(incr.ImagePath));
        // The full image must still read as before, so an incremental based on it has not changed
        // it.
        AssertSame(atFull, Contents(full.ImagePath));

        Write("sub/b.txt", Encoding.UTF8.GetBytes("geändert\n"));
        var diff = Backup("2026-01-03_100000_diff.dsnap", 2, full.ImagePath);
        AssertSame(Expected(), Contents(diff.ImagePath));
        Assert.Equal(full.Result.ImageId, diff.Result.ParentId);
        Assert.Equal(full.Result.ImageId, incr.Result.BaseId);

        long fullSize = new FileInfo(full.ImagePath).Length;
        // gross.bin is 8 MiB of unchanged random data, so an incremental or differential under a
        // quarter of the full size shows that the file was not stored again.
        Assert.True(new FileInfo(incr.ImagePath).Length < fullSize / 4);
        Assert.True(new FileInfo(diff.ImagePath).Length < fullSize / 4);
    }

    [Fact]
    public void EncryptedChainNeedsItsPasswordAndVerifyCatchesAFlippedByte()
    {
        Write("geheim.txt", Encoding.UTF8.GetBytes("vertraulich\n"));
        var full = Backup("2026-01-01_100000_voll.dsnap", 1, password: "richtig");
        Write("geheim.txt", Encoding.UTF8.GetBytes("noch vertraulicher\n"));
        var incr = Backup("2026-01-02_100000_inkr.dsnap", 3, full.ImagePath, "richtig");
        // Reading the raw image as Latin1 checks that the plain text appears nowhere in the file.
        Assert.DoesNotContain("vertraulich", File.ReadAllText(full.ImagePath, Encoding.Latin1));

        // Removing the stored keys makes the chain unreadable until UnlockChain gets the right
        // password; a wrong password returns false instead of throwing.
        foreach (var o in new[] { full, incr }) ImageKeys.Remove(o.ImagePath, o.Result);
        Assert.ThrowsAny<Exception>(() => Contents(incr.ImagePath));
        Assert.False(ImageKeys.UnlockChain(incr.ImagePath, "falsch"));
        Assert.True(ImageKeys.UnlockChain(incr.ImagePath, "richtig"));
        AssertSame(Expected(), Contents(incr.ImagePath));

        // Verify passes on the intact image first, so the later failure comes only from the one
        // flipped bit.
        NewEngine().Verify(incr.ImagePath);
        using (var f = new FileStream(incr.ImagePath, FileMode.Open))
        {
            f.Position = 4096 + 21;                        // payload of block 0
            int b = f.ReadByte();
            f.Position = 4096 + 21;
            f.WriteByte((byte)(b ^ 1));
        }
        Assert.Contains("Prüfung fehlgeschlagen", Assert.Throws<InvalidDataException>(() => NewEngine().Verify(incr.ImagePath)).Message);
    }

    [Fact]
    public void ParentOfAnotherSizeAsksForAFullBackup()
    {
        string small = Path.Combine(dir, "klein.img"), big = Path.Combine(dir, "gross.img");
        File.WriteAllBytes(small, Random(2 << 20, 2));
        File.WriteAllBytes(big, Random(3 << 20, 3));
        string parent = Path.Combine(dir, "p.dsnap");
        using (var s = new RawFileSource(small)) NewEngine().Backup(new BackupOptions { Source = s, ImagePath = parent, Kind = 1 });
        using var b = new RawFileSource(big);
        // The parent holds 2 MiB and the new source 3 MiB, so an incremental against that parent
        // is refused.
        var ex = Assert.Throws<InvalidDataException>(() =>
            NewEngine().Backup(new BackupOptions { Source = b, ImagePath = Path.Combine(dir, "c.dsnap"), Kind = 3, ParentPath = parent }));
        Assert.Contains("Vollsicherung ist nötig", ex.Message);
        // The refused incremental must leave no partial image behind.
        Assert.False(File.Exists(Path.Combine(dir, "c.dsnap")));
    }

    [Fact]
    public void ChainRules()
    {
        var j = new BackupJob { Name = "Job", Folder = dir, Method = 1, FullEvery = 3, KeepChains = 1 };
        Directory.CreateDirectory(j.TargetPath);
        void Add(string name) => File.WriteAllText(Path.Combine(j.TargetPath, name), "");

        // There are no backups yet, so the first kind is full.
        Assert.Equal(1, JobRunner.NextKind(j, JobRunner.ListBackups(j), out var parent));
        Add("2026-01-01_090000_inkr.dsnap");                    // without a full before it: not part of a chain
        Add("2026-01-02_100000_voll.dsnap");
        Add("2026-01-03_100000_inkr.dsnap");
        var list = JobRunner.ListBackups(j);
        // The incremental with no full before it is not listed, which leaves the full and its
        // incremental.
        Assert.Equal(new[] { 1, 3 }, list.Select(b => b.Kind));
        // Method 1 continues with an incremental whose parent is the newest image. Method 2 below
        // takes the full as the parent of a differential.
        Assert.Equal(3, JobRunner.NextKind(j, list, out parent));
        Assert.Equal("2026-01-03_100000_inkr.dsnap", parent.Image.Name);

        j.Method = 2;
        Assert.Equal(2, JobRunner.NextKind(j, list, out parent));
        Assert.Equal("2026-01-02_100000_voll.dsnap", parent.Image.Name);

        // With the differential added, the chain holds three images: full, incremental and
        // differential.
        Add("2026-01-04_100000_diff.dsnap");
        Assert.Equal(1, JobRunner.NextKind(j, JobRunner.ListBackups(j), out parent));   // FullEvery reached
        Assert.Null(parent);

        Add("2026-01-05_100000_voll.dsnap");
        // KeepChains 1 keeps only the newest chain. The old full goes with its incremental and
        // differential, while the stray incremental, which belongs to no chain, stays.
        JobRunner.Cleanup(j, NewEngine());
        Assert.Equal(new[] { "2026-01-01_090000_inkr.dsnap", "2026-01-05_100000_voll.dsnap" },
            Directory.GetFiles(j.TargetPath).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void DiskImageWithMbrAndExt4KeepsItsUsedParts()
    {
        Write("a.txt", Encoding.UTF8.GetBytes("auf der Partition\n"));
        Write("gross.bin", Random(1 << 20, 4));
        string fs = Path.Combine(dir, "ext4.img");
        using (var f = File.Create(fs)) f.SetLength(63 << 20);
        FileSystemTests.Run("mke2fs", $"-q -F -t ext4 -d {Src} {fs}");

        string disk = Path.Combine(dir, "platte.img");
        var mbr = new byte[512];
        // One MBR partition entry sits at offset 446: the type byte at +4, start sector 2048 at +8
        // and 63 << 11 = 129024 sectors at +12. With 512-byte sectors, 2048 is 1 MiB, matching the
        // copy position below, and 129024 is 63 MiB. Bytes 510 and 511 hold the boot signature.
        mbr[446 + 4] = 0x83;
        BitConverter.GetBytes(2048u).CopyTo(mbr, 446 + 8);
        BitConverter.GetBytes((uint)(63 << 11)).CopyTo(mbr, 446 + 12);
        mbr[510] = 0x55; mbr[511] = 0xAA;
        using (var d = File.Create(disk))
        {
            d.Write(mbr);
            d.Position = 1 << 20;
            using (var f = File.OpenRead(fs)) f.CopyTo(d);
        }
        string image = Path.Combine(dir, "platte.dsnap");
        using (var s = new RawFileSource(disk))
            NewEngine().Backup(new BackupOptions { Source = s, ImagePath = image, UsedOnly = true, Kind = 1 });

        byte[] original = File.ReadAllBytes(disk);
        using var img = new RandomImage(image, null);
        int skipped = 0;
        for (long i = 0; i < img.Header.ChunkCount; i++)
        {
            var c = img.GetResolved(i);
            // Type 0 blocks were skipped as unused. A null Data means the block must be all zeros
            // in the original; otherwise the bytes must match.
            if (c.Type == 0) { skipped++; continue; }
            var want = original.AsSpan((int)(i * img.Header.ChunkSize), c.Length);
            Assert.True(c.Data == null ? !want.ContainsAnyExcept((byte)0) : want.SequenceEqual(c.Data), "Block " + i);
        }
        // More than 32 skipped blocks shows that UsedOnly really left out free space.
        Assert.True(skipped > 32, skipped + " Blöcke übersprungen");

        using var src = VirtualDisks.Open(image);
        var part = VirtualDisks.Describe(src, "Test").Partitions.Single();
        // Reading through the partition's offset in the image-backed disk checks that the stored
        // blocks are enough to open the filesystem and read the files back.
        var target = FileSystems.Targets((o, b, off, n) => src.Read(part.Offset + o, b, off, n), part.Length, "Partition 1", 0).Single();
        var v = FileSystems.Open(target.Read, _ => { }, () => false);
        foreach (var name in new[] { "a.txt", "gross.bin" })
        {
            var ms = new MemoryStream();
            v.CopyFile(v.Children(v.Root).Single(e => e.Name == name), ms, null, () => false);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Src, name)), ms.ToArray());
        }
    }

    [Fact]
    public void HyperVIncrementalInAnotherFolderFindsItsParent()
    {
        string disk = Path.Combine(dir, "vm.img");
        File.WriteAllBytes(disk, Random(1 << 20, 6));
        var vm = new HyperV.VmInfo { Name = "Test", State = "Off", Generation = 2, Disks = { new HyperV.VmDisk { ControllerType = "SCSI", Path = disk } } };
        HyperV.Backup(vm, Path.Combine(dir, "voll"), 1, null, null, false, NewEngine());
        string manifest = Directory.GetFiles(Path.Combine(dir, "voll"), "*" + HyperV.ManifestSuffix).Single();
        // The incremental, written to another folder, finds its parent through the manifest path
        // and reports Kind 3.
        Assert.Equal(3, HyperV.Backup(vm, Path.Combine(dir, "inkr"), 3, manifest, null, false, NewEngine()).Kind);
    }
}
