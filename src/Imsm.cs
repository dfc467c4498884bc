/*
 * Finds Intel IMSM RAID volumes among the physical disks and turns each into a virtual DiskInfo
 * whose partitions are read through a RaidDevice. Discover opens every 512-byte-sector disk and
 * uses ReadMpb to parse and checksum the metadata block at its end. It groups disks by family and
 * keeps the highest-generation block, and Assemble maps disks to metadata slots. The mapping comes
 * first from a stored manual order, then from serial numbers, and finally by scoring every
 * permutation of the open slots on how plausible the volume content looks. Orders set through
 * SetManualOrder apply to every later Discover call for that family.
 */
namespace DiskSnap;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Erkennung von RAID-Volumes im Intel-Format IMSM (Matrix Storage Manager).
///
/// Am Ende jeder Platte liegt der MPB (Metadata Parameter Block): Signatur,
/// Prüfsumme, Seriennummern der Mitglieder, gefolgt von den Volume-Beschreibungen
/// („dev") mit der Zuordnung der Plätze in Array-Reihenfolge.
/// </summary>
static class Imsm
{
    /// <summary>
    /// Compared against the first 24 ASCII bytes of the sector that holds the metadata header.
    /// </summary>
    const string Signature = "Intel Raid ISM Cfg Sig. ";

    /// <summary>
    /// Family id mapped to (IMSM slot index -&gt; physical disk number); every access is taken
    /// under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<uint, Dictionary<int, int>> manual = new();

    /// <summary>
    /// Legt von Hand fest, in welcher Reihenfolge die Platten der Familie die
    /// Plätze des Volumes einnehmen.
    /// </summary>
    public static void SetManualOrder(ImsmVolume v, int[] disks)
    {
        // disks[i] is the disk for member position i of the volume, so exactly one entry per
        // member is required.
        if (disks.Length != v.MemberCount)
            throw new ArgumentException("Es müssen genau " + v.MemberCount + " Datenträger angegeben werden.");
        var map = new Dictionary<int, int>();
        for (int i = 0; i < disks.Length; i++)
        {
            if (!v.FamilyDisks.Contains(disks[i]))
                throw new ArgumentException("Datenträger " + disks[i] + " gehört nicht zu „" + v.Name + "“.");
            for (int j = 0; j < i; j++)
                if (disks[j] == disks[i])
                    throw new ArgumentException("Datenträger " + disks[i] + " ist doppelt angegeben.");
            // The position is translated to its IMSM slot through OrdSlots, because Assemble
            // places disks by slot index, not by member position.
            map[v.OrdSlots[i]] = disks[i];             // IMSM-Platz -> Plattennummer
        }
        // Replaces any earlier order for the whole family; Assemble reads it on the next Discover.
        lock (manual) manual[v.Family] = map;
    }

