/*
 * Builds small ext4, ext2, XFS, Btrfs, NTFS and LUKS images with the system's formatting tools and
 * checks what FileSystems reads back from them. The constructor writes three seeded files, one of
 * them in a subfolder, into a per-test temp folder. Each test points a tool at that folder and
 * then reads the image only through a ReadFn built on RandomAccess. AssertFiles checks that each
 * file is listed with its size and copies out with its exact bytes. AssertAnalyzeKeepsFiles runs
 * the same check on a copy that holds only the clusters Analyze marked. The LUKS theory checks
 * unlocking and the recovered master key instead.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace DiskSnap.Tests;

/// <summary>Volume images made at test time with Debian's tools, read through FileSystems.</summary>
public class FileSystemTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own temp folder, and
    /// Dispose deletes it again.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("disksnap-fs").FullName;
    /// <summary>
    /// Keys are slash-separated paths relative to the source folder. They serve both to lay out the
    /// files on disk and as the expected names and bytes when reading back.
    /// </summary>
    readonly Dictionary<string, byte[]> files = new();

    public FileSystemTests()
    {
        // A fixed seed makes big.bin the same 300,000 bytes on every run.
        var rng = new Random(5);
        var big = new byte[300_000];
        rng.NextBytes(big);
        files["a.txt"] = Encoding.UTF8.GetBytes("hallo Welt\n");
        files["big.bin"] = big;
        files["sub/b.txt"] = Encoding.UTF8.GetBytes("im Unterordner\n");
        foreach (var f in files)
        {
            string p = Path.Combine(dir, "src", f.Key);
            // "sub/b.txt" carries its folder in the key, so its parent folder has to be created
            // before the write.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, f.Value);
        }
    }

    public void Dispose() => Directory.Delete(dir, true);

    string Src => Path.Combine(dir, "src");

    /// <summary>
    /// Creates an image of the given size without writing data, so its content reads as zeros. The
    /// kept-bytes copy relies on that for every unmarked cluster.
    /// </summary>
    string Image(string name, long size)
    {
        string p = Path.Combine(dir, name);
        using (var fs = File.Create(p)) fs.SetLength(size);
        return p;
    }

    internal static void Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi);
        // Standard error is read asynchronously while standard output is read to its end. A tool
        // that fills one pipe while the other is being drained therefore cannot block, and both
        // texts go into the failure message.
        string err = p.StandardError.ReadToEndAsync().Result + p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, exe + " " + args + ": " + err);
    }

    /// <summary>
    /// Adapts a file handle to the ReadFn delegate the library reads through. Each call reads count
    /// bytes into buf at off from an absolute offset, with no shared stream position.
    /// </summary>
    static ReadFn Reader(Microsoft.Win32.SafeHandles.SafeFileHandle h)
        => (offset, buf, off, count) => RandomAccess.Read(h, buf.AsSpan(off, count), offset);

    /// <summary>Every file put in is listed with its size and copies out with its exact bytes.</summary>
    void AssertFiles(string image, string fs, IEnumerable<string> names)
    {
        using var h = File.OpenHandle(image);
        ReadFn read = Reader(h);
        // Detect must name the expected file system before Open is tried. Open gets a callback
        // that ignores its argument and a predicate that always returns false.
        Assert.Equal(fs, FileSystems.Detect(read));
        var v = FileSystems.Open(read, _ => { }, () => false);
        foreach (string name in names)
        {
            FsEntry e = v.Root;
            foreach (string part in name.Split('/'))
                e = v.Children(e).Single(c => c.Name == part);
            Assert.False(e.IsDir);
            Assert.Equal(files[name].Length, e.Size);
            var ms = new MemoryStream();
            v.CopyFile(e, ms, null, () => false);
            Assert.Equal(files[name], ms.ToArray());
        }
    }

    /// <summary>
    /// Analyze on a mostly empty volume marks less than the whole; a copy that keeps only the marked
    /// bytes still gives every file's exact bytes, so every byte a file occupies was marked.
    /// </summary>
    void AssertAnalyzeKeepsFiles(string image, string fs, IEnumerable<string> names)
    {
        long length = new FileInfo(image).Length;
        // Marks are kept per 4096-byte cluster; a 16 MiB image has 4096 of them.
        var used = new UsedMap(length, 4096);
        using (var h = File.OpenHandle(image))
            Assert.True(FileSystems.Analyze(Reader(h), length, used.Mark, new AnalyzeContext(), "Test"));
        // Requires that Analyze left something unmarked, so marking the whole volume cannot pass.
        Assert.True(used.UsedBytes < length, fs + ": " + used.UsedBytes + " von " + length);

        string copy = Image("kept-" + Path.GetFileName(image), length);
        var bits = used.ToBitmap();
        var buf = new byte[4096];
        using (var src = File.OpenHandle(image))
        using (var dst = File.OpenHandle(copy, FileMode.Open, FileAccess.Write))
            for (long c = 0; c < bits.TotalClusters; c++)
                if (bits.Used(c))
                {
                    // The last cluster can be short when the length is not a multiple of 4096, and
                    // n then limits the write to the bytes actually read.
                    int n = RandomAccess.Read(src, buf, c * 4096);
                    RandomAccess.Write(dst, buf.AsSpan(0, n), c * 4096);
                }
        // Unmarked clusters stay zero in the copy, so any file byte Analyze missed shows up here
        // as a changed byte or a failed detection.
        AssertFiles(copy, fs, names);
    }

    [Fact]
    public void Ext4AndExt2WithIndirectBlocks()
    {
        // 16 << 20 is 16 MiB. mke2fs -d copies the source folder into the new file system, and -L
        // sets the label checked below.
        string ext4 = Image("ext4.img", 16 << 20);
        Run("mke2fs", $"-q -F -t ext4 -L etikett -d {Src} {ext4}");
        AssertFiles(ext4, "ext4", files.Keys);
        AssertAnalyzeKeepsFiles(ext4, "ext4", files.Keys);
        // Targets combines the given name with the volume label, and the image must yield exactly
        // one target.
        using (var h = File.OpenHandle(ext4))
            Assert.Equal("Partition 1 „etikett“", FileSystems.Targets(Reader(h), 16 << 20, "Partition 1", 0).Single().Label);

        // With 1 KiB blocks an ext2 inode reaches 12 direct and 256 single-indirect blocks,
        // 274,432 bytes in all, so the 300,000-byte big.bin spills into the double indirect tree.
        string ext2 = Image("ext2.img", 8 << 20);                  // 1 KiB blocks: big.bin needs double indirect blocks
        Run("mke2fs", $"-q -F -t ext2 -b 1024 -d {Src} {ext2}");
        AssertFiles(ext2, "ext2", files.Keys);
    }

    [Fact]
    public void Xfs()
    {
        // mkfs.xfs prototype file: a boot line, two counts, the root directory, then entries. Each
        // "$" closes the current directory, so b.txt sits in sub and the other two files sit in
        // the root.
        string proto = Path.Combine(dir, "proto");
        File.WriteAllText(proto, $"/dev/null\n0 0\nd--755 0 0\nsub d--755 0 0\nb.txt ---644 0 0 {Src}/sub/b.txt\n$\n"
            + $"a.txt ---644 0 0 {Src}/a.txt\nbig.bin ---644 0 0 {Src}/big.bin\n$\n");
        string img = Image("xfs.img", 300 << 20);
        Run("mkfs.xfs", $"-q -f -p {proto} {img}");
        AssertFiles(img, "XFS", files.Keys);
        AssertAnalyzeKeepsFiles(img, "XFS", files.Keys);
    }

    [Fact]
    public void Btrfs()
    {
        string img = Image("btrfs.img", 128 << 20);
        Run("mkfs.btrfs", $"-q -f -L daten --rootdir {Src} {img}");
        AssertFiles(img, "Btrfs", files.Keys);
        AssertAnalyzeKeepsFiles(img, "Btrfs", files.Keys);
        using (var h = File.OpenHandle(img))
            Assert.Equal("Partition 1 „daten“", FileSystems.Targets(Reader(h), 128 << 20, "Partition 1", 0).Single().Label);
    }

    [Fact]
    public void Ntfs()
    {
        string img = Image("ntfs.img", 16 << 20);
        Run("mkntfs", $"-q -F -Q {img}");
        string[] names = { "a.txt", "big.bin" };                   // ntfscp copies into existing folders only
        foreach (var n in names) Run("ntfscp", $"-f {img} {Src}/{n} {n}");
        AssertFiles(img, "NTFS", names);
        AssertAnalyzeKeepsFiles(img, "NTFS", names);

        // 512-byte clusters and 1 KiB records; the MFT's run is split after three clusters, inside record 1.
        string frag = Image("ntfs512.img", 16 << 20);
        Run("mkntfs", $"-q -F -Q -c 512 {frag}");
        foreach (var n in names) Run("ntfscp", $"-f {frag} {Src}/{n} {n}");
        using (var fs = File.Open(frag, FileMode.Open))
        {
            var b = new byte[1024];
            fs.ReadExactly(b, 0, 512);
            // Bytes 48 to 55 of the NTFS boot sector hold the MFT's first cluster; with 512-byte
            // clusters, times 512 gives its byte offset.
            long rec0 = BitConverter.ToInt64(b, 48) * 512;
            fs.Position = rec0;
            fs.ReadExactly(b);
            // The first attribute starts at the offset stored at 0x14 of the record. The loop
            // steps by each attribute's length at +4 until it reaches type 0x80, the data
            // attribute.
            int a = BitConverter.ToUInt16(b, 0x14);
            while (BitConverter.ToUInt32(b, a) != 0x80) a += BitConverter.ToInt32(b, a + 4);
            // Offset 0x20 of a non-resident attribute gives where its run list starts within the
            // attribute.
            int mp = a + BitConverter.ToUInt16(b, a + 0x20);
            Assert.Equal(new byte[] { 0x12, 0 }, new[] { b[mp], b[mp + 4] });               // one run: 2-byte length, 1-byte start
            // L is the single run's cluster count. The first new run keeps 3 clusters, and the
            // second takes L − 3, so the total length is unchanged.
            int length = BitConverter.ToUInt16(b, mp + 1) - 3;
            fs.Position = rec0 + mp;
            // Writes a run of 3 clusters at the old start byte. Next comes a run of L − 3 clusters
            // whose start is 3 clusters further on, then the end byte, so the layout is unchanged
            // and only the run list is split.
            fs.Write(new byte[] { 0x11, 3, b[mp + 3], 0x12, (byte)length, (byte)(length >> 8), 3, 0 });
        }
        // Runs the read-back on another thread, so a read that never finishes fails the test after
        // a minute instead of blocking it.
        Assert.True(Task.Run(() => AssertFiles(frag, "NTFS", names)).Wait(TimeSpan.FromMinutes(1)));
    }

    [Theory]
    [InlineData("--type luks1 --pbkdf-force-iterations 1000 --key-size 512", 64)]
    [InlineData("--type luks2 --cipher aes-cbc-essiv:sha256 --key-size 256 --pbkdf argon2id --pbkdf-force-iterations 4 --pbkdf-memory 32768 --pbkdf-parallel 1", 32)]
    public void LuksUnlocksWithTheRightPasswordOnly(string format, int keyBytes)
    {
        string pw = Path.Combine(dir, "pw"), mk = Path.Combine(dir, "mk");
        File.WriteAllText(pw, "geheim");
        var key = new byte[keyBytes];
        new Random(9).NextBytes(key);
        File.WriteAllBytes(mk, key);
        string img = Image("luks.img", 32 << 20);
        // --volume-key-file makes cryptsetup use the given random bytes as the master key, so the
        // test knows exactly what a successful Unlock must recover.
        Run("cryptsetup", $"luksFormat -q {format} --key-file {pw} --volume-key-file {mk} {img}");

        using var h = File.OpenHandle(img);
        Assert.StartsWith("LUKS", FileSystems.Detect(Reader(h)));
        var target = FileSystems.Targets(Reader(h), 32 << 20, "Partition 1", 0).Single();
        Assert.NotNull(target.Locked);
        // The wrong password is tried first, so MasterKey below can only come from the later,
        // correct unlock.
        Assert.False(target.Locked.Unlock("falsch"));
        Assert.True(target.Locked.Unlock("geheim"));
        Assert.Equal(key, target.Locked.MasterKey);
    }
}
