using DiskLens.Core.Models;

namespace DiskLens.Core.Visualization;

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
