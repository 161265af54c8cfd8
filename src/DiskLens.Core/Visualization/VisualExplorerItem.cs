using DiskLens.Core.Models;

namespace DiskLens.Core.Visualization;

public sealed record VisualExplorerItem(
    FileSystemNode Node,
    VisualExplorerItemKind Kind,
    VisualExplorerItemWeight Weight,
    int Depth,
    string SizeText,
    string SubtitleText,
    string TooltipPathText,
    bool IsOnExpandedBranch,
    IReadOnlyList<VisualExplorerItem> Children)
{
    public VisualExplorerPalette Palette { get; init; }

    /// <summary>
    /// The node a tile shows and navigates to; it is Node unless the tile shows another form of it.
    /// </summary>
    public FileSystemNode DisplayNode { get; init; } = Node;

    public bool IsSelected { get; init; }
}

public enum VisualExplorerItemKind
{
    Directory,
    File,
    Aggregate,
}

public enum VisualExplorerItemWeight
{
    Hero,
    Standard,
    Compact,
}

/// <summary>
/// Other is first, so it has value zero and is the default for unset fields.
/// </summary>
public enum VisualExplorerPalette
{
    Other,
    UserSpace,
    System,
    Applications,
    Shared,
    UserFolder,
    UserMoss,
    UserSlate,
    SystemFolder,
    ApplicationsFolder,
    SharedFolder,
    OtherFolder,
}
