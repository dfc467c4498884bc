/*
 * Reads a ReFS 3.x volume through a caller-supplied read function and builds an in-memory tree of
 * FsEntry objects that can then be browsed and copied. Load must run first. It reads the boot
 * header, superblock and newest checkpoint, then the container table, which fills the data that
 * Translate needs to map virtual clusters to physical ones. It then reads the object table through
 * that mapping and walks every directory tree breadth-first from RootOid. File data is described
 * either by resident bytes or by run lists built from extent trees, and CopyFile later reads it
 * back using those runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap
{
    /// <summary>
    /// Schreibgeschützter Leser für ReFS 3.x.
    /// Eingebundene Strukturen (FSRS-Container) verlangen eine zweite Adressierung.
    /// </summary>
    class RefsVolume : IFileSystem
    {
        /// <summary>
        /// Directory object id where the breadth-first walk starts; Load fails if the object table
        /// has no row for it.
        /// </summary>
        const long RootOid = 0x600;
        readonly ReadFn read;
        /// <summary>
        /// Both are zero until Load sets them; cs is the cluster size in bytes, and pageSize is the
        /// tree page size, which is never smaller than cs.
        /// </summary>
        int cs, pageSize;
        long cpc;   // Container-Clusterzählung
        int shift;  // cpc = 2^shift
        /// <summary>
        /// Maps a container number (virtual cluster shifted right by shift) to its first physical
        /// cluster.
        /// </summary>
        readonly Dictionary<long, long> containers = new Dictionary<long, long>();
        /// <summary>
        /// Maps an object id to the four cluster slots of that object's root tree page, in virtual
        /// addressing.
        /// </summary>
        readonly Dictionary<long, long[]> objects = new Dictionary<long, long[]>();
        long nextId = 1;

        public FsEntry Root;
        public int FileCount, DirCount;
        public string Version = "";

        public RefsVolume(ReadFn reader) { read = reader; }
        FsEntry IFileSystem.Root { get { return Root; } }
        /// <summary>
        /// N0 formats the counts with the current culture's group separators, e.g. 12345 becomes
        /// "12,345" in an English culture.
        /// </summary>
        public string Summary { get { return FileCount.ToString("N0") + " Dateien in " + DirCount.ToString("N0") + " Ordnern (ReFS " + Version + ")"; } }

        public List<FsEntry> Children(FsEntry dir) { return dir.Children ?? new List<FsEntry>(); }
        /// <summary>
        /// Entries that were never read as directories have null Children and report false;
        /// otherwise this scans the already-loaded children without reading from disk.
        /// </summary>
        public bool MayHaveSubdirs(FsEntry dir)
        {
            if (dir.Children == null) return false;
            foreach (FsEntry c in dir.Children) if (c.IsDir) return true;
            return false;
        }

        public static bool IsRefs(byte[] b)
        {
            // Checks two ASCII signatures, at offset 3 and offset 16 of the first sector; buffers
            // shorter than 20 bytes are rejected before any string is read.
            return b.Length >= 20 && Encoding.ASCII.GetString(b, 3, 4) == "ReFS" && Encoding.ASCII.GetString(b, 16, 4) == "FSRS";
        }
        static long U64(byte[] b, int o) { return BitConverter.ToInt64(b, o); }
        static int U32(byte[] b, int o) { return BitConverter.ToInt32(b, o); }
        static int U16(byte[] b, int o) { return BitConverter.ToUInt16(b, o); }

        byte[] Clusters(long lcn, int count)
        {
            byte[] b = new byte[count * cs];
            read(lcn * cs, b, 0, b.Length);
            return b;
        }
        /// <summary>
        /// Splits a virtual cluster into a container number and an offset. For example, with cpc
        /// 4096 (shift 12), vlcn 0x12345 looks up container 0x12 and returns its physical start
        /// plus 0x345; the offset mask only works because Load requires cpc to be a power of two.
        /// </summary>
        long Translate(long vlcn)
        {
            long phys;
            if (!containers.TryGetValue(vlcn >> shift, out phys)) throw new InvalidDataException("ReFS: Cluster " + vlcn + " liegt in keinem Container.");
            return phys + (vlcn & (cpc - 1));
        }
        static long[] Slots(byte[] b, int o)
        {
            return new long[] { U64(b, o), U64(b, o + 8), U64(b, o + 16), U64(b, o + 24) };
        }
        /// <summary>
        /// Reads one tree page cluster by cluster from the slots, translating each slot when virt
        /// is set. With cs 4096 and pageSize 16384, all four slots are used; with cs 16384 or
        /// larger, only the first slot is read.
        /// </summary>
        byte[] Page(long[] slots, bool virt)
        {
            int n = pageSize / cs;
            byte[] b = new byte[pageSize];
            for (int i = 0; i < n; i++)
            {
                long l = virt ? Translate(slots[i]) : slots[i];
                read(l * cs, b, i * cs, cs);
            }
            if (Encoding.ASCII.GetString(b, 0, 4) != "MSB+") throw new InvalidDataException("ReFS: Baumseite beschädigt.");
            return b;
        }
        delegate void RowFn(byte[] b, int row, int ko, int kl, int vo, int vl);
        /// <summary>
        /// Walks a B+ tree page and calls fn for every leaf row, recursing into child pages for
        /// index rows. desc is the offset of a 32-bit value that points to the node header. The
        /// header holds the level at +12 and, at +16 and +32, the start and end of a table of
        /// 4-byte row pointers.
        /// </summary>
        void Rows(byte[] b, int desc, bool virt, RowFn fn, int depth)
        {
            if (depth > 12) throw new InvalidDataException("ReFS: Baum zu tief.");
            int node = desc + U32(b, desc);
            int level = b[node + 12];
            int first = U32(b, node + 16), used = U32(b, node + 32);
            if (first < 0 || used < first || node + used > b.Length) throw new InvalidDataException("ReFS: Knoten beschädigt.");
            for (int off = first; off + 4 <= used; off += 4)
            {
                // Row fields are 16-bit offsets relative to the row start: key offset at +4, key
                // length at +6, value offset at +10, value length at +12. Rows whose key or value
                // would run past the page are skipped instead of failing.
                int r = node + U16(b, node + off), ko = r + U16(b, r + 4), kl = U16(b, r + 6), vo = r + U16(b, r + 10), vl = U16(b, r + 12);
                if (vo + vl > b.Length || ko + kl > b.Length) continue;
                if (level > 0)
                {
                    // Index values must hold the four 8-byte slots of the child page, and child
                    // pages keep their descriptor at 0x50.
                    if (vl < 32) continue;
                    byte[] child = Page(Slots(b, vo), virt);
                    Rows(child, 0x50, virt, fn, depth + 1);
                }
                else fn(b, r, ko, kl, vo, vl);
            }
        }

        public void Load(Action<string> status, Func<bool> cancelled)
        {
            byte[] hdr = new byte[512];
            read(0, hdr, 0, 512);
            if (!IsRefs(hdr)) throw new InvalidDataException("Keine ReFS-Partition.");
            // Cluster size is the product of two header fields, e.g. 512 × 8 = 4096; values
            // outside 512 bytes to 1 MiB stop the load before any cluster read.
            cs = U32(hdr, 0x20) * U32(hdr, 0x24);
            if (cs < 512 || cs > 1048576) throw new InvalidDataException("ReFS: Clustergröße unplausibel.");
            Version = hdr[0x28] + "." + hdr[0x29];
            if (hdr[0x28] != 3) throw new NotSupportedException("ReFS " + Version + " wird nicht unterstützt (nur 3.x).");
            pageSize = Math.Max(16384, cs);
            // Converts the header's count, which is multiplied by the field at 0x20, into
            // clusters, so the backup superblock positions at the end can be computed.
            long totalClusters = U64(hdr, 0x18) * U32(hdr, 0x20) / cs;

            // Superblöcke: Cluster 30, Größe-2, Größe-3.
            byte[] sup = null;
            foreach (long c in new[] { 30, totalClusters - 2, totalClusters - 3 })
            {
                if (c <= 0) continue;
                byte[] b = Clusters(c, 1);
                if (Encoding.ASCII.GetString(b, 0, 4) == "SUPB") { sup = b; break; }
            }
            if (sup == null) throw new InvalidDataException("ReFS: Superblock nicht gefunden.");
            int sOff = U32(sup, 0x70);
            // Der jüngere der beiden Checkpoints wird genommen.
            byte[] cp = null;
            for (int i = 0; i < 2; i++)
            {
                byte[] b = Clusters(U64(sup, sOff + i * 8), pageSize / cs);
                if (Encoding.ASCII.GetString(b, 0, 4) != "CHKP") continue;
                // Between the two checkpoint copies, the one with the larger 64-bit value at 0x60
                // wins; a copy without the CHKP signature is ignored.
                if (cp == null || U64(b, 0x60) > U64(cp, 0x60)) cp = b;
            }
            if (cp == null) throw new InvalidDataException("ReFS: Checkpoint nicht gefunden.");
            // Flag bit 0x200 selects whether the reference table offset is read from 0x94 or is
            // 0x94 itself. Each of the 13 table entries is a 32-bit offset to a four-slot page
            // reference inside the checkpoint.
            int cOff = (U32(cp, 0x78) & 0x200) != 0 ? U32(cp, 0x94) : 0x94;
            long[][] sl = new long[13][];
            for (int i = 0; i < 13; i++) sl[i] = Slots(cp, U32(cp, cOff + i * 4));

            if (status != null) status("Lese ReFS-Container …");
            // Reference 7 is read with physical addressing, because container translation is not
            // yet available; every later tree read goes through Translate.
            Rows(Page(sl[7], false), 0x50, false, delegate(byte[] b, int r, int ko, int kl, int vo, int vl)
            {
                if (kl < 8 || vl < 48) return;
                // Each row overwrites cpc, so the last container row decides the value. The
                // physical start is the 8 bytes that begin 16 bytes before the value's end.
                cpc = (uint)U32(b, vo + 24);
                containers[U64(b, ko)] = U64(b, vo + vl - 16);
            }, 0);
            if (cpc <= 0 || (cpc & (cpc - 1)) != 0) throw new InvalidDataException("ReFS: Container-Tabelle unplausibel.");
            // Computes log2 of cpc, e.g. cpc 4096 gives shift 12, as used by Translate.
            shift = 0;
            while ((1L << shift) < cpc) shift++;

            if (status != null) status("Lese ReFS-Objekttabelle …");
            Rows(Page(sl[0], true), 0x50, true, delegate(byte[] b, int r, int ko, int kl, int vo, int vl)
            {
                if (kl < 16 || vl < 64) return;
                // The object id is the second 8-byte key field, and the page slots start 32 bytes
                // into the value; a later row with the same id replaces the earlier one.
                objects[U64(b, ko + 8)] = Slots(b, vo + 32);
            }, 0);
            if (!objects.ContainsKey(RootOid)) throw new InvalidDataException("ReFS: Stammverzeichnis fehlt.");

            Root = new FsEntry { Id = nextId++, Name = "", IsDir = true, Children = new List<FsEntry>() };
            // Breitensuche; ausgelagerte Dateien werden erst am Ende mit ihrem Datensatz gelesen.
            var queue = new Queue<KeyValuePair<long, FsEntry>>();
            // visited stops a directory that is referenced more than once, or in a cycle, from
            // being queued and read again.
            var visited = new HashSet<long>();
            queue.Enqueue(new KeyValuePair<long, FsEntry>(RootOid, Root)); visited.Add(RootOid);
            int n = 0;
            while (queue.Count > 0)
            {
                if (cancelled != null && cancelled()) throw new OperationCanceledException();
                var d = queue.Dequeue();
                // Reports progress only every 16th directory (n = 16, 32, …), so status is not
                // called for each one.
                if (status != null && ((++n) & 15) == 0) status("Lese ReFS-Verzeichnisse … " + n);
                foreach (var sub in ReadDirectory(d.Key, d.Value))
                    if (visited.Add(sub.Key)) queue.Enqueue(sub);
            }
            // Die Datensätze der ausgelagerten Dateien wurden beim Lesen der Verzeichnisse gesammelt.
            foreach (var p in pending)
            {
                byte[] rec;
                // Files resolve only after all directories are read, because a file's record row
                // can sit in a directory tree that is dequeued later than its name entry.
                if (backings.TryGetValue(p.Value, out rec)) ParseRecord(p.Key, rec);
                else { p.Key.ProblemText = "Datensatz der Datei nicht gefunden"; }
            }
            // Clearing releases the copied record buffers and keeps a second Load from resolving
            // stale entries.
            pending.Clear();
            backings.Clear();
        }

        // Ein Verzeichnisinhalt liegt in einem eigenen B+Baum; Typ 0x30 sind Namenseinträge,
        // Typ 0x40 die Datensätze ausgelagerter Dateien.
        readonly Dictionary<string, byte[]> backings = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds file entries whose record is elsewhere, paired with the same "oid:key" hex string
        /// form used as the backings key.
        /// </summary>
        readonly List<KeyValuePair<FsEntry, string>> pending = new List<KeyValuePair<FsEntry, string>>();

        /// <summary>
        /// Adds each named child of one directory to dir.Children and updates the counters. Only
        /// subdirectories are returned, paired with their object id, for the queue in Load; files
        /// are resolved in place or deferred to pending.
        /// </summary>
        List<KeyValuePair<long, FsEntry>> ReadDirectory(long oid, FsEntry dir)
        {
            var subs = new List<KeyValuePair<long, FsEntry>>();
            long[] ds;
            // A directory id missing from the object table marks the entry and yields no children
            // rather than aborting the whole load.
            if (!objects.TryGetValue(oid, out ds)) { dir.ProblemText = "Verzeichnis nicht lesbar"; return subs; }
            if (dir.Children == null) dir.Children = new List<FsEntry>();
            Rows(Page(ds, true), 0x50, true, delegate(byte[] b, int r, int ko, int kl, int vo, int vl)
            {
                if (kl < 4) return;
                int type = U16(b, ko), flag = U16(b, ko + 2);
                // Datensatz einer ausgelagerten Datei.
                if (type == 0x40 && kl >= 16)
                {
                    byte[] backing = new byte[vl]; Buffer.BlockCopy(b, vo, backing, 0, vl);
                    // The key combines this directory's object id with the key's second 8-byte
                    // field, both in lowercase hex, which matches how pending keys are formed.
                    backings[oid.ToString("x") + ":" + U64(b, ko + 8).ToString("x")] = backing;
                    return;
                }
                if (type != 0x30) return;
                // The name is UTF-16 starting 4 bytes into the key, with trailing NUL characters
                // trimmed.
                var e = new FsEntry { Id = nextId++, Parent = dir.Id, Name = Encoding.Unicode.GetString(b, ko + 4, kl - 4).TrimEnd('\0') };
                if (flag == 2 && vl >= 64 + 4) // Eintrag mit Verweis auf einen eigenen Datensatz.
                {
                    e.Attributes = (uint)U32(b, vo + 64);
                    e.Modified = Time(U64(b, vo + 24));
                    e.IsDir = (e.Attributes & 0x10000000) != 0;
                    if (e.IsDir) { e.Children = new List<FsEntry>(); subs.Add(new KeyValuePair<long, FsEntry>(U64(b, vo + 8), e)); }
                    else
                    {
                        // Datei: der Datensatz liegt gesondert und wird am Ende gelesen.
                        e.Size = U64(b, vo + 56);
                        // The lookup key is the value's field at +8 followed by its field at +0,
                        // both in hex; a file whose pair never appears in any directory gets a
                        // problem text at the end of Load.
                        pending.Add(new KeyValuePair<FsEntry,string>(e, U64(b, vo + 8).ToString("x") + ":" + U64(b, vo).ToString("x")));
                    }
                }
                else if (flag == 1 && vl > 0x60) // Datei mit eingelegtem Datensatz.
                {
                    // The record is copied out because ParseRecord walks it as a standalone tree
                    // whose descriptor sits at offset 0.
                    byte[] backing = new byte[vl]; Buffer.BlockCopy(b, vo, backing, 0, vl);
                    e.Attributes = (uint)U32(backing, 0x48);
                    e.Modified = Time(U64(backing, 0x30));
                    e.Size = U64(backing, 0x58);
                    ParseRecord(e, backing);
                }
                else return;
                // Entries with any other flag have already returned, so they are neither counted
                // nor added as children.
                e.Attributes &= 0x0fffffff;
                if (e.IsDir) DirCount++; else FileCount++;
                dir.Children.Add(e);
            }, 0);
            return subs;
        }
        /// <summary>
        /// Converts a FILETIME value; zero, negative or out-of-range values give DateTime.MinValue
        /// instead of throwing.
        /// </summary>
        static DateTime Time(long ft) { try { return ft > 0 ? DateTime.FromFileTimeUtc(ft).ToLocalTime() : DateTime.MinValue; } catch { return DateTime.MinValue; } }

        // Liest den Datenstrom eines Datensatzes: eingebettet oder als Extent-Liste.
        void ParseRecord(FsEntry e, byte[] v)
        {
            bool found = false, sharedLive = false;
            long snapId = -1;
            List<long[]> snapRuns = null;
            try
            {
                // Each row is checked for two things. Snapshot stream rows are always checked, but
                // only the first matching resident or non-resident stream row sets the entry's
                // data.
                Rows(v, 0, true, delegate(byte[] b, int r, int ko, int kl, int vo, int vl)
                {
                    if (kl < 16) return;
                    // Der jüngste Schnappschuss mit eigenen Clustern wird gemerkt.
                    if (U32(b, ko + 8) == -2147483646 && U16(b, ko + 12) == 0x80 && kl >= 20 && vl >= 88)
                    {
                        long sid = (uint)U32(b, ko + 16);
                        // Only ids above 0x1000 with a nonzero field at +72 count, and among those
                        // the largest id wins.
                        if (sid > 0x1000 && sid > snapId && U64(b, vo + 72) > 0) { snapId = sid; snapRuns = Extents(b, vo, vl); }
                    }
                    if (found) return;
                    uint attr = (uint)U32(b, ko + 8);
                    if (U16(b, ko + 12) != 0x80) return;
                    // Resident data starts at value offset 0x3c. For example, with vl 0x100 a
                    // length of 0xC4 fits exactly, but 0xC5 makes the row be ignored.
                    if (attr == 0x80000001 && vl >= 0x3c)
                    {
                        long len = U64(b, vo + 32);
                        if (len < 0 || 0x3c + len > vl) return;
                        e.Size = len; e.Resident = new byte[len];
                        Buffer.BlockCopy(b, vo + 0x3c, e.Resident, 0, (int)len);
                        e.NonResident = false; found = true;
                    }
                    else if (attr == 0x80000002 && kl >= 20 && U32(b, ko + 16) == 0x1000 && vl >= 88)
                    {
                        // InitSize is kept separately, so CopyFile can limit how much of the
                        // stream counts as valid data.
                        e.Size = U64(b, vo + 56);
                        e.InitSize = U64(b, vo + 64);
                        e.NonResident = true;
                        e.Runs = Extents(b, vo, vl);
                        // A live stream with a zero field at +72 and a nonzero size is the case
                        // where the newest snapshot's runs replace the stream's own runs.
                        sharedLive = U64(b, vo + 72) == 0 && e.Size > 0;
                        found = true;
                    }
                }, 0);
            }
            catch (Exception ex) { e.ProblemText = "Datensatz nicht lesbar (" + ex.Message + ")"; return; }
            // Hat der Datenstrom selbst keine Cluster, gelten die Bereiche des jüngsten Schnappschusses.
            if (sharedLive && snapRuns != null) e.Runs = snapRuns;
            // An empty file without a stream row is accepted; a non-empty one is marked.
            if (!found && e.Size > 0) e.ProblemText = "Datenstrom nicht gefunden";
        }

        // Extent-Einträge: Cluster (8), Status (2), Startblock (4, ab +12), Anzahl (4, ab +20).
        List<long[]> Extents(byte[] b, int vo, int vl)
        {
            var ext = new List<long[]>();
            int desc = vo + U32(b, vo);
            // The extent tree header is found through a 32-bit offset at the start of the value
            // and needs at least 40 bytes inside the value.
            if (desc + 40 > vo + vl) return ext;
            CollectExtents(b, desc, ext, 0);
            // Sorting by start block puts runs in stream order, whichever order the tree returned
            // them in.
            ext.Sort(delegate(long[] a, long[] c) { return a[0].CompareTo(c[0]); });
            // Ein Eintrag kann einen zusammenhängenden Bereich abdecken, der eine Containergrenze überschreitet.
            var runs = new List<long[]>();
            foreach (long[] x in ext)
            {
                long len = x[0], vlcn = x[1], count = x[2];
                int state = (int)x[3];
                // Extents that this test classes as virt are kept whole with lcn -1 and are not
                // translated; all others are split at container boundaries.
                bool virt = (state & 0x20) != 0 || (state != 0 && (state & 0x10) == 0) || vlcn == 0;
                while (count > 0)
                {
                    long avail = count, lcn = -1;
                    if (!virt)
                    {
                        long off = vlcn & (cpc - 1);
                        // For example, with cpc 4096, vlcn 4000 and count 200, the first piece
                        // covers 96 clusters up to the container's end, and the next piece starts
                        // at vlcn 4096 with the remaining 104.
                        avail = Math.Min(count, cpc - off);
                        lcn = Translate(vlcn); // zugleich Prüfung: liegt der Teil in einem Container
                    }
                    // Run layout is {start block in the stream, physical cluster or -1, cluster
                    // count}.
                    runs.Add(new long[] { len, lcn, avail });
                    len += avail; vlcn += avail; count -= avail;
                }
            }
            return runs;
        }
        /// <summary>
        /// Reads an extent node whose header sits directly at h. Leaf rows become extents, and
        /// index rows load child pages through PageExtents.
        /// </summary>
        void CollectExtents(byte[] b, int h, List<long[]> ext, int depth)
        {
            if (depth > 8) throw new InvalidDataException("ReFS: Extent-Baum zu tief.");
            int level = b[h + 12];
            int first = U32(b, h + 16), used = U32(b, h + 32);
            for (int off = first; off + 4 <= used && h + off + 4 <= b.Length; off += 4)
            {
                int r = h + U16(b, h + off);
                int vo = r + U16(b, r + 10);
                if (level > 0)
                {
                    if (U16(b, r + 12) < 32 || vo + 32 > b.Length) continue;
                    byte[] page = Page(Slots(b, vo), true);
                    PageExtents(page, ext, depth + 1);
                }
                else
                {
                    if (vo + 24 > b.Length) continue;
                    AddExtent(b, vo, ext);
                }
            }
        }
        void PageExtents(byte[] page, List<long[]> ext, int depth)
        {
            if (depth > 8) throw new InvalidDataException("ReFS: Extent-Baum zu tief.");
            // Child pages keep their node header at 0x50 plus an indirection offset, unlike the
            // embedded header that CollectExtents reads.
            int pOff = 0x50 + U32(page, 0x50);
            if (pOff < 0x50 || pOff + 36 > page.Length) throw new InvalidDataException("ReFS: Knoten beschädigt.");
            int level = page[pOff + 12];
            int pFirst = U32(page, pOff + 16), pUsed = U32(page, pOff + 32);
            if (pFirst < 0 || pUsed < pFirst || pOff + pUsed > page.Length) throw new InvalidDataException("ReFS: Knoten beschädigt.");
            for (int q = pFirst; q + 4 <= pUsed; q += 4)
            {
                int pr = pOff + U16(page, pOff + q);
                if (pr + 14 > page.Length) continue;
                int pvo = pr + U16(page, pr + 10), pvl = U16(page, pr + 12);
                if (pvo + pvl > page.Length) continue;
                if (level > 0)
                {
                    if (pvl >= 32) PageExtents(Page(Slots(page, pvo), true), ext, depth + 1);
                }
                else if (pvl >= 24) AddExtent(page, pvo, ext);
            }
        }
        /// <summary>
        /// Layout: virtual cluster at +0, 16-bit state at +8, start block at +12 and count at +20,
        /// both unsigned 32-bit. The entry is stored as {block, vlcn, count, state}, and
        /// zero-length extents are dropped.
        /// </summary>
        static void AddExtent(byte[] b, int x, List<long[]> ext)
        {
            long vlcn = U64(b, x);
            int state = U16(b, x + 8);
            long block = (uint)U32(b, x + 12), count = (uint)U32(b, x + 20);
            if (count > 0) ext.Add(new long[] { block, vlcn, count, state });
        }

        /// <summary>Schreibt den Inhalt der Datei in <paramref name="output"/>.</summary>
        public void CopyFile(FsEntry e, Stream output, Action<long> progress, Func<bool> cancelled)
        {
            // An entry that reports a problem is refused with that text instead of being copied as
            // partial data.
            if (e.Problem != null) throw new NotSupportedException(e.Problem);
            if (!e.NonResident) { if (e.Resident != null) { output.Write(e.Resident, 0, e.Resident.Length); if (progress != null) progress(e.Resident.Length); } return; }
            // A negative InitSize means the whole size is valid. Otherwise the smaller value is
            // used, e.g. Size 10000 with InitSize 4096 gives 4096.
            long valid = e.InitSize >= 0 ? Math.Min(e.InitSize, e.Size) : e.Size;
            RunCopier.Copy(read, cs, e.Runs ?? new List<long[]>(), e.Size, valid, output, progress, cancelled);
        }
    }
}
