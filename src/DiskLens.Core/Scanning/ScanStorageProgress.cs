/*
 * Gives discovered bytes as a percentage of used volume bytes, clamped to 0–100. An unknown or
 * nonpositive total gives null.
 */
namespace DiskLens.Core.Scanning;

public static class ScanStorageProgress
{
    public static double? CalculatePercent(long discoveredBytes, long? volumeUsedBytes)
    {
        if (volumeUsedBytes is null or <= 0)
        {
            return null;
        }

        var percent = System.Math.Max(0L, discoveredBytes) / (double)volumeUsedBytes.Value * 100d;
        return System.Math.Clamp(percent, 0d, 100d);
    }
}
