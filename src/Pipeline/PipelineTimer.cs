/*
 * Logs how long each pipeline stage took since the previous Mark, and the total since the timer
 * was created.
 */
using System.Diagnostics;

namespace Garrotix.Pipeline;

public sealed class PipelineTimer
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private long _lastMs;

    public void Mark(string stage, string? extra = null)
    {
        long now = _sw.ElapsedMilliseconds;
        // The first Mark measures from creation, because _lastMs starts at 0.
        long delta = now - _lastMs;
        _lastMs = now;
        string suffix = string.IsNullOrEmpty(extra) ? string.Empty : "  " + extra;
        Diagnostics.Log($"[PIPELINE] {stage,-14} +{delta,5}ms  total {now,5}ms{suffix}");
    }
}
