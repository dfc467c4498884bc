/*
 * Drives Hyper-V through generated PowerShell scripts: Ps runs a script in powershell.exe and
 * returns its exit code and text, PsOrThrow turns a nonzero result into an exception with a
 * shortened message, and the script builders insert every user value through Q. ListVms reads all
 * VMs with their disks and network adapters from a tab-separated listing, and FindVm picks one of
 * them by id or name. Backup takes a checkpoint of any VM that is not off, hands each disk to the
 * Engine as its own image, removes the checkpoint in a finally block and only then writes the text
 * manifest. Restore parses such a manifest, converts each image back to a .vhdx and, if asked,
 * runs RestoreScript to rebuild the VM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DiskSnap;

// Hyper-V-Anbindung über die Cmdlets des Hyper-V-PowerShell-Moduls (Get-VM, New-VM, Checkpoint-VM, …), aufgerufen über powershell.exe.
// Sicherung: bei laufender VM wird ein Prüfpunkt angelegt, jede virtuelle Platte in eine eigene .dsnap-Datei gesichert
// (voll, differenziell oder inkrementell), danach der Prüfpunkt wieder entfernt; daneben liegt eine Beschreibung der VM.
// Wiederherstellung: die Platten werden als .vhdx zurückgeschrieben und auf Wunsch eine neue VM mit den gesicherten
// Einstellungen (Generation, Prozessoren, Arbeitsspeicher, Platten, Netzwerkkarten, Sicheres Starten) angelegt.
static class HyperV
{
    /// <summary>
    /// Cache for Available: null until the first check, then holds that result for the rest of the
    /// process.
    /// </summary>
    static bool? available;
    public static bool Available { get {
        if (!available.HasValue)
        {
            // Any exception while probing the registry or the file system leaves this false, so
            // Hyper-V then counts as missing.
            bool ok = false;
            try
            {
                // der Hyper-V-Dienst ist da, und das PowerShell-Modul ist installiert
                using var svc = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\vmms");
                string mod = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\Modules\Hyper-V");
                // Both must hold: the vmms service key exists and the Hyper-V module folder under
                // the system PowerShell directory exists.
                ok = svc != null && Directory.Exists(mod);
            }
            catch { }
            available = ok;
        }
        return available.Value;
    } }

    public const string ManifestSuffix = ".vm.txt";

    // --- PowerShell ---

    // Zeichenkette als PowerShell-Literal in einfachen Anführungszeichen; PowerShell nimmt auch ‘ ’ ‚ ‛ als solche
    public static string Q(string s) => "'" + System.Text.RegularExpressions.Regex.Replace(s ?? "", "['‘’‚‛]", "$0$0") + "'";

    /// <summary>
    /// Callers treat a nonzero return as failure; output carries whatever the script wrote. User
    /// values are quoted with Q, which doubles each straight or typographic single quote, so
    /// O'Brien becomes 'O''Brien'.
    /// </summary>
    public static int Ps(string script, out string output)
    {
        // UTF-16LE + -EncodedCommand: jeder Name kommt so heil durch; Fortschrittsanzeigen unterdrücken wir
        string wrapped = "$ProgressPreference='SilentlyContinue'\n" + script;
        // Encoding.Unicode is UTF-16LE, the encoding -EncodedCommand expects, so the base64 text
        // carries non-ASCII VM names and paths unchanged.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        return DriverTools.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, out output);
    }

    static string PsOrThrow(string script, string what)
    {
        // With ErrorActionPreference set to Stop, a failing cmdlet ends the script with a nonzero
        // exit code instead of being skipped, so the check below sees it.
        int rc = Ps("$ErrorActionPreference='Stop'\n" + script, out string output);
        if (rc != 0) throw new InvalidOperationException(what + ": " + Clean(output));
        return output;
    }

    /// <summary>
    /// Shortens PowerShell error output into one line for exception and log messages.
    /// </summary>
    static string Clean(string ps)
    {
        var sb = new StringBuilder();
        foreach (var raw in ps.Split('\n'))
        {
            string l = raw.Trim();
            // Drops blank lines and position, caret and category lines, in English and German, so
            // mainly the error text itself is kept; the remaining lines are joined with spaces.
            if (l.Length == 0 || l.StartsWith("+") || l.StartsWith("At line") || l.StartsWith("In Zeile") || l.StartsWith("CategoryInfo") || l.StartsWith("FullyQualifiedErrorId")) continue;
            sb.Append(l).Append(' ');
        }
        string t = sb.ToString().Trim();
        // Caps the message at 500 characters and appends an ellipsis when text was cut.
        return t.Length > 500 ? t.Substring(0, 500) + " …" : t;
    }

    // verfügbare virtuelle Schalter
    public static List<string> Switches()
    {
        var res = new List<string>();
        // On failure the list stays empty, so callers cannot tell "no switches" from "query
        // failed".
        if (Ps("Get-VMSwitch | ForEach-Object { $_.Name }", out string o) == 0)
            foreach (var l in o.Split('\n')) if (l.Trim().Length > 0) res.Add(l.Trim());
        return res;
    }

    // --- VM anlegen (Wiederherstellung) ---

    internal class VmSettings
    {
        /// <summary>
        /// Defaults used when a field is not set: generation 2, 4096 MB dynamic memory, 2
        /// processors, no switch, the Windows Secure Boot template.
        /// </summary>
        public string Name = ""; public int Generation = 2; public long MemoryMB = 4096; public bool DynamicMemory = true;
        public int Cpus = 2; public string Switch = ""; public string SecureBoot = "MicrosoftWindows"; // "Off" = aus
        public string Path = ""; public bool Start;
    }

    // Generation 2: Platten am SCSI-Controller, Generation 1: die ersten zwei am IDE-Controller 0 (an IDE 1 hängt das
    // DVD-Laufwerk), weitere am SCSI-Controller 0 (angelegt, wenn er fehlt); die erste ist die Startplatte
    public static string CreateScript(VmSettings s, List<string> disks)
    {
        var c = new StringBuilder();
        c.Append("$ErrorActionPreference='Stop'\n");
        // Refusing an existing name up front keeps New-VM from creating a second VM with the same
        // name.
        c.Append("if (Get-VM -Name ").Append(Q(s.Name)).Append(" -ErrorAction SilentlyContinue) { throw 'Eine VM mit diesem Namen gibt es schon.' }\n");
        // -NoVHD creates the VM without a disk; the prepared disks are attached below.
        c.Append("$vm = New-VM -Name ").Append(Q(s.Name)).Append(" -Generation ").Append(s.Generation)
          .Append(" -MemoryStartupBytes ").Append(s.MemoryMB).Append("MB -NoVHD");
        if (s.Path.Length > 0) c.Append(" -Path ").Append(Q(s.Path));
        if (s.Switch.Length > 0) c.Append(" -SwitchName ").Append(Q(s.Switch));
        c.Append('\n');
        c.Append("Set-VMProcessor -VM $vm -Count ").Append(s.Cpus).Append('\n');
        // Dynamic memory range is 512 MB up to twice the startup size, but at least 1024 MB: 4096
        // MB gives 8192 MB, 256 MB gives 1024 MB.
        if (s.DynamicMemory) c.Append("Set-VMMemory -VM $vm -DynamicMemoryEnabled $true -MinimumBytes 512MB -MaximumBytes ").Append(Math.Max(s.MemoryMB * 2, 1024)).Append("MB\n");
        for (int i = 0; i < disks.Count; i++)
        {
            // Generation 1 trace: disk 0 and 1 go to IDE 0 at locations 0 and 1; disk 2 first adds
            // a SCSI controller if none exists and goes to SCSI 0 location 0; disk 3 to location
            // 1.
            if (s.Generation == 2) c.Append("Add-VMHardDiskDrive -VM $vm -ControllerType SCSI -ControllerNumber 0 -ControllerLocation ").Append(i);
            else if (i < 2) c.Append("Add-VMHardDiskDrive -VM $vm -ControllerType IDE -ControllerNumber 0 -ControllerLocation ").Append(i);
            else c.Append(i == 2 ? "if (-not (Get-VMScsiController -VM $vm)) { Add-VMScsiController -VM $vm }\n" : "").Append("Add-VMHardDiskDrive -VM $vm -ControllerType SCSI -ControllerNumber 0 -ControllerLocation ").Append(i - 2);
            c.Append(" -Path ").Append(Q(disks[i])).Append('\n');
        }
        if (s.Generation == 2)
        {
            // Boots from the first attached hard disk, which is disks[0] because the disks are
            // attached in list order.
            c.Append("Set-VMFirmware -VM $vm -FirstBootDevice (Get-VMHardDiskDrive -VM $vm | Select-Object -First 1)\n");
            // Any SecureBoot value other than "Off" is passed on as a template name.
            if (s.SecureBoot == "Off") c.Append("Set-VMFirmware -VM $vm -EnableSecureBoot Off\n");
            else c.Append("Set-VMFirmware -VM $vm -EnableSecureBoot On -SecureBootTemplate ").Append(Q(s.SecureBoot)).Append('\n');
        }
        if (s.Start) c.Append("Start-VM -VM $vm\n");
        // Last script output line; CreateVm and Restore return it trimmed as the success message.
        c.Append("'VM angelegt: ' + $vm.Name + ' (' + $vm.Id + ')'\n");
        return c.ToString();
    }

    // Meldung: „VM angelegt: Name (Id)"
    public static string CreateVm(VmSettings s, List<string> disks)
    {
        // The check comes before any PowerShell call, so on a host without Hyper-V no script runs.
        if (!Available) throw new InvalidOperationException("Hyper-V ist auf diesem PC nicht installiert – die virtuelle Platte ist fertig, die VM bitte auf dem Hyper-V-Host anlegen.");
        return PsOrThrow(CreateScript(s, disks), "VM anlegen").Trim();
    }

    /// <summary>
    /// GPT disks get a generation 2 VM (UEFI); any other style, including null, gives generation 1.
    /// </summary>
    public static int GenerationFor(string style) => style == "GPT" ? 2 : 1;

    // --- VMs auflisten ---

    internal class VmInfo
    {
        /// <summary>
        /// State holds the raw Hyper-V state text such as Running or Off; StateText translates it
        /// for display.
        /// </summary>
        public string Id = "", Name = "", State = "";
        public int Generation, Cpus;
        public long MemoryMB;
        public bool DynamicMemory, SecureBoot;
        public string SecureBootTemplate = "";
        public List<VmDisk> Disks = new();
        public List<VmNic> Nics = new();
    }
    internal class VmDisk
    {
        public string ControllerType = "";
        public int ControllerNumber, ControllerLocation;
        public string Path = "";
    }
    internal class VmNic
    {
        public string Switch = "";
        public string Mac = "";
        public bool StaticMac;
    }

    /// <summary>
    /// Throws through PsOrThrow if Get-VM or a related cmdlet fails, so an empty list means there
    /// really are no VMs.
    /// </summary>
    public static List<VmInfo> ListVms()
    {
        // One VM line per VM is emitted before its DISK and NIC lines, which the parser below
        // depends on; memory is the startup size rounded to whole MB.
        string o = PsOrThrow(
            @"$ErrorActionPreference='Stop'
foreach ($v in Get-VM) {
  $sb = $false; $tpl = ''
  if ($v.Generation -eq 2) { $f = Get-VMFirmware -VM $v; $sb = $f.SecureBoot -eq 'On'; $tpl = [string]$f.SecureBootTemplate }
  $m = Get-VMMemory -VM $v
  ""VM`t$($v.Id)`t$($v.Name)`t$($v.State)`t$($v.Generation)`t$($v.ProcessorCount)`t$([math]::Round($m.Startup/1MB))`t$($m.DynamicMemoryEnabled)`t$sb`t$tpl""
  foreach ($d in Get-VMHardDiskDrive -VM $v) { ""DISK`t$($v.Id)`t$($d.ControllerType)`t$($d.ControllerNumber)`t$($d.ControllerLocation)`t$($d.Path)"" }
  foreach ($n in Get-VMNetworkAdapter -VM $v) { ""NIC`t$($v.Id)`t$($n.SwitchName)`t$($n.MacAddress)`t$(-not $n.DynamicMacAddressEnabled)"" }
}
", "Hyper-V-VMs lesen");
        // Maps VM id to its entry so DISK and NIC lines can be attached to their VM.
        var byId = new Dictionary<string, VmInfo>();
        var res = new List<VmInfo>();
        foreach (var raw in o.Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split('\t');
            // Blank or unrelated lines yield fewer than two fields and are skipped.
            if (f.Length < 2) continue;
            if (f[0] == "VM" && f.Length >= 10)
            {
                var vm = new VmInfo { Id = f[1], Name = f[2], State = f[3] };
                // Unparsable numbers leave 0 because TryParse writes 0 on failure.
                int.TryParse(f[4], out vm.Generation); int.TryParse(f[5], out vm.Cpus); long.TryParse(f[6], out vm.MemoryMB);
                vm.DynamicMemory = f[7] == "True"; vm.SecureBoot = f[8] == "True"; vm.SecureBootTemplate = f[9];
                byId[vm.Id] = vm; res.Add(vm);
            }
            else if (f[0] == "DISK" && f.Length >= 6 && byId.TryGetValue(f[1], out var vm))
            {
                var d = new VmDisk { ControllerType = f[2] }; int.TryParse(f[3], out d.ControllerNumber); int.TryParse(f[4], out d.ControllerLocation); d.Path = f[5];
                // DISK entries with an empty path are dropped.
                if (d.Path.Length > 0) vm.Disks.Add(d);
            }
            else if (f[0] == "NIC" && f.Length >= 5 && byId.TryGetValue(f[1], out vm))
            {
                // StaticMac is true when DynamicMacAddressEnabled was False in the listing.
                var nic = new VmNic { Switch = f[2], Mac = f[3], StaticMac = f[4] == "True" }; vm.Nics.Add(nic);
            }
        }
        return res;
    }

    /// <summary>
    /// Unknown states are shown as the raw Hyper-V text.
    /// </summary>
    public static string StateText(string s) => s switch { "Running" => "läuft", "Off" => "aus", "Saved" => "gespeichert", "Paused" => "angehalten", _ => s };

    /// <summary>
    /// Runs the full ListVms query on every call; id and name are compared case-insensitively, and
    /// the first VM in list order that matches either wins.
    /// </summary>
    public static VmInfo FindVm(string nameOrId)
    {
        foreach (var v in ListVms())
            if (string.Equals(v.Id, nameOrId, StringComparison.OrdinalIgnoreCase) || string.Equals(v.Name, nameOrId, StringComparison.OrdinalIgnoreCase)) return v;
        throw new InvalidOperationException("Hyper-V-VM „" + nameOrId + "“ nicht gefunden.");
    }

    // --- Sicherung ---

    internal class Manifest
    {
        /// <summary>
        /// Vm also carries each disk's original path and controller slot; Images is parallel to
        /// Vm.Disks by index.
        /// </summary>
        public VmInfo Vm = new();
        public int Kind = 1; // 1 = voll, 2 = differenziell, 3 = inkrementell
        public DateTime Created = DateTime.Now;
        public string Consistency = "";
        public List<string> Images = new(); // Dateiname je Platte – .dsnap im gleichen Ordner; so bleibt der Ordner verschiebbar/synchronisierbar
        /// <summary>
        /// Anything other than 1 or 2 is named "inkr", matching the Art fallback in Parse.
        /// </summary>
        public string KindName => Kind == 1 ? "voll" : Kind == 2 ? "diff" : "inkr";

        /// <summary>
        /// Writes one key=value line per setting; disks as
        /// Platte=type|controller|location|image|path and adapters as Netzwerk=switch|mac|static.
        /// </summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            sb.Append("# DiskSnap – Sicherung einer Hyper-V-VM\n");
            sb.Append("Name=").Append(Vm.Name).Append('\n');
            sb.Append("Id=").Append(Vm.Id).Append('\n');
            sb.Append("Generation=").Append(Vm.Generation).Append('\n');
            sb.Append("Prozessoren=").Append(Vm.Cpus).Append('\n');
            sb.Append("ArbeitsspeicherMB=").Append(Vm.MemoryMB).Append('\n');
            sb.Append("DynamischerSpeicher=").Append(Vm.DynamicMemory ? 1 : 0).Append('\n');
            sb.Append("SicheresStarten=").Append(Vm.SecureBoot ? 1 : 0).Append('\n');
            sb.Append("Vorlage=").Append(Vm.SecureBootTemplate).Append('\n');
            sb.Append("Art=").Append(KindName).Append('\n');
            sb.Append("Erstellt=").Append(Created.ToString("o", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("Konsistenz=").Append(Consistency).Append('\n');
            for (int i = 0; i < Vm.Disks.Count; i++)
            {
                var d = Vm.Disks[i];
                // If Images is shorter than the disk list, the image field is written empty.
                sb.Append("Platte=").Append(d.ControllerType).Append('|').Append(d.ControllerNumber).Append('|').Append(d.ControllerLocation)
                  .Append('|').Append(i < Images.Count ? Images[i] : "").Append('|').Append(d.Path).Append('\n');
            }
            foreach (var n in Vm.Nics) sb.Append("Netzwerk=").Append(n.Switch).Append('|').Append(n.Mac).Append('|').Append(n.StaticMac ? 1 : 0).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Unknown keys and malformed lines are ignored; only the first '=' splits key from value,
        /// so values may contain '='.
        /// </summary>
        public static Manifest Parse(string text)
        {
            var m = new Manifest();
            foreach (var raw in text.Split('\n'))
            {
                // Lines starting with # are comments, such as the header written by ToText.
                string l = raw.TrimEnd('\r'); if (l.StartsWith("#")) continue;
                int eq = l.IndexOf('='); if (eq <= 0) continue;
                string key = l.Substring(0, eq), val = l.Substring(eq + 1);
                switch (key)
                {
                    case "Name": m.Vm.Name = val; break;
                    case "Id": m.Vm.Id = val; break;
                    case "Generation": int.TryParse(val, out m.Vm.Generation); break;
                    case "Prozessoren": int.TryParse(val, out m.Vm.Cpus); break;
                    case "ArbeitsspeicherMB": long.TryParse(val, out m.Vm.MemoryMB); break;
                    case "DynamischerSpeicher": m.Vm.DynamicMemory = val == "1"; break;
                    case "SicheresStarten": m.Vm.SecureBoot = val == "1"; break;
                    case "Vorlage": m.Vm.SecureBootTemplate = val; break;
                    // Any value other than voll or diff, including a missing one, becomes
                    // incremental (3).
                    case "Art": m.Kind = val == "voll" ? 1 : val == "diff" ? 2 : 3; break;
                    // Reads the round-trip "o" format written by ToText; on failure Created is
                    // left as DateTime.MinValue.
                    case "Erstellt": DateTime.TryParse(val, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out m.Created); break;
                    case "Konsistenz": m.Consistency = val; break;
                    case "Platte":
                    {
                        // Platte lines with fewer than five fields are skipped, so Disks and
                        // Images stay the same length.
                        var f = val.Split('|'); if (f.Length < 5) break;
                        var d = new VmDisk { ControllerType = f[0] }; int.TryParse(f[1], out d.ControllerNumber); int.TryParse(f[2], out d.ControllerLocation); d.Path = f[4];
                        m.Vm.Disks.Add(d); m.Images.Add(f[3]); break;
                    }
                    case "Netzwerk":
                    {
                        var f = val.Split('|'); if (f.Length < 3) break;
                        m.Vm.Nics.Add(new VmNic { Switch = f[0], Mac = f[1], StaticMac = f[2] == "1" }); break;
                    }
                }
            }
            // A manifest without a name or without a disk is rejected, which keeps Backup and
            // Restore from working with an empty disk list.
            if (m.Vm.Name.Length == 0 || m.Vm.Disks.Count == 0) throw new InvalidDataException("Das ist keine gültige VM-Sicherung (Manifest unvollständig).");
            return m;
        }
    }

    // Bibliothek lesen: die VM-Beschreibungen im Ordner
    public static List<StoredImage> ListBackups(string folder) => ImageStore.ListFiles(folder, ManifestSuffix);

    // Sichert eine VM: bei laufender VM einen Prüfpunkt anlegen, die Platten nacheinander sichern,
    // den Prüfpunkt wieder löschen (Hyper-V führt die Differenzplatten im Hintergrund zusammen) und die Beschreibung danebenlegen.
    // parentManifest: Beschreibung der Vorgängersicherung für eine differenzielle/inkrementelle Sicherung
    public static Manifest Backup(VmInfo vm, string folder, int kind, string parentManifest, string password, bool verify, Engine e)
    {
        // Without disks there would be no images and the manifest could not be read back by Parse.
        if (vm.Disks.Count == 0) throw new InvalidOperationException("Die VM „" + vm.Name + "“ hat keine virtuellen Platten.");
        Manifest parent = null;
        if (kind > 1)
        {
            // parentManifest is only read for differential or incremental runs; for a full backup
            // it may be null.
            parent = Manifest.Parse(ImageStore.ReadText(parentManifest));
            // Platten geändert → keine Kette möglich, lieber voll (mit Meldung)
            if (!SameDisks(parent.Vm, vm)) { e.Log("Die Platten der VM haben sich geändert – erstelle eine Vollsicherung."); kind = 1; parent = null; }
        }
        var m = new Manifest { Vm = vm, Kind = kind, Created = DateTime.Now };
        string stamp = m.Created.ToString("yyyy-MM-dd_HHmmss");
        string baseName = stamp + "_" + m.KindName; // je Platte eine Datei: _platte1.dsnap …
        // Saved and Paused VMs also get a checkpoint; only a VM that is off is read directly.
        bool runtime = vm.State != "Off";
        string checkpoint = null;
        m.Consistency = "VM ausgeschaltet – Platten unverändert";
        if (runtime)
        {
            checkpoint = "DiskSnap " + stamp;
            e.Log("Lege Prüfpunkt „" + checkpoint + "“ an (VM läuft weiter) …");
            // die Konsistenz richtet sich nach dem Prüfpunkttyp der VM
            string cpOut = PsOrThrow("$v = Get-VM -Id " + Q(vm.Id) + "\nCheckpoint-VM -VM $v -SnapshotName " + Q(checkpoint) + "\n[string]$v.CheckpointType", "Prüfpunkt anlegen");
            // ProductionOnly is tested first because it also contains the word Production.
            m.Consistency = cpOut.Contains("ProductionOnly") ? "Produktions-Prüfpunkt (anwendungskonsistent über VSS im Gast)"
                : cpOut.Contains("Production") ? "Produktions-Prüfpunkt (anwendungskonsistent, wenn der Integrationsdienst „Sicherung“ im Gast läuft, sonst absturzkonsistent)"
                : "Standard-Prüfpunkt (absturzkonsistent)";
            e.Log("Konsistenz: " + m.Consistency + ".");
        }
        try
        {
            // An exception from any disk skips the remaining disks and the manifest write, but the
            // finally block still removes the checkpoint.
            for (int i = 0; i < vm.Disks.Count; i++)
            {
                var d = vm.Disks[i];
                // Datei neben der Beschreibung (lokal wird der Ordner angelegt, bei S3 nicht)
                string imgName = baseName + "_platte" + (i + 1) + ".dsnap";
                // A folder ending in '/' is treated as a remote prefix and joined by plain
                // concatenation; otherwise Path.Combine is used.
                string img = folder.EndsWith("/") ? folder + imgName : Path.Combine(folder, imgName);
                if (!ImageStore.IsS3(img)) Directory.CreateDirectory(Path.GetDirectoryName(img));
                e.Log("Platte " + (i + 1) + " von " + vm.Disks.Count + ": " + d.Path);
                // d.Path comes from the listing taken before the checkpoint, so the disk file
                // opened here is the one Hyper-V stops writing to once the checkpoint exists.
                using var disk = VirtualDisks.Open(d.Path); // VHD/VHDX-Datei der VM
                // UseVss is off because consistency comes from the checkpoint, not from a host
                // shadow copy.
                var o = new BackupOptions { Source = disk, SourceTitle = "Hyper-V " + vm.Name + " – Platte " + (i + 1) + " (" + Path.GetFileName(d.Path) + ")", ImagePath = img, UseVss = false, VerifyAfter = verify, Comment = "Hyper-V-VM " + vm.Name, Kind = kind, ImagePassword = password };
                // The parent image is taken from the same disk index, next to the parent's description.
                // SameDisks has just confirmed that both VMs have the same number of disks in the same
                // controller order.
                if (parent != null) o.ParentPath = ImageStore.Sibling(parentManifest, parent.Images[i]);
                e.Backup(o);
                // The image name is recorded only after its backup returned, keeping Images in
                // step with Vm.Disks.
                m.Images.Add(imgName);
            }
        }
        finally
        {
            if (checkpoint != null)
            {
                e.Log("Entferne den Prüfpunkt (Hyper-V führt die Änderungen im Hintergrund zusammen) …");
                string po;
                // A failed removal is only logged, so the backup itself still counts as
                // successful.
                if (Ps("Get-VMSnapshot -VMId " + Q(vm.Id) + " -Name " + Q(checkpoint) + " | Remove-VMSnapshot", out po) != 0)
                    e.Log("Warnung: Prüfpunkt „" + checkpoint + "“ ließ sich nicht entfernen – bitte im Hyper-V-Manager löschen. " + Clean(po));
            }
        }
        // The manifest gets the same base name as the images, so stamp, kind and images stay
        // grouped together.
        string mf = folder.EndsWith("/") ? folder + baseName + ManifestSuffix : Path.Combine(folder, baseName + ManifestSuffix);
        ImageStore.WriteText(mf, m.ToText());
        e.Log("VM „" + vm.Name + "“ gesichert: " + vm.Disks.Count + " Platte(n), Beschreibung " + ImageStore.FileName(mf) + ".");
        return m;
    }

    /// <summary>
    /// Compares only controller type, number and location in order; disk paths may differ.
    /// </summary>
    static bool SameDisks(VmInfo a, VmInfo b)
    {
        if (a.Disks.Count != b.Disks.Count) return false;
        for (int i = 0; i < a.Disks.Count; i++)
            if (a.Disks[i].ControllerType != b.Disks[i].ControllerType || a.Disks[i].ControllerNumber != b.Disks[i].ControllerNumber || a.Disks[i].ControllerLocation != b.Disks[i].ControllerLocation) return false;
        return true;
    }

    // Platten zurückholen (konvertieren) und optional eine VM anlegen
    public static string Restore(string manifestPath, string targetFolder, string newName, bool createVm, bool start, Engine e)
    {
        // Parse throws for an incomplete manifest before any target file is created.
        var m = Manifest.Parse(ImageStore.ReadText(manifestPath));
        string name = string.IsNullOrEmpty(newName) ? m.Vm.Name : newName;
        // Created for every restore, since the disks are converted into it even without a new VM.
        Directory.CreateDirectory(targetFolder);
        var disks = new List<string>();
        for (int i = 0; i < m.Images.Count; i++)
        {
            string img = ImageStore.Sibling(manifestPath, m.Images[i]); // Datei liegt neben der Beschreibung
            // Targets are named from the sanitized VM name and a 1-based index, for example
            // MyVm_Platte2.vhdx for the second disk.
            string target = Path.Combine(targetFolder, FileSystems.SafeName(name) + "_Platte" + (i + 1) + ".vhdx");
            e.Log("Platte " + (i + 1) + ": " + m.Images[i] + " → " + target);
            e.Convert(new ConvertOptions { ImagePath = img, Format = "vhdx", TargetPath = target });
            disks.Add(target);
        }
        // Without createVm, only the converted disks are produced.
        if (!createVm) return "Platten wiederhergestellt nach " + targetFolder + ".";
        string script = RestoreScript(m, name, targetFolder, disks, start);
        // This check comes after the conversion, so the .vhdx files already exist when it throws.
        if (!Available) throw new InvalidOperationException("Platten sind wiederhergestellt, aber Hyper-V ist hier nicht installiert – VM auf dem Hyper-V-Host anlegen.");
        return PsOrThrow(script, "VM anlegen").Trim();
    }

    public static string RestoreScript(Manifest m, string name, string folder, List<string> disks, bool start)
    {
        var vm = m.Vm;
        var c = new StringBuilder();
        c.Append("$ErrorActionPreference='Stop'\n");
        c.Append("if (Get-VM -Name ").Append(Q(name)).Append(" -ErrorAction SilentlyContinue) { throw 'Eine VM mit diesem Namen gibt es schon.' }\n");
        // Generation, memory and processor count are raised to at least 1, 512 MB and 1, so a
        // manifest with zeros still produces valid cmdlet arguments.
        c.Append("$vm = New-VM -Name ").Append(Q(name)).Append(" -Generation ").Append(Math.Max(1, vm.Generation))
          .Append(" -MemoryStartupBytes ").Append(Math.Max(512L, vm.MemoryMB)).Append("MB -NoVHD -Path ").Append(Q(folder)).Append('\n');
        c.Append("Set-VMProcessor -VM $vm -Count ").Append(Math.Max(1, vm.Cpus)).Append('\n');
        // Only switches dynamic memory on; the minimum and maximum stay at Hyper-V's defaults.
        if (vm.DynamicMemory) c.Append("Set-VMMemory -VM $vm -DynamicMemoryEnabled $true\n");
        // Removes any adapter New-VM created, so the VM ends up with exactly the saved adapters,
        // in manifest order.
        c.Append("Get-VMNetworkAdapter -VM $vm | Remove-VMNetworkAdapter\n");
        foreach (var n in vm.Nics)
        {
            // A missing switch is not an error: $sw stays null and the adapter is added
            // unconnected with a notice.
            c.Append("$sw = if (Get-VMSwitch -Name ").Append(Q(n.Switch)).Append(" -ErrorAction SilentlyContinue) { ").Append(Q(n.Switch)).Append(" } else { $null }\n");
            c.Append("$na = Add-VMNetworkAdapter -VM $vm -Passthru\n");
            c.Append("if ($sw) { Connect-VMNetworkAdapter -VMNetworkAdapter $na -SwitchName $sw } else { Write-Output ('Hinweis: Switch ' + ").Append(Q(n.Switch)).Append(" + ' fehlt – Netzwerkkarte bleibt unverbunden.') }\n");
            // A static MAC is restored only when it has exactly 12 characters, the form the
            // listing writes without separators.
            if (n.StaticMac && n.Mac.Length == 12) c.Append("Set-VMNetworkAdapter -VMNetworkAdapter $na -StaticMacAddress ").Append(Q(n.Mac)).Append('\n');
        }
        for (int i = 0; i < disks.Count; i++)
        {
            // disks[i] pairs with vm.Disks[i] because Restore converts images in manifest disk
            // order.
            var d = vm.Disks[i];
            // "-le" means controllers are added until the count exceeds the number. For example,
            // ControllerNumber 2 needs three controllers (0, 1, 2); even controller 0 is added when the new VM has none.
            if (d.ControllerType == "SCSI") c.Append("while ((Get-VMScsiController -VM $vm).Count -le ").Append(d.ControllerNumber).Append(") { Add-VMScsiController -VM $vm }\n");
            // IDE disks stay on IDE; any other controller type is attached as SCSI.
            c.Append("Add-VMHardDiskDrive -VM $vm -ControllerType ").Append(d.ControllerType == "IDE" ? "IDE" : "SCSI")
              .Append(" -ControllerNumber ").Append(d.ControllerNumber).Append(" -ControllerLocation ").Append(d.ControllerLocation).Append(" -Path ").Append(Q(disks[i])).Append('\n');
        }
        if (vm.Generation == 2)
        {
            // Unlike CreateScript, the boot disk is the lowest controller number and location, not
            // the first one attached.
            c.Append("Set-VMFirmware -VM $vm -FirstBootDevice (Get-VMHardDiskDrive -VM $vm | Sort-Object ControllerNumber, ControllerLocation | Select-Object -First 1)\n");
            // With Secure Boot on but no saved template, the template New-VM chose is kept.
            if (!vm.SecureBoot) c.Append("Set-VMFirmware -VM $vm -EnableSecureBoot Off\n");
            else if (vm.SecureBootTemplate.Length > 0) c.Append("Set-VMFirmware -VM $vm -EnableSecureBoot On -SecureBootTemplate ").Append(Q(vm.SecureBootTemplate)).Append('\n');
        }
        if (start) c.Append("Start-VM -VM $vm\n");
        c.Append("'VM angelegt: ' + $vm.Name + ' (' + $vm.Id + ')'\n");
        return c.ToString();
    }
}