    /// <summary>
    /// Returns one DiskInfo per volume found; physical disks that are members get RaidMemberOf set
    /// as a side effect.
    /// </summary>
    public static List<DiskInfo> Discover(List<DiskInfo> physical)
    {
        var list = new List<DiskInfo>();
        var handles = new Dictionary<int, SafeFileHandle>();
        try
        {
            // 1. Platten mit IMSM-Signatur einlesen
            var mpbs = new List<Mpb>();
            foreach (var d in physical)
            {
                // Only 512-byte-sector disks of at least 1 MiB are probed, since ReadMpb reads
                // fixed 512-byte sectors near the end.
                if (d.SectorSize != 512 || d.Size < 1 << 20) continue;
                var h = Native.TryOpen(d.Path, 0x80000000u);   // GENERIC_READ
                if (h == null) continue;
                Mpb? m = null;
                // Any read or parse exception is treated the same as a missing signature.
                try { m = ReadMpb(Engine.DeviceReader(h, 512), d.Size); } catch { }
                // Handles of non-IMSM disks are closed at once; member handles stay open until the
                // finally block, because every reader built below depends on them.
                if (m == null) { h.Dispose(); continue; }
                m.Disk = d.Number;
                handles[d.Number] = h;
                mpbs.Add(m);
            }
            // 2. je Familie (Platten können jünger/älter derselben Gruppe sein)
            var groups = new Dictionary<uint, List<Mpb>>();
            foreach (var m in mpbs)
            {
                if (!groups.ContainsKey(m.Family)) groups[m.Family] = new List<Mpb>();
                groups[m.Family].Add(m);
            }
            // Volume entries get consecutive numbers starting at 1000 within one call.
            int pn = 1000;
            foreach (var grp in groups)
            {
                var members = grp.Value;
                // Ties in Generation keep the first member seen.
                Mpb best = members[0];                        // aktuellste Generation gewinnt
                foreach (var m in members) if (m.Generation > best.Generation) best = m;
                var readers = new Dictionary<int, ReadFn>();
                foreach (var m in members) readers[m.Disk] = Engine.DeviceReader(handles[m.Disk], 512);
                foreach (var v in Assemble(best, members, physical, readers))
                {
                    var info = new DiskInfo();
                    info.Number = pn++;
                    info.Raid = v;
                    info.Model = "Intel " + v.LevelName + " „" + v.Name + "“";
                    info.Bus = v.MemberCount + " Platten" + (v.Missing > 0 ? ", " + v.Missing + " fehlt" : "");
                    info.Size = v.SizeBytes;
                    info.SectorSize = 512;
                    // Partitions are parsed only for volumes without a Problem; a parse failure is
                    // turned into a Problem instead of aborting discovery.
                    if (v.Problem == null)
                        try
                        {
                            var mr = MemberReaders(v, readers);
                            var dev = new RaidDevice(v, mr);
                            info.Partitions = PartitionTable.Parse(dev.Read, v.SizeBytes, 512, out string style);
                            info.Style = style;
                        }
                        catch (Exception ex) { v.Problem = "Inhalt nicht lesbar: " + ex.Message; }
                    list.Add(info);
                    foreach (int d in v.MemberDiskNumbers)
                        foreach (var pp in physical)
                            if (pp.Number == d) pp.RaidMemberOf = "Intel " + v.LevelName + " „" + v.Name + "“";
                }
            }
        }
        finally { foreach (var h in handles.Values) h.Dispose(); }
        return list;
    }
    /// <summary>
    /// Member position i gets the reader of its assigned disk, or null if unassigned, which
    /// RaidDevice treats as a missing member; assigned disks always come from the family members,
    /// which all have readers.
    /// </summary>
    static ReadFn?[] MemberReaders(ImsmVolume vol, Dictionary<int, ReadFn> readers)
    {
        var r = new ReadFn?[vol.MemberCount];
        for (int i = 0; i < r.Length; i++)
            if (vol.MemberDisk[i] >= 0) r[i] = readers[vol.MemberDisk[i]];
        return r;
    }

    /// <summary>
    /// Parsed metadata of one disk: its disk number, family and generation, the member serial list,
    /// and the raw per-volume records for ParseDev.
    /// </summary>
    sealed class Mpb { public int Disk; public uint Family, Generation; public string[] Serials = null!; public List<byte[]> Devs = new(); }

