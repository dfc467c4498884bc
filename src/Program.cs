namespace DiskSnap;

static class Program
{
    static int Main(string[] args)
    {
        if (!Util.IsWindows) FolderSource.Files = new LinuxFiles();
        if (Array.IndexOf(args, "--selbsttest") >= 0) return SelfTest.Run(Console.WriteLine) ? 0 : 1;
        Console.WriteLine("DiskSnap: Aufruf mit --selbsttest prüft die Verfahren.");
        return 0;
    }
}
