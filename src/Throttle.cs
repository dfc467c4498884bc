/*
 * Paces transfers per id so each id's throughput stays near rate bytes per second, by giving every
 * call a time slot after the previous one and sleeping until it begins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DiskSnap;

static class Throttle
{
    static readonly Dictionary<string, double> next = new Dictionary<string, double>();
    static readonly Stopwatch clock = Stopwatch.StartNew();

    public static void Take(string id, int bytes, long rate)
    {
        double wait;
        lock (next)
        {
            double now = clock.Elapsed.TotalSeconds;
            double t;
            // A slot more than a second in the past restarts at now, so idle time doesn't turn
            // into a burst.
            if (!next.TryGetValue(id, out t) || t < now - 1.0) t = now;
            next[id] = t + (double)bytes / rate;
            wait = t - now;
        }
        if (wait > 0) System.Threading.Thread.Sleep((int)Math.Ceiling(wait * 1000));
    }
}
