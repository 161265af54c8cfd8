/*
 * Schedules staggered, eased reveals of purpose labels for treemap paths on a private clock.
 * AdvanceTo moves the clock forward with each frame time, and Pause makes the next tick only
 * re-anchor, so time between paused frames is not counted. Enqueue registers pending labels,
 * RevealVisible gives the visible pending ones start times 125 ms apart, and GetProgress reports
 * each label's eased progress from 0 to 1. CompleteAll jumps every reveal to its end, and Clear
 * resets everything.
 */
namespace DiskLens.App.Models;

public sealed class TreemapPurposeRevealBatch
{
    private const double DurationMilliseconds = 320;
    private const double StaggerMilliseconds = 125;
    /// <summary>
    /// Paths are matched without regard to case.
    /// </summary>
    private readonly Dictionary<string, Reveal> _reveals = new(StringComparer.OrdinalIgnoreCase);
    private double _elapsedMilliseconds;
    private double? _lastTickMilliseconds;

    /// <summary>
    /// A reveal counts as running only if it has started and fewer than 320 ms have passed since
    /// its start.
    /// </summary>
    public bool HasRunningReveals =>
        _reveals.Values.Any(reveal => reveal.StartMilliseconds is { } start && _elapsedMilliseconds < start + DurationMilliseconds);

    public void Enqueue(string path, string purpose)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(purpose))
        {
            return;
        }

        purpose = purpose.Trim();
        // Re-enqueueing the same purpose keeps the existing timing. A different purpose replaces
        // the reveal and resets it to unstarted.
        if (_reveals.TryGetValue(path, out var existing) && existing.Purpose == purpose)
        {
            return;
        }

        _reveals[path] = new Reveal(purpose);
    }

    public void AdvanceTo(double nowMilliseconds)
    {
        if (_lastTickMilliseconds is { } last)
        {
            // Backward time steps add nothing. The first tick after Pause or Clear only records
            // the time.
            _elapsedMilliseconds += Math.Max(0, nowMilliseconds - last);
        }

        _lastTickMilliseconds = nowMilliseconds;
    }

    public void Pause() => _lastTickMilliseconds = null;

    public void RevealVisible(IEnumerable<KeyValuePair<string, string>> visiblePurposes)
    {
        // New starts follow the latest scheduled start, so successive batches queue up. For
        // example, with 1000 ms elapsed and a latest start of 950 ms, the cursor is 1075, and the
        // next visible items start at 1075, 1200 and so on.
        var cursor = Math.Max(
            _elapsedMilliseconds,
            _reveals.Values.Where(reveal => reveal.StartMilliseconds is not null)
                .Select(reveal => reveal.StartMilliseconds!.Value + StaggerMilliseconds)
                .DefaultIfEmpty(_elapsedMilliseconds)
                .Max());
        foreach (var (path, purpose) in visiblePurposes)
        {
            if (_reveals.TryGetValue(path, out var reveal) && reveal.Purpose == purpose && reveal.StartMilliseconds is null)
            {
                reveal.StartMilliseconds = cursor;
                cursor += StaggerMilliseconds;
            }
        }
    }

    public double GetProgress(string path, string purpose)
    {
        // Paths with no reveal or with a different purpose are treated as fully shown.
        if (!_reveals.TryGetValue(path, out var reveal) || reveal.Purpose != purpose)
        {
            return 1;
        }
        if (reveal.StartMilliseconds is not { } start)
        {
            return 0;
        }
        var raw = Math.Clamp((_elapsedMilliseconds - start) / DurationMilliseconds, 0, 1);
        // Ease-out cubic: 160 ms in, raw is 0.5 and the progress is 1 − 0.125 = 0.875.
        return 1 - Math.Pow(1 - raw, 3);
    }

    public void CompleteAll()
    {
        foreach (var reveal in _reveals.Values)
        {
            // Unstarted reveals are also moved back a full duration, so every progress becomes 1
            // and HasRunningReveals becomes false.
            reveal.StartMilliseconds = _elapsedMilliseconds - DurationMilliseconds;
        }
        Pause();
    }

    public void Clear()
    {
        _reveals.Clear();
        _elapsedMilliseconds = 0;
        Pause();
    }

    private sealed class Reveal(string purpose)
    {
        public string Purpose { get; } = purpose;
        public double? StartMilliseconds { get; set; }
    }
}