    /// <summary>
    /// Returns null when the signature, size range or checksum fails; the header sector is the
    /// second to last one on the disk.
    /// </summary>
    static Mpb? ReadMpb(ReadFn read, long diskSize)
    {
        var sec = new byte[512];
        read(diskSize - 1024, sec, 0, 512);        // MPB-Kopf im vorletzten Sektor
        if (Encoding.ASCII.GetString(sec, 0, 24) != Signature) return null;
        // The declared block size must lie between 216 bytes (start of the disk records) and 1
        // MiB.
        int mpbSize = (int)BitConverter.ToUInt32(sec, 36);
        if (mpbSize < 216 || mpbSize > 1 << 20) return null;
        int secs = (mpbSize + 511) / 512;
        var mpb = new byte[secs * 512];
        Buffer.BlockCopy(sec, 0, mpb, 0, 512);
        // Further sectors sit directly before the header sector: for mpbSize 1000, secs is 2 and
        // the second sector is read from diskSize - 1536 into mpb[512..1023].
        if (secs > 1) read(diskSize - 512 * (2 + secs - 1), mpb, 512, (secs - 1) * 512);
        // Prüfsumme
        uint sum = 0;
        uint stored = BitConverter.ToUInt32(mpb, 32);
        // The sum runs over the whole block including the stored checksum field, so subtracting
        // stored once leaves the sum of everything else, which must equal stored.
        for (int i = 0; i + 4 <= mpbSize; i += 4) sum += BitConverter.ToUInt32(mpb, i);
        if (sum - stored != stored) return null;
        var m = new Mpb();
        m.Family = BitConverter.ToUInt32(mpb, 40);
        m.Generation = BitConverter.ToUInt32(mpb, 44);
        // Disk and volume counts are single bytes, so each is at most 255.
        int numDisks = mpb[56], numVolumes = mpb[57];
        m.Serials = new string[numDisks];
        int p = 216;
        // Disk records are 48 bytes each, and their first 16 bytes hold the serial padded with
        // NULs or spaces.
        for (int i = 0; i < numDisks; i++) { m.Serials[i] = Encoding.ASCII.GetString(mpb, p, 16).TrimEnd('\0', ' '); p += 48; }
        // Volume records follow the disk records; each must leave room for the 112-byte header
        // plus the start of a map.
        for (int i = 0; i < numVolumes && p + 160 <= mpbSize; i++)
        {
            // This is the map byte that ParseDev reads as the member count; each member adds a
            // 4-byte ord entry to the 48-byte map.
            int mapState = mpb[p + 112 + 16];
            bool dirty = mpb[p + 80 + 8] != 0;
            int mapBytes = 48 + 4 * mapState;                  // Map eines Laufwerks
            // A set byte 88 (what ParseDev reports as migration) means a second map follows; for
            // example, 4 members with one map give 112 + 64 = 176 bytes.
            int size = 112 + mapBytes * (dirty ? 2 : 1);       // + Änderungspuffer
            if (p + size > mpbSize) break;
            var dev = new byte[size];
            Buffer.BlockCopy(mpb, p, dev, 0, size);
            m.Devs.Add(dev);
            p += size;
        }
        return m;
    }

    /// <summary>
    /// Reads only the first map at offset 112, and leaves every MemberDisk at -1 for Build to fill;
    /// the first failing check sets Problem.
    /// </summary>
    static ImsmVolume ParseDev(byte[] dev, uint family)
    {
        var v = new ImsmVolume();
        v.Family = family;
        v.Name = Encoding.ASCII.GetString(dev, 0, 16).TrimEnd('\0', ' ');
        // Sector count and start sector are each split into a low and a high 32-bit half.
        v.Sectors = BitConverter.ToUInt32(dev, 16) | ((long)BitConverter.ToUInt32(dev, 20) << 32);
        int map = 112;     // der einzige (aktuelle) Zustand
        v.Pba = BitConverter.ToUInt32(dev, map) | ((long)BitConverter.ToUInt32(dev, map + 20) << 32);
        v.StripSectors = BitConverter.ToUInt16(dev, map + 12);
        int rawLevel = dev[map + 15];
        v.MemberCount = dev[map + 16];
        v.Level = (rawLevel == 1 && v.MemberCount > 2) ? 10 : rawLevel;   // IMSM führt RAID 10 als Ebene 1 mit mehr als zwei Platten
        v.MemberDisk = new int[v.MemberCount];
        for (int i = 0; i < v.MemberCount; i++) v.MemberDisk[i] = -1;
        if (dev[88] != 0) v.Problem = "Das RAID wird gerade umgebaut (Migration) – bitte am Intel-Controller abschließen";
        else if (v.Level != 0 && v.Level != 1 && v.Level != 5 && v.Level != 10) v.Problem = "RAID-Level " + rawLevel + " wird nicht unterstützt";
        else if (v.Level != 1 && v.StripSectors == 0) v.Problem = "Ungültige Streifengröße";
        else if (v.Level == 10 && v.MemberCount % 2 != 0) v.Problem = "Ungültiges RAID 10";
        return v;
    }

    /// <summary>
    /// The ord table starts right after the 112-byte header and the 48-byte map start; only the low
    /// 24 bits are used as the slot index.
    /// </summary>
    static int OrdIndex(byte[] dev, int pos) => (int)BitConverter.ToUInt32(dev, 160 + pos * 4) & 0xFFFFFF;

