/*
 * Holds the saved app settings and the records behind drive and theme choices. AppSettings.Default
 * builds its root path from the SystemDrive environment variable. DriveScanOption turns byte
 * counts into a low-space flag and localized status text. ThemeCatalog maps a theme id to a XAML
 * dictionary path, using the default id for unknown ones.
 */
using System.IO;
using DiskLens.Core.Models;
using DiskLens.App.Localization;

namespace DiskLens.App.Models;

/// <summary>
/// Stores local application settings, including scan defaults and AI provider metadata.
/// </summary>
public sealed record AppSettings(
    string RootPath,
    long AnalysisThresholdMb,
    long VisualFolderDisplayThresholdMb,
    AiProviderKind ProviderKind,
    string AiEndpoint,
    string AiModel,
    int MaxAiBatchSize = 20,
    bool IsAiTokenSavingModeEnabled = false,
    string ThemeId = ThemeCatalog.DefaultThemeId,
    bool HasCompletedExplorerGuide = false,
    bool? IsReduceMotionEnabled = null,
    int MaxAiAnalysisTokens = 100000,
    string AiReasoningEffort = "",
    string AiConnectionProfileId = "",
    bool HideAiDisclaimer = false,
    string Language = "zh")
{
    public static int NormalizeAiBatchSize(int value)
    {
        // Zero or negative values fall back to 20, and the result is then clamped to 1..40. For
        // example, 0 gives 20 and 55 gives 40.
        return Math.Clamp(value <= 0 ? 20 : value, 1, 40);
    }

    public static AppSettings Default()
    {
        // If the variable is unset, "C:" is used, so the root path becomes "C:" plus the directory
        // separator.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        return new AppSettings(
            $"{systemDrive}{Path.DirectorySeparatorChar}",
            512,
            512,
            default,
            string.Empty,
            string.Empty);
    }
}

public sealed record DriveScanOption(
    string RootPath,
    string DisplayName,
    string VolumeLabel,
    string CapacityText,
    string FreeSpaceText,
    double UsedPercentage,
    long CapacityBytes = 0,
    long FreeBytes = 0,
    bool IsDefaultVolumeLabel = false)
{
    public string DisplayVolumeLabel => IsDefaultVolumeLabel
        ? L.T("本地磁盘")
        : VolumeLabel;

    /// <summary>
    /// Multiplying in decimal keeps FreeBytes * 10 from overflowing long. With a capacity of 100, a
    /// free value of 9 counts as low and 10 does not. A capacity of zero never counts as low.
    /// </summary>
    public bool IsLowSpace => CapacityBytes > 0
        && FreeBytes >= 0
        && (decimal)FreeBytes * 10m < CapacityBytes;

    public string SpaceStatusText => IsLowSpace
        ? L.T("空间不足：可用空间低于总容量的 10%。")
        : L.T("磁盘可用空间");
}

public sealed record ThemeOption(
    string Id,
    string Name,
    string Description);

public static class ThemeCatalog
{
    public const string DefaultThemeId = "03";

    public static IReadOnlyList<ThemeOption> Options =>
    [
        new("01", L.T("夜间模式"), L.T("深色背景，搭配柔和绿色强调色")),
        new("02", L.T("暖色模式"), L.T("暖色背景，搭配自然绿色强调色")),
        new(DefaultThemeId, L.T("日间模式"), L.T("浅色背景，搭配清爽绿色强调色"))
    ];

    public static string Normalize(string themeId)
    {
        // The comparison is ordinal, so an id must match exactly, including case. Any other value,
        // null included, gives DefaultThemeId.
        return Options.Any(option => string.Equals(option.Id, themeId, StringComparison.Ordinal))
            ? themeId
            : DefaultThemeId;
    }

    public static string GetDictionaryPath(string themeId)
    {
        return $"Resources/Themes/Theme{Normalize(themeId)}.xaml";
    }
}
