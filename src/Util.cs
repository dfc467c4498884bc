using System.Globalization;
using System.Runtime.InteropServices;

namespace DiskSnap;

/// <summary>Gemeinsame Kleinigkeiten: Größen- und Dauertexte, Konfigurationsordner, Rechnerdaten.</summary>
internal static class Util
{
    public static bool IsWindows => OperatingSystem.IsWindows();

    /// <summary>Windows: %ProgramData%\DiskSnap; sonst DISKSNAP_CONFIG, ohne sie /config.</summary>
    public static string ConfigDir => IsWindows
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskSnap")
        : Environment.GetEnvironmentVariable("DISKSNAP_CONFIG") is { Length: > 0 } env ? env : "/config";

    /// <summary>Gerätename in Metadaten und Berichten; der Server setzt ihn aus seinen Einstellungen.</summary>
    public static string MachineName { get; set; } = Environment.MachineName;

    public static string SystemName => RuntimeInformation.OSDescription;

    /// <summary>Wenig Arbeitsspeicher (unter 2 GiB): S3-Teile und Argon2 sparen dann RAM.</summary>
    public static bool LowMemory => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes < (2L << 30);

    /// <summary>Größe als deutscher Text, z. B. "512 Byte", "1,5 MB", "2,0 GB".</summary>
    public static string Size(long bytes)
    {
        string[] units = { "KB", "MB", "GB", "TB", "PB" };
        if (Math.Abs(bytes) < 1024) return bytes + " Byte";
        double v = bytes;
        int u = -1;
        while (Math.Abs(v) >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        return v.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " " + units[u];
    }

    /// <summary>Dauer als deutscher Text, z. B. "45 s", "3 min 12 s", "2 h 05 min".</summary>
    public static string Duration(double seconds)
    {
        long s = (long)Math.Round(Math.Max(0, seconds));
        if (s < 60) return s + " s";
        if (s < 3600) return s / 60 + " min " + (s % 60) + " s";
        return s / 3600 + " h " + (s % 3600 / 60).ToString("00") + " min";
    }
}
