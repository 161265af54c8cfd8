using System.IO;

namespace DiskLens.App.Services.SafeCleanup;

/// <summary>
/// Groups are sorted by this value, so the declaration order is the display order: the built-in
/// rules first, then the catalog's imported rules in their order.
/// </summary>
internal enum CleanupCategory
{
    Temp,
    CrashDumps,
    EdgeCache,
    DirectXCache,
    NpmCache,
    PipCache,
    Updaters,
    WpsOldVersions,
    JetBrainsCache,
    JianyingCache,
    PlaywrightBrowsers,
    DingtalkCache,
    UvCache,
    ForzaCache,
    AndroidStudioLogs,
    SynologyLogs,
    OneDriveLogs,
    SogouPdfLogs,
    MeituCache,
    WondershareLogs,
    JsPackageCache,
    DoubaoShaders,
    MiktexCache,
    OriginLabTemp,
    TeamViewerLogs,
    OfficePlusTemp,
    GradleCache,
    NuGetCache,
    MavenCache,
    HuggingFaceCache,
    CargoCache,
    IdmDownloads,
    NeatDownloads,
    VsCodeCache,
    AdobeMediaCache,
    AdobeCameraRawCache,
    AdobeAppCache,
    WpsCache,
    ISlideLogs,
    GameLogs,
    ElectronCache
}

/// <summary>How the files of one location are recognised; Original uses the rule's own filter.</summary>
internal enum CleanupFileKind
{
    Original,
    ErrorReport,
    Cache,
    Chromium,
    Gpu,
    UpdatePackage,
    Logs,
    Temp
}

internal enum CleanupGroupKind
{
    /// <summary>Checked when the scan is shown.</summary>
    Recommended,
    Cache,
    /// <summary>Measured and shown only.</summary>
    Review
}

internal enum CleanupMode
{
    RecycleBin,
    Permanent,
    DeletePermanently = Permanent
}

internal enum CleanupOutcome
{
    Processed,
    Deleted = Processed,
    Changed,
    /// <summary>The removal was accepted but the path is still there.</summary>
    NoChange,
    InUse,
    Unavailable,
    Failed,
    Cancelled,
    CannotRecycle
}

internal enum CustomCleanupStatus
{
    Ready,
    Available = Ready,
    Missing,
    Changed,
    TypeChanged,
    Unavailable
}

/// <summary>
/// Identity and state of one file system object as read from an open handle. Any difference
/// between two stamps means the object changed or was replaced.
/// </summary>
internal readonly record struct CleanupFileStamp(
    ulong Volume,
    UInt128 FileId,
    long Bytes,
    FileAttributes Attributes,
    long Created,
    long Modified,
    long MetadataChanged);
