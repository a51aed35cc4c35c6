using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiSideMultiplayer;

// Lightweight Begin/End-paired timing harness for diagnosing per-frame hot spots when the
// game is heavy. Sums ms spent in each tagged block during a 1s window and flushes a
// single summary line per second.
//
// Gated on `Enabled`; when it is off nothing is measured and the log stays empty.
//
// Usage:
//     PerfProbe.Begin();
//     try { ... work ... } finally { PerfProbe.End("MyMethod"); }
//
// Single-threaded use only — timings are read from Unity's realtime clock on the main thread.
public static class PerfProbe
{
    // Master switch. Flip false to suppress the per-second flush line entirely.
    public static bool Enabled = true;
    // Threshold below which a 1s window isn't worth logging — avoids drowning the log in
    // idle-frame summaries when nothing's happening. 4ms ≈ 24% of one 60fps frame.
    public static float LogThresholdMs = 4f;
    /// <summary>
    /// Every per-frame figure divides by the frames counted in one window of this length.
    /// </summary>
    private const float FlushInterval = 1f;

    private sealed class Entry
    {
        public double TotalSeconds;
        public int Samples;
        public double MaxSeconds;
    }

    private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Begin and End must pair on every path, hence the finally in the usage above. End takes the
    /// newest open start.
    /// </summary>
    private static readonly Stack<double> _openStarts = new Stack<double>();
    private static float _nextFlushTime = 0f;
    private static int _framesThisWindow = 0;

    // Stack-based to handle nested Begin/End. Each pair is paired by stack order, not by
    // name — End attributes elapsed time to whatever name was passed at the call site.
    public static void Begin()
    {
        if (!Enabled) return;
        // A double clock keeps sub-millisecond resolution that a float clock loses in long
        // sessions.
        _openStarts.Push(Time.realtimeSinceStartupAsDouble);
    }

    public static void End(string name)
    {
        if (!Enabled) return;
        if (_openStarts.Count == 0) return; // unbalanced pair — bail rather than corrupt
        double start = _openStarts.Pop();
        // An outer block's elapsed time includes any nested blocks, so nested time shows up under
        // both names.
        double elapsed = Time.realtimeSinceStartupAsDouble - start;

        if (!_entries.TryGetValue(name, out Entry? e))
        {
            e = new Entry();
            _entries[name] = e;
        }
        e.TotalSeconds += elapsed;
        e.Samples++;
        if (elapsed > e.MaxSeconds) e.MaxSeconds = elapsed;
    }

    // Called once per frame. Counts frames + flushes a window if FlushInterval has elapsed.
    public static void FrameDone()
    {
        if (!Enabled) return;
        _framesThisWindow++;

        float now = Time.unscaledTime;
        // 0 marks "not started yet". The first call only schedules the first flush.
        if (_nextFlushTime == 0f)
        {
            _nextFlushTime = now + FlushInterval;
            return;
        }
        if (now < _nextFlushTime) return;
        _nextFlushTime = now + FlushInterval;

        if (_entries.Count == 0)
        {
            _framesThisWindow = 0;
            return;
        }

        // Compute per-frame averages and total summed across all keys.
        double windowTotalMs = 0.0;
        foreach (var kv in _entries)
            windowTotalMs += kv.Value.TotalSeconds * 1000.0 / Math.Max(1, _framesThisWindow);

        // A quiet window is dropped entirely: entries and frame count are cleared without a line.
        if (windowTotalMs < LogThresholdMs) { Reset(); return; }

        var sb = new System.Text.StringBuilder();
        sb.Append("PerfProbe: ").Append(_framesThisWindow).Append(" frames, total ")
          .Append(windowTotalMs.ToString("F2")).Append("ms/frame — ");
        bool first = true;
        foreach (var kv in _entries)
        {
            double perFrameMs = kv.Value.TotalSeconds * 1000.0 / Math.Max(1, _framesThisWindow);
            // Longest single sample in the window, in ms, not a per-frame average.
            double maxMs = kv.Value.MaxSeconds * 1000.0;
            if (!first) sb.Append(" | ");
            first = false;
            sb.Append(kv.Key).Append("=").Append(perFrameMs.ToString("F2")).Append("ms")
              .Append("(max ").Append(maxMs.ToString("F1")).Append(")");
        }
        DiagnosticLog.Info(sb.ToString());
        Reset();
    }

    private static void Reset()
    {
        _entries.Clear();
        _framesThisWindow = 0;
    }
}
