/*
 * Holds an announcement feed and decides whether it is usable by checking fixed limits on every
 * item. These limits are schema version 1, at most 50 items, unique lowercase UUID ids,
 * size-bounded text without stray control characters, and ranges for priority, revision and
 * timestamps.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DiskLens.Core.SharedKnowledge;

public sealed record SharedAnnouncementFeed(
    int SchemaVersion,
    IReadOnlyList<SharedAnnouncement> Items)
{
    public static SharedAnnouncementFeed Empty { get; } = new(
        1,
        Array.Empty<SharedAnnouncement>());

    /// <summary>
    /// All stops at the first failing item, and a repeated id fails because HashSet.Add returns
    /// false the second time. UpdatedAt may be at most five minutes ahead of the local UTC clock.
    /// </summary>
    public bool IsValid()
    {
        if (SchemaVersion != 1 || Items == null || Items.Count > 50)
            return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        return Items.All(item =>
            item != null &&
            ids.Add(item.Id ?? "") &&
            Regex.IsMatch(item.Id ?? "",
                "\\A[a-f0-9]{8}-[a-f0-9]{4}-[1-5][a-f0-9]{3}-[89ab][a-f0-9]{3}-[a-f0-9]{12}\\z") &&
            ValidText(item.TitleZh, 240, required: true) &&
            ValidText(item.BodyZh, 8000, required: true) &&
            ValidText(item.TitleEn, 240, required: false) &&
            ValidText(item.BodyEn, 8000, required: false) &&
            item.Priority is >= -100 and <= 100 &&
            item.Revision >= 1 &&
            item.PublishedAt > DateTimeOffset.UnixEpoch &&
            item.UpdatedAt >= item.PublishedAt &&
            item.UpdatedAt <= DateTimeOffset.UtcNow.AddMinutes(5));
    }

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters, so a 240-byte title fits 80 three-byte CJK
    /// characters. Null text always fails, and optional text may be empty.
    /// </summary>
    private static bool ValidText(
        string? text,
        int maximumBytes,
        bool required) =>
        text != null &&
        (!required || !string.IsNullOrWhiteSpace(text)) &&
        Encoding.UTF8.GetByteCount(text) <= maximumBytes &&
        !text.Any(character =>
            char.IsControl(character) &&
            character is not '\n' and not '\r' and not '\t');
}
