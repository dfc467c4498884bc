/*
 * Reads an LVM2 physical volume through a ReadFn and turns it into logical volumes that can be
 * read and marked. ReadLabel looks for the label in the first four 512-byte sectors and collects
 * the data start and metadata areas. ReadMetadata pulls the text from the first metadata area
 * whose header checks out, and LvmConfig.Parse turns that text into nested dictionaries from which
 * Volumes builds LogicalVolume objects with sorted segments. Analyze marks everything before the
 * data area and the metadata areas, then hands each volume lying wholly in linear segments on this
 * PV to FileSystems.Analyze through a mark function that maps LV offsets back to PV offsets; for
 * other volumes it marks their stripes on this PV whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap;

static class Lvm
{
    /// <summary>Label eines physikalischen Volumes: UUID, Datenbereich, Metadatenbereiche.</summary>
    class PvInfo
    {
        /// <summary>
        /// 32 ASCII characters from the PV header; Volumes compares it with each metadata "id"
        /// after the dashes are removed.
        /// </summary>
        public string Uuid;
        /// <summary>
        /// Byte offset of the first data area listed in the label; Volumes overrides it with the
        /// metadata value "pe_start" when that key is present.
        /// </summary>
        public long PeStart;
        /// <summary>
        /// Each entry is {offset, size} in bytes of one metadata area, in label order.
        /// </summary>
        public readonly List<long[]> Mdas = new();
    }

    /// <summary>
    /// Reads the first 4096 bytes and accepts the first of the four 512-byte sectors that has both
    /// signatures, at bytes 0 and 24. The 32-bit value at byte 20 of that sector locates the PV
    /// header relative to the sector, e.g. a label in sector 1 with value 32 puts the header at
    /// byte 544.
    /// </summary>
    static PvInfo ReadLabel(ReadFn read)
    {
        var buf = new byte[4096];
        read(0, buf, 0, buf.Length);
        for (int sector = 0; sector < 4; sector++)
        {
            int at = sector * 512;
            if (Encoding.ASCII.GetString(buf, at, 8) != "LABELONE" || Encoding.ASCII.GetString(buf, at + 24, 8) != "LVM2 001") continue;

            int pos = at + (int)BitConverter.ToUInt32(buf, at + 20);
            var pv = new PvInfo();
            pv.Uuid = Encoding.ASCII.GetString(buf, pos, 32);
            // Skips the 32 UUID bytes and 8 bytes after them, landing on the list of data areas.
            pos += 40;

            // Datenbereiche bis (0, 0); der erste bestimmt den Beginn der Extents
            bool noData = true;
            // Each entry is two 64-bit values; the bound stops the scan at the end of the buffer
            // if no (0, 0) terminator appears.
            while (pos + 16 <= buf.Length)
            {
                long offset = BitConverter.ToInt64(buf, pos);
                long size = BitConverter.ToInt64(buf, pos + 8);
                pos += 16;
                if (offset == 0 && size == 0) break;
                if (noData)
                {
                    pv.PeStart = offset;
                    noData = false;
                }
            }

            // Metadatenbereiche bis (0, 0)
            while (pos + 16 <= buf.Length)
            {
                long offset = BitConverter.ToInt64(buf, pos);
                long size = BitConverter.ToInt64(buf, pos + 8);
                pos += 16;
                if (offset == 0 && size == 0) break;
                pv.Mdas.Add(new long[] { offset, size });
            }

            // A label without any data area is rejected even if metadata areas were collected.
            if (noData) throw new InvalidDataException("LVM: kein Datenbereich.");
            return pv;
        }

        throw new InvalidDataException("LVM-Label nicht gefunden.");
    }

    /// <summary>
    /// Tries the metadata areas in label order. The 512-byte header at the area start holds the
    /// area size at byte 32 and the text offset and size at 40 and 48, both relative to the area
    /// start.
    /// </summary>
    static string ReadMetadata(ReadFn read, PvInfo pv)
    {
        foreach (var mda in pv.Mdas)
        {
            var header = new byte[512];
            read(mda[0], header, 0, 512);
            if (Encoding.ASCII.GetString(header, 4, 16) != " LVM2 x[5A%r0N*>") continue;

            long areaSize = BitConverter.ToInt64(header, 32);
            long textOffset = BitConverter.ToInt64(header, 40);
            long textSize = BitConverter.ToInt64(header, 48);
            // Skips headers whose text is empty, larger than 64 MiB or starts beyond the area, and
            // goes on to the next area.
            if (textSize <= 0 || textSize > 64L * 1024 * 1024 || textOffset >= areaSize) continue;

            var text = new byte[textSize];
            // Example of the wrap: area size 1 MiB, text offset 1 MiB minus 1000, text size 3000
            // reads 1000 bytes up to the area end and the other 2000 from byte 512 of the area.
            long first = Math.Min(textSize, areaSize - textOffset);
            read(mda[0] + textOffset, text, 0, (int)first);
            // Ringpuffer: der Rest steht direkt hinter dem Kopf
            if (first < textSize) read(mda[0] + 512, text, (int)first, (int)(textSize - first));
            // The text ends at the first zero byte, or fills the whole buffer if none is found.
            int end = Array.IndexOf(text, (byte)0);
            return Encoding.UTF8.GetString(text, 0, end < 0 ? text.Length : end);
        }

        throw new InvalidDataException("LVM-Metadaten nicht lesbar.");
    }

    /// <summary>Die logischen Volumes der Gruppe, zu der dieses PV gehört.</summary>
    public static List<LogicalVolume> Volumes(ReadFn read, long length)
    {
        var pv = ReadLabel(read);
        var root = LvmConfig.Parse(ReadMetadata(read, pv));

        // The first top-level section containing "physical_volumes" is taken as the volume group;
        // top-level scalars fail the cast and are skipped.
        Dictionary<string, object> vg = null;
        foreach (var entry in root)
        {
            var section = entry.Value as Dictionary<string, object>;
            if (section != null && section.ContainsKey("physical_volumes"))
            {
                vg = section;
                break;
            }
        }

        if (vg == null) throw new InvalidDataException("LVM: keine Volume-Gruppe gefunden.");

        // "extent_size" counts 512-byte sectors, e.g. 8192 gives 4 MiB extents; a missing or
        // non-numeric value throws inside Num.
        long extentBytes = LvmConfig.Num(vg, "extent_size") * 512;
        if (extentBytes <= 0) throw new InvalidDataException("LVM: ungültige Extent-Größe.");

        string thisPv = null;
        long peStart = pv.PeStart;
        foreach (var entry in (Dictionary<string, object>)vg["physical_volumes"])
        {
            var pvSection = entry.Value as Dictionary<string, object>;
            if (pvSection == null) continue;
            // The dash-free "id" must equal the label UUID; if several sections match, the last
            // one decides the name and pe_start.
            if ((LvmConfig.Str(pvSection, "id") ?? "").Replace("-", "") != pv.Uuid) continue;
            thisPv = entry.Key;
            // "pe_start" is also in sectors and replaces the offset taken from the label.
            if (pvSection.ContainsKey("pe_start")) peStart = LvmConfig.Num(pvSection, "pe_start") * 512;
        }

        if (thisPv == null) throw new InvalidDataException("LVM: dieses PV fehlt in den Metadaten.");

        var result = new List<LogicalVolume>();
        // A group without a "logical_volumes" section yields an empty list.
        if (!vg.ContainsKey("logical_volumes")) return result;

        foreach (var entry in (Dictionary<string, object>)vg["logical_volumes"])
        {
            var lvSection = entry.Value as Dictionary<string, object>;
            if (lvSection == null) continue;

            var lv = new LogicalVolume();
            lv.Name = entry.Key;
            lv.ExtentBytes = extentBytes;
            lv.PeStart = peStart;
            lv.ThisPv = thisPv;
            lv.PvRead = read;
            var status = lvSection.ContainsKey("status") ? lvSection["status"] as List<object> : null;
            // Visible is true only if "status" is a list containing the string "VISIBLE".
            lv.Visible = status != null && status.Contains("VISIBLE");

            foreach (var part in lvSection)
            {
                var segSection = part.Value as Dictionary<string, object>;
                // Every nested section whose key starts with "segment" becomes a Segment, whatever
                // its type.
                if (segSection == null || !part.Key.StartsWith("segment")) continue;

                var seg = new Segment();
                seg.LvStart = LvmConfig.Num(segSection, "start_extent");
                seg.Count = LvmConfig.Num(segSection, "extent_count");
                // Only "striped" segments with a "stripes" list get Stripes; all others keep
                // Stripes null and Linear false, which makes the volume unreadable.
                if (LvmConfig.Str(segSection, "type") == "striped" && segSection.ContainsKey("stripes"))
                {
                    var stripes = (List<object>)segSection["stripes"];
                    seg.StripeCount = LvmConfig.Num(segSection, "stripe_count");
                    seg.Stripes = new List<long[]>();
                    // The list alternates PV name and start extent; e.g. ["pv0", 0, "pv1", 100]
                    // with thisPv "pv0" gives {0, 0} and {-1, 100}.
                    for (int i = 0; i + 1 < stripes.Count; i += 2)
                        seg.Stripes.Add(new long[] { (string)stripes[i] == thisPv ? 0 : -1, Convert.ToInt64(stripes[i + 1]) });
                    // A single-stripe segment is treated as linear and keeps the PV name even when
                    // it names another PV; Readable then checks that name.
                    if (seg.StripeCount == 1 && stripes.Count == 2)
                    {
                        seg.Linear = true;
                        seg.Pv = (string)stripes[0];
                        seg.PvStart = Convert.ToInt64(stripes[1]);
                    }
                }

                lv.Segments.Add(seg);
            }

            // Orders segments by their first logical extent.
            lv.Segments.Sort((a, b) => a.LvStart.CompareTo(b.LvStart));
            result.Add(lv);
        }

        return result;
    }

    /// <summary>Markiert Label, Metadaten und die belegten Bereiche aller logischen Volumes.</summary>
    public static bool Analyze(ReadFn read, long length, MarkFn mark, AnalyzeContext ctx, string name)
    {
        // If the volumes cannot be worked out, the whole device is marked and the analysis still
        // counts as done.
        List<LogicalVolume> volumes;
        try
        {
            volumes = Volumes(read, length);
        }
        catch (Exception e)
        {
            ctx.Log(name + ": LVM – alle Sektoren, weil " + e.Message);
            mark(0, length);
            return true;
        }

        // The label is read again for its metadata areas, which Volumes does not return.
        var pv = ReadLabel(read);
        // The data start comes from the first volume, which reflects "pe_start" from the metadata
        // when present, else from the label; everything before it is marked.
        long dataStart = volumes.Count > 0 ? volumes[0].PeStart : pv.PeStart;
        mark(0, dataStart);
        foreach (var mda in pv.Mdas) mark(mda[0], mda[1]);
        ctx.Log(name + ": LVM mit " + volumes.Count + " logischen Volumes.");

        foreach (var lv in volumes)
        {
            string lvName = name + " › " + lv.Name;
            bool analyzed = false;
            if (lv.Readable)
            {
                var vol = lv;
                // Clips the request to the volume length and splits it at segment ends, e.g. with
                // 4 MiB extents a 2 MiB mark starting 1 MiB before a segment end becomes two PV
                // marks of 1 MiB each.
                MarkFn lvMark = (off, len) =>
                {
                    long end = Math.Min(off + len, vol.Length);
                    while (off < end)
                    {
                        long contig;
                        long pvOff = vol.PvOffset(off, out contig);
                        long n = Math.Min(end - off, contig);
                        mark(pvOff, n);
                        off += n;
                    }
                };
                // Its result decides whether the fallback below marks the volume's extents
                // instead.
                analyzed = FileSystems.Analyze(lv.Read, lv.Length, lvMark, ctx, lvName);
            }

            if (!analyzed)
            {
                foreach (var seg in lv.Segments)
                {
                    if (seg.Stripes == null) continue;
                    // Each stripe holds Count / StripeCount extents, e.g. 100 extents over 2
                    // stripes gives 50; only stripes on this PV are marked, from their start
                    // extent.
                    long perStripe = seg.StripeCount > 0 ? seg.Count / seg.StripeCount : seg.Count;
                    foreach (var stripe in seg.Stripes)
                        if (stripe[0] == 0) mark(dataStart + stripe[1] * lv.ExtentBytes, perStripe * lv.ExtentBytes);
                }

                // The log line appears only for readable volumes whose contents were not
                // recognised.
                if (lv.Readable) ctx.Log(lvName + ": Inhalt unbekannt – alle Sektoren.");
            }
        }

        return true;
    }

    /// <summary>Ein logisches Volume: eine Folge von Abschnitten.</summary>
    internal class LogicalVolume
    {
        public string Name;
        public bool Visible;
        public long ExtentBytes;
        public long PeStart;   // Beginn des Datenbereichs des PV, in dem es liegt
        public string ThisPv;  // PV-Bezeichner dieses Zugriffs
        public readonly List<Segment> Segments = new();
        public ReadFn PvRead;

        /// <summary>
        /// Sum of extent counts times extent size; segments are assumed to fill the volume without
        /// gaps.
        /// </summary>
        public long Length { get { long s = 0; foreach (var x in Segments) s += x.Count; return s * ExtentBytes; } }

        public bool Readable
        {
            get
            {
                // A volume counts as readable only if it has segments and every one of them is
                // linear on this PV.
                if (Segments.Count == 0) return false;
                foreach (var s in Segments)
                    if (!s.Linear || s.Pv != ThisPv) return false;
                return true;
            }
        }

        /// <summary>Byte-Offset eines logischen Offsets auf dem zugehörigen PV.</summary>
        public long PvOffset(long lvOffset, out long contiguous)
        {
            // Finds the segment holding the extent and reports the bytes left to its end. Example
            // with 4 MiB extents, segment LvStart 10, Count 5, PvStart 200: offset 42 MiB gives
            // extent 10, 2 MiB into the segment, 18 MiB contiguous, PV offset PeStart + 802 MiB.
            long extent = lvOffset / ExtentBytes;
            foreach (var s in Segments)
            {
                if (extent < s.LvStart || extent >= s.LvStart + s.Count) continue;
                long inSeg = lvOffset - s.LvStart * ExtentBytes;
                contiguous = s.Count * ExtentBytes - inSeg;
                return PeStart + s.PvStart * ExtentBytes + inSeg;
            }

            // Offsets in a gap or past the last segment throw.
            throw new IOException("LV-Offset außerhalb aller Abschnitte.");
        }

        public void Read(long offset, byte[] buf, int off, int count)
        {
            // Splits the request at segment ends so each PvRead stays within one contiguous PV
            // range.
            while (count > 0)
            {
                long contig;
                long pv = PvOffset(offset, out contig);
                int n = (int)Math.Min(count, contig);
                PvRead(pv, buf, off, n);
                offset += n;
                off += n;
                count -= n;
            }
        }
    }

    /// <summary>Ein physikalischer Abschnitt eines logischen Volumes.</summary>
    internal class Segment
    {
        public long LvStart;   // Extent innerhalb des Volumes
        public long Count;     // Anzahl Extents
        public string Pv;      // linear
        public long PvStart;
        /// <summary>
        /// Set only for "striped" segments with exactly one stripe.
        /// </summary>
        public bool Linear;
        // gestreift: Streifen (0 = dieses PV, sonst -1; Extent im PV)
        public List<long[]> Stripes;
        public long StripeCount;
    }
}

/// <summary>Textformat der LVM2-Metadaten.</summary>
internal static class LvmConfig
{
    /// <summary>Ein Abschnitt wie "physical_volumes { ... }" → verschachtelte Werte.</summary>
    public static System.Collections.Generic.Dictionary<string, object> Parse(string text)
    {
        // The top level is not nested, so a stray '}' there is an error.
        int pos = 0;
        return Section(text, ref pos, false);
    }

    /// <summary>
    /// Recursive descent: a key followed by '{' opens a nested dictionary, a key followed by '='
    /// takes one value; a repeated key overwrites the earlier one.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, object> Section(string t, ref int p, bool nested)
    {
        var d = new System.Collections.Generic.Dictionary<string, object>();
        while (true)
        {
            Skip(t, ref p);
            // The end of the text ends the section, even an unclosed nested one.
            if (p >= t.Length) return d;
            if (t[p] == '}')
            {
                if (nested) { p++; return d; }
                throw new InvalidDataException("LVM: unerwartetes '}'.");
            }

            string key = Ident(t, ref p);
            Skip(t, ref p);
            if (p < t.Length && t[p] == '{')
            {
                p++;
                d[key] = Section(t, ref p, true);
                continue;
            }

            if (p >= t.Length || t[p] != '=') throw new InvalidDataException("LVM: Syntaxfehler bei '" + key + "'.");
            p++;
            d[key] = Value(t, ref p);
        }
    }

    /// <summary>
    /// Returns a List&lt;object&gt; for '[...]', a string for quoted text, or for a bare token a
    /// long if it parses as one, else the token string.
    /// </summary>
    static object Value(string t, ref int p)
    {
        Skip(t, ref p);
        if (p >= t.Length) throw new InvalidDataException("LVM: Wert fehlt.");
        if (t[p] == '[')
        {
            p++;
            var list = new List<object>();
            while (true)
            {
                Skip(t, ref p);
                // Commas between list items are optional; a list that never closes throws from
                // Ident at the end of the text.
                if (p < t.Length && t[p] == ']') { p++; return list; }
                list.Add(Value(t, ref p));
                Skip(t, ref p);
                if (p < t.Length && t[p] == ',') p++;
            }
        }

        if (t[p] == '"')
        {
            var s = new System.Text.StringBuilder();
            p++;
            while (p < t.Length && t[p] != '"')
            {
                // A backslash takes the following character literally.
                if (t[p] == '\\' && p + 1 < t.Length) p++;
                s.Append(t[p++]);
            }

            // Steps over the closing quote.
            p++;
            return s.ToString();
        }

        string id = Ident(t, ref p);
        long n;
        // E.g. the token 8192 becomes long 8192, while a token that is not a number stays a
        // string.
        return long.TryParse(id, out n) ? (object)n : id;
    }

    static string Ident(string t, ref int p)
    {
        int start = p;
        while (p < t.Length && !char.IsWhiteSpace(t[p]) && "={}[],\"#".IndexOf(t[p]) < 0) p++;
        // An empty token, e.g. a value starting with '}', is a syntax error.
        if (p == start) throw new InvalidDataException("LVM: Syntaxfehler an Position " + p + ".");
        return t.Substring(start, p - start);
    }

    static void Skip(string t, ref int p)
    {
        // Skips whitespace and '#' comments up to the end of the line.
        while (p < t.Length)
        {
            if (char.IsWhiteSpace(t[p])) p++;
            else if (t[p] == '#') { while (p < t.Length && t[p] != '\n') p++; }
            else break;
        }
    }

    // Zahlenwert im Wert-Teil; sonst Fehler
    public static long Num(System.Collections.Generic.Dictionary<string, object> d, string key)
    {
        object v;
        // Only values parsed as long pass; a quoted number is a string and throws.
        if (!d.TryGetValue(key, out v) || !(v is long)) throw new InvalidDataException("LVM: Wert '" + key + "' fehlt.");
        return (long)v;
    }

    public static string Str(System.Collections.Generic.Dictionary<string, object> d, string key)
    {
        object v;
        // Returns null both for a missing key and for a value that is not a string.
        return d.TryGetValue(key, out v) ? v as string : null;
    }
}
