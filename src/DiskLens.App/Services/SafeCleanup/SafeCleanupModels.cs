/*
 * Turns a disk cleanup scan into a plan of what to remove. A scan holds rule groups with their
 * matched files, an optional recycle bin summary and the user's custom list items.
 * CleanupPlan.Create keeps available, non-review-only groups in the chosen categories and the
 * chosen custom items that are Ready. It drops custom items nested inside an already kept custom
 * directory. It also strips group files that a kept custom item covers, so the plan's totals add
 * both sources without overlap.
 */
using System.IO;

namespace DiskLens.App.Services.SafeCleanup;

internal sealed record CleanupGroup(
    CleanupRule Rule,
    IReadOnlyList<CleanupLocation> Locations,
    IReadOnlyList<CleanupFile> Files,
    bool Available,
    long MeasuredBytes = 0)
{
    /// <summary>
    /// Sums only the files in Files, once at construction; MeasuredBytes is passed in separately
    /// and does not affect it.
    /// </summary>
    public long SelectedBytes { get; } = Files.Sum(static file => file.Bytes);
}

internal sealed record CleanupScan(
    string Volume,
    IReadOnlyList<CleanupGroup> Groups,
    int SkippedLocations,
    CleanupRecycleBinSummary? RecycleBin = null)
{
    internal IReadOnlyList<CustomCleanupCheck> CustomItems { get; init; } = [];
    internal bool CustomListReadFailed { get; init; }
}

internal sealed record CleanupPlan(
    IReadOnlyList<CleanupGroup> Groups,
    IReadOnlyList<CustomCleanupCheck> CustomItems)
{
    internal static CleanupPlan Create(
        CleanupScan scan,
        IReadOnlySet<CleanupCategory> categories,
        IReadOnlySet<string>? customPaths)
    {
        var selected = scan.Groups.Where(group =>
            group.Available && !group.Rule.ReviewOnly && categories.Contains(group.Rule.Category)).ToArray();
        if (customPaths is null || customPaths.Count == 0)
            return new CleanupPlan(selected, Array.Empty<CustomCleanupCheck>());

        var custom = new List<CustomCleanupCheck>();
        // Shortest paths come first so a parent directory is kept before anything inside it; with
        // C:\A and C:\A\B both selected, C:\A\B is skipped.
        foreach (var item in scan.CustomItems.Where(item =>
                     item.Status == CustomCleanupStatus.Ready && customPaths.Contains(item.Path))
                     .OrderBy(static item => item.Path.Length))
        {
            if (!custom.Any(parent => parent.Entry.IsDirectory &&
                                       CustomCleanupStore.ContainsPath(parent.Path, item.Path)))
                custom.Add(item);
        }

        var groups = new List<CleanupGroup>();
        foreach (var group in selected)
        {
            // A custom directory covers a file by path containment, while a custom file covers one
            // only by case-insensitive path equality.
            var files = group.Files.Where(file => !custom.Any(item => item.Entry.IsDirectory
                    ? CustomCleanupStore.ContainsPath(item.Path, file.Path)
                    : string.Equals(item.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            // Groups left with no files after that filtering are omitted from the plan.
            if (files.Length > 0)
                groups.Add(new CleanupGroup(group.Rule, group.Locations, files, group.Available, group.MeasuredBytes));
        }

        return new CleanupPlan(groups, custom);
    }

    internal int Count { get; } = Groups.Sum(static group => group.Files.Count) + CustomItems.Count;
    internal long Bytes { get; } = Groups.Sum(static group => group.SelectedBytes) +
                                    CustomItems.Sum(static item => item.Bytes);
}

internal sealed record CleanupRecycleBinSummary(long Files, long Bytes);

internal sealed record CleanupIssue(string Path, CleanupOutcome Reason);
