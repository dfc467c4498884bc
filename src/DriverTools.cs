using System.Diagnostics;

namespace DiskSnap;

/// <summary>Startet Hilfsprogramme (z. B. powershell.exe) und liefert ihre Ausgabe.</summary>
internal static class DriverTools
{
    /// <summary>Führt exe mit args aus; output erhält Standard- und Fehlerausgabe, Rückgabe ist der Exit-Code.</summary>
    public static int Run(string exe, string args, out string output)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        output = o + err.Result;
        return p.ExitCode;
    }
}
