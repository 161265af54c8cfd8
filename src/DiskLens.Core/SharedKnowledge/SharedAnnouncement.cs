namespace DiskLens.Core.SharedKnowledge;

/// <summary>A service announcement in both languages; the English texts may be empty.</summary>
public sealed record SharedAnnouncement(
    string Id,
    string TitleZh,
    string BodyZh,
    string TitleEn,
    string BodyEn,
    int Priority,
    int Revision,
    DateTimeOffset PublishedAt,
    DateTimeOffset UpdatedAt);
