/*
 * Holds state shared during analysis: a depth value, log and password callbacks that default to
 * no-ops (the password callback returns null), and a lock-guarded cache of key bytes per uuid
 * string.
 */
using System;
using System.Collections.Generic;

namespace DiskSnap;

/// <summary>Schlüssel-Cache und gemeinsamer Zustand der Analyse.</summary>
internal class AnalyzeContext
{
    readonly Dictionary<string, byte[]> keys = new Dictionary<string, byte[]>();
    public int Depth;
    public Action<string> Log = delegate { };
    public Func<string, string, string> Password = delegate { return null; };

    public byte[] Key(string uuid) { lock (keys) { byte[] v; return keys.TryGetValue(uuid, out v) ? v : null; } }
    public void StoreKey(string uuid, byte[] key) { lock (keys) keys[uuid] = key; }
    /// <summary>
    /// Each cached array is zeroed before the cache is emptied, so callers still holding an array
    /// returned by Key see it wiped too.
    /// </summary>
    public void ForgetKeys() { lock (keys) { foreach (var k in keys.Values) Array.Clear(k, 0, k.Length); keys.Clear(); } }
}
