/*
 * Scales the snapshot interval with tree size, so 250 ms at 50,000 nodes becomes 750 ms. Zero or
 * negative bases return 0, and results are capped at int.MaxValue.
 */
namespace DiskLens.Core.Scanning;

public static class ScanProgressTuning
{
    public static int GetAdaptiveTreeSnapshotInterval(int baseIntervalMilliseconds, int totalNodes)
    {
        var baseInterval = System.Math.Max(0L, baseIntervalMilliseconds);
        if (baseInterval == 0)
        {
            return 0;
        }

        var multiplier = totalNodes >= 100_000
            ? 4L
            : totalNodes >= 40_000
                ? 3L
                : totalNodes >= 10_000
                    ? 2L
                    : 1L;
        return (int)System.Math.Min(int.MaxValue, baseInterval * multiplier);
    }
}
