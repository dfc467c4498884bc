/*
 * Plain data types for an S3-compatible object store: connection settings with a URI built from
 * the endpoint, listed objects, a quota with derived free space, and an exception carrying HTTP
 * status and error code.
 */
using System.Security.Cryptography;

namespace DiskSnap;

internal class S3Connection
{
    public string Endpoint = "";      // https://hostname
    public string Bucket = "";
    public string AccessKey = "";
    public string SecretKey = "";
    public string Region = "us-east-1";
    public int LockDays;              // Object-Lock nur für neu angelegte Objekte
    public bool LockCompliance;
    public string LockMode => LockCompliance ? "COMPLIANCE" : "GOVERNANCE";
    public long MaxBytesPerSecond;    // 0 = unbegrenzt

    public Uri BaseUri
    {
        get
        {
            string u = Endpoint.Trim().TrimEnd('/');
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                u = "https://" + u;
            return new Uri(u);
        }
    }

    /// <summary>
    /// Identifies a bucket by host, port and bucket name, e.g. host:9000/backups.
    /// </summary>
    public string Id => $"{BaseUri.Authority}/{Bucket}";
    /// <summary>
    /// MemberwiseClone copies each field; all fields are strings or value types.
    /// </summary>
    public S3Connection Clone() => (S3Connection)MemberwiseClone();
}

internal class S3Object
{
    public string Key = null!;
    public long Size;
    public DateTime LastModified;
}

internal class S3Quota
{
    public long Limit;              // <= 0: kein Quota gesetzt
    public long Used = -1;          // aktueller Verbrauch, -1 = unbekannt
    public string Source = "";
    /// <summary>
    /// Free is -1 unless both limit and usage are known, and never below zero: a 10 GiB limit with
    /// 12 GiB used gives 0.
    /// </summary>
    public long Free => Limit > 0 && Used >= 0 ? Math.Max(0, Limit - Used) : -1;

    public string Describe()
    {
        if (Limit <= 0) return "kein Quota gesetzt" + (Used >= 0 ? " (belegt " + Util.Size(Used) + ")" : "");
        return "Quota " + Util.Size(Limit) + (Used >= 0 ? $", belegt {Util.Size(Used)}, frei {Util.Size(Free)}" : "");
    }
}

internal class S3Exception : IOException
{
    public int Status;
    public string Code;
    public S3Exception(int status, string code, string message) : base(message) { Status = status; Code = code; }
}
