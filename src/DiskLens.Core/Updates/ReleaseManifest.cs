namespace DiskLens.Core.Updates;

/// <summary>A release as the feed describes it; missing notes are empty lists, never null.</summary>
public sealed record ReleaseManifest(
    Version Version,
    string VersionText,
    DateTimeOffset PublishedAt,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> NotesEn)
{
    public static Uri OfficialDownloadPage { get; } = new("https://downloads.example/");
}