    /// <summary>Ordnet die Platten den IMSM-Plätzen zu: zuerst eine von Hand
    /// festgelegte Reihenfolge, dann die Seriennummern. Bleiben Platten offen, werden
    /// alle Reihenfolgen der offenen Plätze geprüft und die mit dem stimmigsten
    /// Inhalt gewählt.</summary>
    static List<ImsmVolume> Assemble(Mpb best, List<Mpb> members, List<DiskInfo> physical,
        Dictionary<int, ReadFn> readers)
    {
        // Slots are first sized by the serial list of the newest block, then widened to the
        // highest slot index any volume's ord table uses.
        int n = best.Serials.Length;
        var wanted = new bool[256];
        foreach (var dev in best.Devs)
            for (int j = 0, cnt = dev[128]; j < cnt; j++)
            {
                int ix = OrdIndex(dev, j);
                // Slot indices of 256 and above are ignored.
                if (ix < wanted.Length) wanted[ix] = true;
            }
        int slots = n;
        for (int i = 0; i < wanted.Length; i++) if (wanted[i] && i + 1 > slots) slots = i + 1;
        var slot = new int[slots];
        for (int i = 0; i < slots; i++) slot[i] = -1;

        // Von Hand festgelegte Reihenfolge hat Vorrang (Datenträgernummer je Platz)
        var free = new List<int>();
        bool manualAny = false;
        Dictionary<int, int>? wish;
        // Manual entries count only for disks that are present in this family and for slots within
        // range.
        lock (manual) manual.TryGetValue(best.Family, out wish);
        if (wish != null)
            foreach (var kv in wish)
                foreach (var m in members)
                    if (m.Disk == kv.Value && kv.Key < slots) { slot[kv.Key] = kv.Value; manualAny = true; }
        foreach (var m in members)
        {
            // Disks already placed by hand are skipped.
            if (Array.IndexOf(slot, m.Disk) >= 0) continue;
            string serial = "";
            foreach (var pp in physical) if (pp.Number == m.Disk) serial = pp.Serial;
            // With no serial from the system, the test environment variable is consulted.
            if (string.IsNullOrEmpty(serial)) serial = TestSerial(m.Disk);
            int pos = -1;
            // Serial matching covers only the first n slots and only slots some volume references.
            for (int j = 0; j < n; j++)
                if (slot[j] < 0 && wanted[j] && SerialMatch(best.Serials[j], serial)) { pos = j; break; }
            if (pos >= 0) slot[pos] = m.Disk; else free.Add(m.Disk);
        }
        var freePos = new List<int>();
        for (int j = 0; j < slots; j++) if (slot[j] < 0 && wanted[j]) freePos.Add(j);
        // If every referenced slot is filled, leftover disks are not used and no content search
        // runs.
        if (freePos.Count == 0) free.Clear();
        string orderNote = free.Count > 0 ? "per Inhaltsprüfung" : manualAny ? "von Hand festgelegt" : "per Seriennummer";

        var chosen = slot;
        bool ambiguous = false;
        if (free.Count > 0)
        {
            // Alle Reihenfolgen der offenen Plätze ausprobieren und die mit der
            // höchsten Trefferzahl bei der Dateisystemprüfung wählen.
            var candidates = new List<int[]>();
            Permute(slot, freePos, free, new bool[free.Count], 0, candidates);
            int bestScore = int.MinValue;
            var bestOrders = new List<int[]>();
            foreach (var c in candidates)
            {
                int sum = 0;
                // A candidate's score is the sum over all volumes of the family, so one volume can
                // settle the order for all.
                foreach (var dev in best.Devs) sum += ScoreVolume(Build(dev, best.Family, c), readers);
                if (sum > bestScore) { bestScore = sum; bestOrders.Clear(); bestOrders.Add(c); }
                else if (sum == bestScore) bestOrders.Add(c);
            }
            // Among tied orders, the first in Permute's enumeration order is used.
            chosen = bestOrders[0];
            // Unterscheiden sich gleich bewertete Reihenfolgen im Aufbau, ist die
            // Zuordnung nicht eindeutig.
            {
                string? firstKey = null;
                foreach (var c in bestOrders)
                {
                    string key = "";
                    // LayoutKey ignores differences that do not change the data layout, such as
                    // swapping the two disks of a RAID 1 or of a RAID 10 pair.
                    foreach (var dev in best.Devs) key += LayoutKey(Build(dev, best.Family, c)) + "|";
                    if (firstKey == null) firstKey = key;
                    else if (key != firstKey) ambiguous = true;
                }
                // With no positive score, content gives no evidence, so any two candidates with
                // different layouts make the order ambiguous.
                if (bestScore <= 0 && candidates.Count > 1)
                {
                    string? firstAnyKey = null;
                    foreach (var c in candidates)
                    {
                        string key = "";
                        foreach (var dev in best.Devs) key += LayoutKey(Build(dev, best.Family, c)) + "|";
                        if (firstAnyKey == null) firstAnyKey = key;
                        else if (key != firstAnyKey) ambiguous = true;
                    }
                }
            }
        }

        var result = new List<ImsmVolume>();
        foreach (var dev in best.Devs)
        {
            var v = Build(dev, best.Family, chosen);
            v.OrderNote = orderNote;
            // RAID 1 is exempt, since any mirror order reads the same data.
            v.Ambiguous = ambiguous && v.Level != 1;
            foreach (var m in members) v.FamilyDisks.Add(m.Disk);
            if (v.Problem == null && !v.Readable)
                v.Problem = v.Missing + " von " + v.MemberCount + " Platten fehlen – Daten nicht vollständig lesbar";
            if (v.Problem == null && ambiguous && v.Level != 1)
                v.Problem = "Reihenfolge der Platten nicht eindeutig erkennbar";
            result.Add(v);
        }
        return result;
    }
    /// <summary>
    /// Assigns to each member position the disk placed in its IMSM slot, or -1 when the slot is
    /// empty or out of range.
    /// </summary>
    static ImsmVolume Build(byte[] dev, uint family, int[] slot)
    {
        var v = ParseDev(dev, family);
        v.OrdSlots = new int[v.MemberCount];
        for (int j = 0; j < v.MemberCount; j++)
        {
            int ix = OrdIndex(dev, j);
            v.OrdSlots[j] = ix;
            v.MemberDisk[j] = ix < slot.Length ? slot[ix] : -1;
        }
        return v;
    }
    /// <summary>
    /// free holds open slot positions and disks holds unplaced disk numbers; slot is changed in
    /// place and restored after each branch, and each complete assignment is cloned into outList.
    /// </summary>
    static void Permute(int[] slot, List<int> free, List<int> disks, bool[] taken, int k, List<int[]> outList)
    {
        // Stops once more than 50000 candidates have been collected.
        if (outList.Count > 50000) return;       // feste Obergrenze für die Rechenzeit
        if (k == free.Count) { outList.Add((int[])slot.Clone()); return; }
        int rem = 0;
        for (int i = 0; i < disks.Count; i++) if (!taken[i]) rem++;
        for (int i = 0; i < disks.Count; i++)
        {
            if (taken[i]) continue;
            taken[i] = true; slot[free[k]] = disks[i];
            Permute(slot, free, disks, taken, k + 1, outList);
            taken[i] = false; slot[free[k]] = -1;
        }
        // When fewer unplaced disks remain than open positions, position k may also stay empty
        // (missing member); with 2 positions and 1 disk this also yields the candidate with the
        // disk in the second position.
        if (rem < free.Count - k) Permute(slot, free, disks, taken, k + 1, outList);
    }
    /// <summary>
    /// For example, RAID 10 with members [5,3,2,4] gives "3/5;2/4;", and RAID 1 with [4,2] gives
    /// "2,4".
    /// </summary>
    static string LayoutKey(ImsmVolume v)
    {
        if (v.Level == 1)
        {
            var s = new List<int>(v.MemberDisk);
            s.Sort();
            return string.Join(",", s);
        }
        if (v.Level == 10)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < v.MemberCount / 2; i++)
                sb.Append(Math.Min(v.MemberDisk[2 * i], v.MemberDisk[2 * i + 1])).Append('/')
                  .Append(Math.Max(v.MemberDisk[2 * i], v.MemberDisk[2 * i + 1])).Append(';');
            return sb.ToString();
        }
        return string.Join(",", Array.ConvertAll(v.MemberDisk, x => x.ToString()));
    }
    /// <summary>Testhilfe für virtuelle Platten: DISKSNAP_TESTSERIALS=4=SERIENA,5=SERIENB.</summary>
    static string TestSerial(int disk)
    {
        // Entries are separated by commas and split at the first '='; the first entry whose
        // trimmed key equals the disk number wins, and "" means no match.
        string e = Environment.GetEnvironmentVariable("DISKSNAP_TESTSERIALS") ?? "";
        foreach (var part in e.Split(','))
        {
            int eq = part.IndexOf('=');
            if (eq > 0 && part.Substring(0, eq).Trim() == disk.ToString()) return part.Substring(eq + 1).Trim();
        }
        return "";
    }

    /// <summary>Intel speichert die Seriennummer mitunter gekürzt; manche Platten
    /// liefern sie außerdem mit paarweise vertauschten Zeichen.</summary>
    static bool SerialMatch(string imsm, string windows)
    {
        string a = Norm(imsm), b = Norm(windows);
        if (a.Length < 4 || b.Length < 4) return false;
        if (a == b || b.EndsWith(a) || a.EndsWith(b)) return true;
        // Zweier-Packen gedreht
        var sb = b.ToCharArray();
        // Swaps characters within each pair of the system serial, so "BADC2143" becomes
        // "ABCD1234"; an odd last character stays in place.
        for (int i = 0; i + 1 < sb.Length; i += 2) { char t = sb[i]; sb[i] = sb[i + 1]; sb[i + 1] = t; }
        string c = Norm(new string(sb));
        return c == a || c.EndsWith(a);
    }
    static string Norm(string s)
    {
        // Drops whitespace, NUL, '-' and '_' and upper-cases the rest.
        var sb = new System.Text.StringBuilder();
        foreach (char ch in s ?? "")
            if (!char.IsWhiteSpace(ch) && ch != '\0' && ch != '-' && ch != '_') sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }

    /// <summary>
    /// Volumes that have a Problem, are unreadable or are empty score 0, and so does any read
    /// exception, so they never beat a readable candidate.
    /// </summary>
    static int ScoreVolume(ImsmVolume v, Dictionary<int, ReadFn> readers)
    {
        if (v.Problem != null || !v.Readable || v.Sectors <= 0) return 0;
        try
        {
            var mr = MemberReaders(v, readers);
            int s = Score(new RaidDevice(v, mr).Read, v.SizeBytes);
            if (v.Level == 10) s += MirrorScore(v, mr);     // Spiegel müssen gleich sein
            return s;
        }
        catch { return 0; }
    }

    /// <summary>Prüft, ob die zwei Platten eines RAID-10-Paares übereinstimmen.</summary>
    static int MirrorScore(ImsmVolume v, ReadFn?[] rs)
    {
        int score = 0;
        // Bytes of data on each disk of a pair: total volume bytes divided by the number of pairs.
        long dataBytes = v.Sectors * 512 / (v.MemberCount / 2);
        var a = new byte[4096]; var b = new byte[4096];
        for (int p = 0; p < v.MemberCount / 2; p++)
        {
            var ra = rs[2 * p]; var rb = rs[2 * p + 1];
            if (ra == null || rb == null) continue;
            for (int k = 0; k < 32; k++)
            {
                // 32 samples spread evenly from the data start to about 4096 bytes before the end,
                // each rounded down to a 4096-byte boundary.
                long off = v.Pba * 512 + ((dataBytes - 4096) / 31) * k / 4096 * 4096;
                ra(off, a, 0, 4096); rb(off, b, 0, 4096);
                bool same = true, zero = true;
                // The zero check only covers bytes compared before a mismatch, but it is used only
                // when the blocks are equal.
                for (int i = 0; i < 4096; i++) { if (a[i] != b[i]) { same = false; break; } if (a[i] != 0) zero = false; }
                if (!same) score -= 4;                  // Unterschied: das eine Paar ist falsch
                else if (!zero) score++;                // beide Platten belegt
            }
        }
        return score;
    }

    /// <summary>Bewertet, wie stimmig der Inhalt ist: lesbare Partitionstabelle + Dateisystem.</summary>
    internal static int Score(ReadFn read, long size)
    {
        int score = 0;
        // MBR-Signatur
        var sec = new byte[1024];
        read(0, sec, 0, 1024);
        if (sec[510] == 0x55 && sec[511] == 0xAA) score++;
        if (Encoding.ASCII.GetString(sec, 512, 8) == "EFI PART")
        {
            score++;
            int hsize = BitConverter.ToInt32(sec, 524);
            if (GptCrcOk(sec, 512, hsize)) score += 2;     // Kopfprüfsumme stimmt
            long alt = BitConverter.ToInt64(sec, 544);
            // The backup header is checked only when the primary names the volume's last sector,
            // which also rejects layouts of the wrong size.
            if (alt == size / 512 - 1)                     // Sektorzahl stimmt
            {
                var t = new byte[512];
                read(alt * 512, t, 0, 512);
                if (Encoding.ASCII.GetString(t, 0, 8) == "EFI PART" && GptCrcOk(t, 0, hsize)) score += 4;
            }
            // Partitionseinträge + ihre Prüfsumme
            long ent = BitConverter.ToInt64(sec, 584);
            int cnt = BitConverter.ToInt32(sec, 592), esz = BitConverter.ToInt32(sec, 596);
            // The entry table is read only for plausible counts and entry sizes, which bounds the
            // buffer at 1 MiB.
            if (cnt > 0 && cnt <= 1024 && esz >= 128 && esz <= 1024)
            {
                var t = new byte[cnt * esz];
                read(ent * 512, t, 0, t.Length);
                if (Crc32.Compute(t, 0, t.Length) == BitConverter.ToUInt32(sec, 600)) score += 3;
            }
        }
        string style;
        var parts = PartitionTable.Parse(read, size, 512, out style);
        foreach (var p in parts)
        {
            // Container partitions and partitions starting within the last 4096 bytes are skipped.
            if (p.IsContainer || p.Offset + 4096 > size) continue;
            long off = p.Offset, len = Math.Min(p.Length, size - p.Offset);
            // Reads through sub are relative to the partition and fail beyond its clamped length.
            ReadFn sub = (o, b, i, c) => { if (o + c > len) throw new IOException("außerhalb"); read(off + o, b, i, c); };
            string? fs = null;
            try { fs = FileSystems.Detect(sub); } catch { }
            if (fs == null) continue;
            score += 2;
            if (fs == "NTFS")
            {
                // MFT und MFT-Spiegel müssen mit „FILE" beginnen
                try
                {
                    var b0 = new byte[512];
                    sub(0, b0, 0, 512);
                    // bps is bytes per sector times sectors per cluster from the NTFS boot sector,
                    // so the cluster numbers at 48 and 56 become byte offsets.
                    int bps = BitConverter.ToUInt16(b0, 11) * b0[13];
                    long mftCl = BitConverter.ToInt64(b0, 48), mirrCl = BitConverter.ToInt64(b0, 56);
                    var e = new byte[512];
                    sub(mftCl * bps, e, 0, 512);
                    if (Encoding.ASCII.GetString(e, 0, 4) == "FILE") score += 3;
                    sub(mirrCl * bps, e, 0, 512);
                    if (Encoding.ASCII.GetString(e, 0, 4) == "FILE") score += 2;
                }
                catch { }
            }
        }
        return score;
    }
    /// <summary>Prüft die CRC32 eines GPT-Kopfs (Prüfsummenfeld für die Berechnung auf 0).</summary>
    private static bool GptCrcOk(byte[] b, int off, int hsize)
    {
        // The header size must be within 92–512 bytes and fit in the buffer, otherwise the check
        // fails.
        if (hsize < 92 || hsize > 512 || off + hsize > b.Length) return false;
        var hdr = new byte[hsize];
        Buffer.BlockCopy(b, off, hdr, 0, hsize);
        uint stored = BitConverter.ToUInt32(hdr, 16);
        hdr[16] = hdr[17] = hdr[18] = hdr[19] = 0;
        return Crc32.Compute(hdr, 0, hsize) == stored;
    }
}
