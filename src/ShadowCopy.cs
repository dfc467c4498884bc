/*
 * Creates a client-accessible Volume Shadow Copy snapshot of a volume through WMI and looks up the
 * device path under which its frozen contents can be read. TryCreate reports failures through the
 * error text and a null result instead of throwing. Dispose deletes the snapshot by its ID,
 * ignores failures, and does nothing once Id is null.
 */
using System;
using System.Management;

namespace DiskSnap;

/// <summary>
/// Legt über den Schattenkopien-Dienst einen eingefrorenen Datenträgerstand an.
/// </summary>
internal class ShadowCopy : IDisposable
{
    public string Id, DevicePath;

    /// <summary>
    /// Escapes backslashes and single quotes so the ID fits inside a quoted WQL string literal.
    /// </summary>
    static string Wql(string s) => s?.Replace("\\", "\\\\").Replace("'", "\\'");

    public static ShadowCopy TryCreate(string volumeName, out string error)
    {
        error = null;
        try
        {
            using var sc = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
            var inp = sc.GetMethodParameters("Create");
            inp["Volume"] = volumeName.EndsWith("\\") ? volumeName : volumeName + "\\";
            inp["Context"] = "ClientAccessible";
            var outp = sc.InvokeMethod("Create", inp, null);
            uint rv = Convert.ToUInt32(outp["ReturnValue"]);
            // A nonzero return value from Create is reported as an error code, and no object is
            // created.
            if (rv != 0) { error = "VSS-Fehlercode " + rv; return null; }
            var sh = new ShadowCopy { Id = (string)outp["ShadowID"] };
            using (var s = new ManagementObjectSearcher(@"\\.\root\cimv2",
                "SELECT * FROM Win32_ShadowCopy WHERE ID='" + Wql(sh.Id) + "'"))
                foreach (ManagementObject o in s.Get())
                    using (o) sh.DevicePath = (string)o["DeviceObject"];
            // Disposing here deletes the snapshot that was created but whose device path could not
            // be found.
            if (sh.DevicePath == null) { sh.Dispose(); error = "Schattenkopie nicht gefunden"; return null; }
            return sh;
        }
        catch (Exception e) { error = e.Message; return null; }
    }

    public void Dispose()
    {
        if (Id == null) return;
        try
        {
            using var s = new ManagementObjectSearcher(@"\\.\root\cimv2",
                "SELECT * FROM Win32_ShadowCopy WHERE ID='" + Wql(Id) + "'");
            foreach (ManagementObject o in s.Get()) using (o) o.Delete();
        }
        catch { }
        Id = null;
    }
}
