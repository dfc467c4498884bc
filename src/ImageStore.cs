using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DiskSnap
{
    // Ein Image kann eine Datei auf der Festplatte sein oder ein S3-Objekt.
    // Der Wert ist immer nur der Pfad; alle Operationen entscheiden anhand des Schemas, wohin sie gehen.
    internal class StoredImage
    {
        public string Path;
        public string Name;
        /// <summary>
        /// Total bytes; for local .dsnap images listed by List, this is the sum of the base file
        /// and all its split parts.
        /// </summary>
        public long Size;
        /// <summary>
        /// Local time: S3 timestamps are converted with ToLocalTime, while local files use
        /// LastWriteTime.
        /// </summary>
        public DateTime Modified;
    }

    internal static class ImageStore
    {
        static readonly Dictionary<string, S3Connection> conns = new Dictionary<string, S3Connection>(StringComparer.OrdinalIgnoreCase);

        public static void Register(S3Connection c)
        {
            lock (conns)
            {
                // Stores the result of Clone rather than the caller's object, and a later Register
                // with the same id replaces the earlier entry.
                conns[c.Id] = c.Clone();
            }
        }
        public static bool IsS3(string path)
        {
            return path != null && path.StartsWith("s3://", StringComparison.OrdinalIgnoreCase);
        }
        public static string S3Path(S3Connection c, string key)
        {
            return "s3://" + c.Id + "/" + key;
        }

        public static S3Client Resolve(string path, out string key)
        {
            string rest = path.Substring(5);
            int slash = rest.IndexOf('/');
            int slash2 = slash < 0 ? -1 : rest.IndexOf('/', slash + 1);
            if (slash < 0)
            {
                throw new ArgumentException("Ungültiger S3-Pfad: " + path);
            }
            string id = slash2 < 0 ? rest : rest.Substring(0, slash2);
            key = slash2 < 0 ? "" : rest.Substring(slash2 + 1);
            S3Connection c;
            // Only the lookup is locked; the client is created from the found connection outside
            // the lock.
            lock (conns)
            {
                conns.TryGetValue(id, out c);
            }
            if (c == null)
            {
                throw new InvalidOperationException("Für " + id + " sind keine S3-Zugangsdaten hinterlegt.");
            }
            return new S3Client(c);
        }

        public static string Display(string path)
        {
            return path == null ? "" : path;
        }

        public static string FileName(string path)
        {
            if (IsS3(path))
            {
                int i = path.LastIndexOf('/');
                return path.Substring(i + 1);
            }
            return Path.GetFileName(path);
        }
        public static string Sibling(string path, string name)
        {
            if (IsS3(path))
            {
                // Keeps everything up to and including the last slash and appends name, so the
                // sibling shares the connection and the key prefix.
                return path.Substring(0, path.LastIndexOf('/') + 1) + name;
            }
            return Path.Combine(Path.GetDirectoryName(path), name);
        }
        public static bool Exists(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            if (!IsS3(path))
            {
                return File.Exists(path);
            }
            string key;
            S3Client c = Resolve(path, out key);
            // A negative Head result is treated as missing, so any non-negative size, including
            // zero, counts as present.
            return c.Head(key) >= 0;
        }

        public static ImageHeader ReadHeader(string path)
        {
            // Only the fixed-size header is fetched: an S3 range request for the first HeaderSize
            // bytes, or one read from the local file; a local file shorter than that throws before
            // parsing.
            byte[] h = new byte[ImageFormat.HeaderSize];
            if (IsS3(path))
            {
                string key;
                S3Client c = Resolve(path, out key);
                c.GetRange(key, 0, h, 0, h.Length);
            }
            else
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Read(h, 0, h.Length) != h.Length)
                    {
                        throw new InvalidDataException("Datei zu kurz.");
                    }
                }
            }
            return ImageHeader.Parse(h);
        }

        public static ISeqSource OpenSequential(string path)
        {
            if (IsS3(path))
            {
                string key;
                return new S3SeqSource(Resolve(path, out key), key);
            }
            // Local images go through SplitReader, which joins all part files into one stream.
            return new SplitReader(path);
        }
        public static IRandomSource OpenRandom(string path)
        {
            if (IsS3(path))
            {
                string key;
                return new S3RandomSource(Resolve(path, out key), key);
            }
            return new FileRandomSource(path);
        }
        public static IImageWriter Create(string path, long splitSize, long sizeHint)
        {
            if (IsS3(path))
            {
                string key;
                return new S3Writer(Resolve(path, out key), key, sizeHint);
            }
            // GetFullPath makes a bare file name resolve against the current directory, so
            // GetDirectoryName does not hand an empty string to CreateDirectory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // splitSize applies only to local files; the S3 writer receives sizeHint instead.
            return new SplitWriter(path, splitSize);
        }

        public static void Delete(string path)
        {
            if (IsS3(path))
            {
                string key;
                S3Client c = Resolve(path, out key);
                c.Delete(key);
            }
            else
            {
                // Deletes the base file, then .002, .003 and so on up to the first number with no
                // file; a gap stops the deletion and leaves any later parts in place.
                for (int i = 1; i < 10000; i++)
                {
                    string p = SplitReader.PartName(path, i);
                    if (!File.Exists(p))
                    {
                        break;
                    }
                    File.Delete(p);
                }
            }
        }

        public static List<StoredImage> List(string folder)
        {
            List<StoredImage> r = new List<StoredImage>();
            if (IsS3(folder))
            {
                string prefix;
                S3Client c = Resolve(folder, out prefix);
                foreach (S3Object o in c.List(prefix))
                {
                    // Only keys ending in .dsnap directly under the prefix are taken: with prefix
                    // "img/", "img/a.dsnap" qualifies but "img/old/a.dsnap" does not.
                    if (!o.Key.EndsWith(".dsnap", StringComparison.OrdinalIgnoreCase) || o.Key.Substring(prefix.Length).Contains("/"))
                    {
                        continue;
                    }
                    StoredImage im = new StoredImage();
                    im.Path = S3Path(c.Conn, o.Key);
                    im.Name = o.Key.Substring(o.Key.LastIndexOf('/') + 1);
                    im.Size = o.Size;
                    im.Modified = o.LastModified.ToLocalTime();
                    r.Add(im);
                }
            }
            else if (Directory.Exists(folder))
            {
                foreach (string f in Directory.GetFiles(folder, "*.dsnap"))
                {
                    FileInfo fi = new FileInfo(f);
                    StoredImage im = new StoredImage();
                    im.Path = f;
                    im.Name = fi.Name;
                    im.Modified = fi.LastWriteTime;
                    // Adds up the base file and every consecutive .002, .003 part, so a split
                    // image is reported with its full size.
                    int n = 1;
                    while (File.Exists(SplitReader.PartName(f, n)))
                    {
                        im.Size += new FileInfo(SplitReader.PartName(f, n)).Length;
                        n++;
                    }
                    r.Add(im);
                }
            }
            // Ordinal comparison gives a culture-independent order of names.
            r.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return r;
        }

        // Kleine Textdateien an derselben Stelle ablegen.
        public static void WriteText(string path, string text)
        {
            byte[] b = new UTF8Encoding(false).GetBytes(text);
            if (IsS3(path))
            {
                string key;
                S3Client c = Resolve(path, out key);
                c.Put(key, b, 0, b.Length);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllBytes(path, b);
            }
        }
        public static string ReadText(string path)
        {
            if (!IsS3(path))
            {
                return File.ReadAllText(path, Encoding.UTF8);
            }
            string key;
            S3Client c = Resolve(path, out key);
            // The object length comes from Head and the whole object is fetched in one range; a
            // negative length means the object does not exist.
            long len = c.Head(key);
            if (len < 0)
            {
                throw new FileNotFoundException("Nicht gefunden: " + path);
            }
            byte[] b = new byte[len];
            c.GetRange(key, 0, b, 0, (int)len);
            return Encoding.UTF8.GetString(b);
        }

        // Dateien mit der angegebenen Endung im Ordner auflisten.
        public static List<StoredImage> ListFiles(string folder, string suffix)
        {
            List<StoredImage> r = new List<StoredImage>();
            if (IsS3(folder))
            {
                string prefix;
                S3Client c = Resolve(folder, out prefix);
                foreach (S3Object o in c.List(prefix))
                {
                    // Same direct-child filter as in List, but with a suffix chosen by the caller.
                    if (!o.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) || o.Key.Substring(prefix.Length).Contains("/"))
                    {
                        continue;
                    }
                    StoredImage im = new StoredImage();
                    im.Path = S3Path(c.Conn, o.Key);
                    im.Name = o.Key.Substring(o.Key.LastIndexOf('/') + 1);
                    im.Size = o.Size;
                    im.Modified = o.LastModified.ToLocalTime();
                    r.Add(im);
                }
            }
            else if (Directory.Exists(folder))
            {
                foreach (string f in Directory.GetFiles(folder, "*" + suffix))
                {
                    FileInfo fi = new FileInfo(f);
                    StoredImage im = new StoredImage();
                    im.Path = f;
                    im.Name = fi.Name;
                    // Unlike List, the local size is only this file's length; split parts are not
                    // added.
                    im.Size = fi.Length;
                    im.Modified = fi.LastWriteTime;
                    r.Add(im);
                }
            }
            r.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return r;
        }

        public static List<string> ListFolders(string folder)
        {
            List<string> r = new List<string>();
            if (IsS3(folder))
            {
                string prefix;
                S3Client c = Resolve(folder, out prefix);
                foreach (S3Object o in c.List(prefix))
                {
                    // Folder names come from the keys: the segment after the prefix that is
                    // followed by a slash. s > 0 skips keys starting with a slash, and Contains
                    // drops duplicates, so "img/a/1" and "img/a/2" yield "a" once.
                    string rest = o.Key.Substring(prefix.Length);
                    int s = rest.IndexOf('/');
                    if (s > 0 && !r.Contains(rest.Substring(0, s)))
                    {
                        r.Add(rest.Substring(0, s));
                    }
                }
            }
            else if (Directory.Exists(folder))
            {
                foreach (string d in Directory.GetDirectories(folder))
                {
                    r.Add(Path.GetFileName(d));
                }
            }
            // Case-insensitive order here, unlike the ordinal sort of the file listings.
            r.Sort(StringComparer.OrdinalIgnoreCase);
            return r;
        }
    }
}
