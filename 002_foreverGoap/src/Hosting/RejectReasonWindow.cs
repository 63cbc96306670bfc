/*
 * Turns the cumulative per-reason reject counters in host metrics into counts for the latest
 * interval, and formats the largest of them as one text fragment. Update is called once per
 * metrics snapshot: it diffs each prefixed entry against the total seen last time, forgets reasons
 * that disappeared, and sorts the window. AppendTo and Top then read that window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace forever.Goap.Hosting;

/// <summary>Block reasons from the host's latest metrics interval, largest first with ties ordered by key.</summary>
public sealed class RejectReasonWindow
{
    public const string MetricPrefix = "reject:";
    private readonly int top;
    private readonly Dictionary<string, double> previous = new(StringComparer.Ordinal);
    private readonly HashSet<string> seen = new(StringComparer.Ordinal);
    private readonly List<string> stale = new();
    private readonly List<KeyValuePair<string, long>> window = new();

    public RejectReasonWindow(int top = 5) => this.top = Math.Max(1, top);
    public long WindowTotal { get; private set; }
    public long Other { get; private set; }
    public int Reasons => window.Count;
    public IReadOnlyList<KeyValuePair<string, long>> Top =>
        window.Count > top ? window.GetRange(0, top) : window;

    public void Update(IReadOnlyDictionary<string, double> hostMetrics)
    {
        window.Clear();
        seen.Clear();
        WindowTotal = 0;
        foreach (var metric in hostMetrics)
        {
            if (!metric.Key.StartsWith(MetricPrefix, StringComparison.Ordinal)) continue;
            var key = metric.Key[MetricPrefix.Length..];
            seen.Add(key);
            var total = metric.Value;
            // When a counter is seen for the first time or has gone down, its whole total counts.
            // For example, 40 then 55 gives 15, while 40 then 12 gives 12.
            var delta = previous.TryGetValue(key, out var old) && total >= old ? total - old : total;
            previous[key] = total;
            var count = (long)Math.Round(delta);
            // Counts that round to zero or below are left out of both the window and WindowTotal.
            if (count <= 0) continue;
            window.Add(new KeyValuePair<string, long>(key, count));
            WindowTotal += count;
        }
        stale.Clear();
        // A reason missing from this snapshot is forgotten, so if it reappears its full total
        // counts.
        foreach (var key in previous.Keys) if (!seen.Contains(key)) stale.Add(key);
        foreach (var key in stale) previous.Remove(key);
        window.Sort((a, b) => a.Value == b.Value ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value));
        var shown = 0L;
        for (var i = 0; i < window.Count && i < top; i++) shown += window[i].Value;
        // For example, with top 2 and a window of 7, 5 and 3, WindowTotal is 15, shown is 12 and
        // Other is 3.
        Other = WindowTotal - shown;
    }

    /// <summary>
    /// Rates are counts divided by seconds, and they print as 0.00 when seconds is zero or
    /// negative.
    /// </summary>
    public void AppendTo(StringBuilder text, double seconds)
    {
        text.Append("rejectReasons=window:").Append(WindowTotal.ToString(CultureInfo.InvariantCulture));
        var count = Math.Min(top, window.Count);
        for (var i = 0; i < count; i++)
        {
            text.Append(i == 0 ? ',' : ';');
            AppendKey(text, window[i].Key);
            AppendCount(text.Append('='), window[i].Value, seconds);
        }
        AppendCount(text.Append(",other:"), Other, seconds);
    }

    private static void AppendCount(StringBuilder text, long count, double seconds) =>
        text.Append(count.ToString(CultureInfo.InvariantCulture)).Append('(')
            .Append((seconds > 0 ? count / seconds : 0).ToString("0.00", CultureInfo.InvariantCulture)).Append("/s)");

    /// <summary>
    /// An empty key is written as "unspecified", and any other character outside ASCII letters,
    /// digits and _ : . - becomes an underscore.
    /// </summary>
    private static void AppendKey(StringBuilder text, string key)
    {
        if (key.Length == 0)
        {
            text.Append("unspecified");
            return;
        }
        // Replace characters outside a small ASCII set.
        foreach (var ch in key)
            text.Append(ch < 128 && (char.IsLetterOrDigit(ch) || ch is '_' or ':' or '.' or '-') ? ch : '_');
    }
}
