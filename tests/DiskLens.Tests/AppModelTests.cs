/*
 * Tests for the App-side models: loading, saving and normalizing settings, choosing an AI
 * connection profile, the source label and icon of an analysis result, sorting and filtering
 * explorer items, and the timing of treemap purpose reveals. The constructor points
 * DISKLENS_DATA_DIRECTORY at a fresh temporary folder for each test instance. Dispose restores the
 * variable and deletes the folder, so stored settings never pass from one test to the next. The
 * language is set to Chinese first because the presentation labels are asserted in Chinese. Node
 * and Item build the minimal trees that the presentation checks need.
 */
using System.Text.Json;
using DiskLens.App.Localization;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.Core.Models;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Core.Visualization;
using Xunit;

namespace DiskLens.Tests;

/// <summary>
/// The settings store reads DISKLENS_DATA_DIRECTORY and the labels depend on the process-wide
/// language, so these tests share the serial localization collection.
/// </summary>
[Collection(nameof(LocalizationTests))]
public sealed class AppModelTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's settings.json apart from other runs and from the
    /// real data folder.
    /// </summary>
    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "disklens-app-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can restore the value the process
    /// had, including null.
    /// </summary>
    private readonly string? _previousDataDirectory = Environment.GetEnvironmentVariable("DISKLENS_DATA_DIRECTORY");

    public AppModelTests()
    {
        Environment.SetEnvironmentVariable("DISKLENS_DATA_DIRECTORY", _dataDirectory);
        // The language is process-wide, so every test starts from Chinese whatever ran before it.
        L.SetLanguage("zh");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DISKLENS_DATA_DIRECTORY", _previousDataDirectory);
        // The folder exists only if a test wrote to it; the recursive delete also removes files
        // written directly, such as the corrupt settings.json.
        if (Directory.Exists(_dataDirectory)) Directory.Delete(_dataDirectory, true);
    }

    [Fact]
    public async Task SettingsStoreRoundTripsNormalizedSettingsAndFallsBackToDefaults()
    {
        var store = new AppSettingsStore();
        // No file has been written yet, so the store returns defaults: the provider disabled and a
        // batch size of 20.
        var missing = await store.LoadAsync();
        Assert.Equal(AiProviderKind.Disabled, missing.ProviderKind);
        Assert.Equal(20, missing.MaxAiBatchSize);

        // Each odd value here is normalized on load: a batch size of 55 comes back as 40, the
        // unknown theme id "99" falls back to the default theme, "EN-us" becomes "en", and an
        // empty profile with this endpoint resolves to the matching preset id.
        await store.SaveAsync(new AppSettings(@"D:\", 300, 0, AiProviderKind.OpenAiCompatible,
            "https://api.deepseek.com/v1", "deepseek-flash", MaxAiBatchSize: 55, ThemeId: "99",
            Language: "EN-us", HideAiDisclaimer: true));
        // A second store instance reads from disk, so nothing held in memory by the first can make
        // the round trip pass.
        var loaded = await new AppSettingsStore().LoadAsync();
        Assert.Equal(40, loaded.MaxAiBatchSize);
        Assert.Equal(ThemeCatalog.DefaultThemeId, loaded.ThemeId);
        Assert.Equal("en", loaded.Language);
        Assert.Equal(AiConnectionOption.DeepSeekId, loaded.AiConnectionProfileId);
        Assert.Equal(300, loaded.AnalysisThresholdMb);
        Assert.True(loaded.HideAiDisclaimer);

        // Unparseable JSON must not throw: the load yields exactly AppSettings.Default().
        await File.WriteAllTextAsync(Path.Combine(_dataDirectory, "settings.json"), "{ not json");
        Assert.Equal(AppSettings.Default(), await new AppSettingsStore().LoadAsync());
    }

    [Fact]
    public async Task SettingsStoreClearsLegacyLocalDefaultsOnlyForTheOpenAiCompatibleKind()
    {
        var store = new AppSettingsStore();
        // With the OpenAI-compatible kind, this local endpoint and model count as stored legacy
        // defaults. The endpoint matches even in upper case, and both fields are emptied with the
        // custom profile chosen.
        await store.SaveAsync(new AppSettings(@"C:\", 512, 512, AiProviderKind.OpenAiCompatible,
            "HTTP://LOCALHOST:11434", "llama3"));
        var cleared = await store.LoadAsync();
        Assert.Equal((string.Empty, string.Empty), (cleared.AiEndpoint, cleared.AiModel));
        Assert.Equal(AiConnectionOption.CustomId, cleared.AiConnectionProfileId);

        // The same local endpoint under the other local provider kind is kept as saved and maps to
        // the legacy profile id, so the clearing depends on the kind and not on the values alone.
        await store.SaveAsync(new AppSettings(@"C:\", 512, 512, AiProviderKind.Ollama,
            "http://localhost:11434", "qwen2.5:7b"));
        var ollama = await store.LoadAsync();
        Assert.Equal(("http://localhost:11434", "qwen2.5:7b"), (ollama.AiEndpoint, ollama.AiModel));
        Assert.Equal(AiConnectionOption.LegacyOllamaId, ollama.AiConnectionProfileId);
    }

    /// <summary>
    /// The rows give the resolution order. A disabled kind wins over everything. The other local
    /// kind yields its own id even with a stored custom profile. A stored profile wins over the
    /// endpoint. The endpoint is matched only when no profile is stored, ignoring case and a
    /// trailing slash, and an unknown path such as /beta falls back to custom.
    /// </summary>
    [Theory]
    [InlineData(AiProviderKind.Disabled, "https://api.deepseek.com", "deepseek", "disabled")]
    [InlineData(AiProviderKind.Ollama, "http://localhost:11434", "custom", "ollama")]
    [InlineData(AiProviderKind.OpenAiCompatible, "https://api.deepseek.com", "custom", "custom")]
    [InlineData(AiProviderKind.OpenAiCompatible, "https://API.deepseek.com/V1/", "", "deepseek")]
    [InlineData(AiProviderKind.OpenAiCompatible, "https://api.deepseek.com/beta", "", "custom")]
    public void ConnectionProfileFollowsKindThenStoredProfileThenEndpoint(
        AiProviderKind kind, string endpoint, string storedProfile, string expected)
    {
        var settings = new AppSettings(@"C:\", 512, 512, kind, endpoint, "m", AiConnectionProfileId: storedProfile);
        Assert.Equal(expected, AiConnectionOption.ResolveProfile(settings));
    }

    [Fact]
    public void SourcePresentationLabelsEachOriginAndTheUsersOwnSharedResult()
    {
        // Builds a result with the given origin; only the shared-experience origin gets
        // SharedEntry metadata, whose IsOwnObservation flag changes its label.
        static AiAnalysisResult Result(AiAnalysisResultOrigin origin, bool own = false) =>
            new(@"C:\a", RiskLevel.Low, SuggestedAction.Keep, "r", 0.9)
            {
                Origin = origin,
                SharedEntry = origin == AiAnalysisResultOrigin.SharedExperience
                    ? new SharedExperienceMetadata("k", "s", "r", "p", [], 1, 1, DateTimeOffset.UtcNow,
                        DateTimeOffset.UtcNow.AddDays(1), "e") { IsOwnObservation = own }
                    : null
            };

        Assert.Equal(("AI 分析", "✦"), Labels(Result(AiAnalysisResultOrigin.ActiveModel)));
        Assert.Equal(("AI 分析 · 本地缓存", "↺"), Labels(Result(AiAnalysisResultOrigin.LocalHistory)));
        Assert.Equal(("本地保护规则", "◆"), Labels(Result(AiAnalysisResultOrigin.LocalRuleProtection)));
        Assert.Equal(("云端经验", "☁"), Labels(Result(AiAnalysisResultOrigin.SharedExperience)));
        // Same origin and icon as the line above, but the own-observation flag selects a different
        // label.
        Assert.Equal(("本人的云端分析", "☁"), Labels(Result(AiAnalysisResultOrigin.SharedExperience, own: true)));
        Assert.Equal(("尚未完成", "…"), Labels(Result(AiAnalysisResultOrigin.Incomplete)));
        // A null result reads the same as an incomplete one.
        Assert.Equal(("尚未完成", "…"), Labels(null));

        static (string, string) Labels(AiAnalysisResult? result) =>
            (AnalysisSourcePresentation.LabelFor(result), AnalysisSourcePresentation.IconFor(result));
    }

    [Fact]
    public void PresentationSortsFiltersKeepsOverflowLastAndMarksTheSelection()
    {
        // These sizes and file counts give each sort key a different order: by size 30, 20, 10; by
        // name A.bin, b, c; by item count 9, 1, 0.
        var small = Item(Node(@"C:\r\b", "b", 10, directory: true, files: 9));
        var large = Item(Node(@"C:\r\A.bin", "A.bin", 30, directory: false));
        var middle = Item(Node(@"C:\r\c", "c", 20, directory: true, files: 1));
        // The overflow aggregate is the largest item, yet it must stay last under every sort; its
        // children are one directory and one file.
        var overflow = Item(Node(@"C:\r::aggregate::overflow", "其余 2 项", 100, directory: true, tags: ["aggregate", DisplayNodeMetadata.OverflowRiskTag],
            children: [Node(@"C:\r\x", "x", 60, directory: true), Node(@"C:\r\y.log", "y.log", 40, directory: false)]), VisualExplorerItemKind.Aggregate);
        VisualExplorerItem[] items = [small, overflow, large, middle];

        Assert.Equal(["A.bin", "c", "b", "其余 2 项"], Names(VisualExplorerPresentation.Apply(items, "大小", "全部项目")));
        Assert.Equal(["A.bin", "b", "c", "其余 2 项"], Names(VisualExplorerPresentation.Apply(items, "名称", "全部项目")));
        Assert.Equal(["b", "c", "A.bin", "其余 2 项"], Names(VisualExplorerPresentation.Apply(items, "项目数", "全部项目")));

        // Filtering to files drops the directories and rebuilds the aggregate from its file
        // children only, so its name count becomes 1 and its size 40, the size of y.log alone. The
        // path argument marks only the matching item as selected.
        var files = VisualExplorerPresentation.Apply(items, "大小", "文件", @"C:\r\A.bin");
        Assert.Equal(["A.bin", "其余 1 项"], Names(files));
        Assert.True(files[0].IsSelected);
        Assert.False(files[1].IsSelected);
        Assert.Equal(40, files[1].DisplayNode.SizeBytes);
        Assert.Equal(["y.log"], files[1].DisplayNode.Children.Select(child => child.Name));
    }

    [Fact]
    public void PurposeRevealsStaggerEaseAndCompleteWhileIgnoringPausedTime()
    {
        var batch = new TreemapPurposeRevealBatch();
        batch.Enqueue(@"C:\a", " cache ");
        batch.Enqueue(@"C:\b", "logs");
        batch.Enqueue(@"C:\c", " ");
        // A blank purpose reads as fully revealed at once. The padded " cache " is still found
        // through the trimmed text and an upper-case path, and it reads 0 until it is revealed.
        Assert.Equal(1, batch.GetProgress(@"C:\c", " "));
        Assert.Equal(0, batch.GetProgress(@"C:\A", "cache"));

        batch.RevealVisible([new(@"C:\a", "cache"), new(@"C:\b", "logs")]);
        // The first AdvanceTo fixes the time origin, so the next call measures 160 ms. The values
        // fit a cubic ease-out over 320 ms, with the second visible item starting 125 ms later.
        // The first reads 1 - 0.5^3 = 0.875. The second has run 35 ms and reads 1 - (1 -
        // 35/320)^3.
        batch.AdvanceTo(1_000);
        batch.AdvanceTo(1_160);
        Assert.Equal(0.875, batch.GetProgress(@"C:\a", "cache"), 3);
        Assert.Equal(1 - Math.Pow(1 - 35 / 320d, 3), batch.GetProgress(@"C:\b", "logs"), 3);
        Assert.True(batch.HasRunningReveals);

        // While paused, clock advances are ignored, so even a jump to 90 seconds leaves progress
        // where it was.
        batch.Pause();
        batch.AdvanceTo(90_000);
        Assert.Equal(0.875, batch.GetProgress(@"C:\a", "cache"), 3);

        // A new purpose for the same path replaces the old one: the old text now reads 1 and the
        // new one starts at 0.
        batch.Enqueue(@"C:\a", "downloads");
        Assert.Equal(0, batch.GetProgress(@"C:\a", "downloads"));
        Assert.Equal(1, batch.GetProgress(@"C:\a", "cache"));
        // CompleteAll sets every pending reveal to 1 and leaves none running.
        batch.CompleteAll();
        Assert.Equal(1, batch.GetProgress(@"C:\a", "downloads"));
        Assert.False(batch.HasRunningReveals);
    }

    private static string[] Names(IEnumerable<VisualExplorerItem> items) => [.. items.Select(item => item.DisplayNode.Name)];

    /// <summary>
    /// The kind follows the node's directory flag unless passed in, as it is for the aggregate; the
    /// remaining arguments are fixed values these tests do not inspect.
    /// </summary>
    private static VisualExplorerItem Item(FileSystemNode node, VisualExplorerItemKind? kind = null) =>
        new(node, kind ?? (node.IsDirectory ? VisualExplorerItemKind.Directory : VisualExplorerItemKind.File),
            VisualExplorerItemWeight.Standard, 0, node.SizeBytes + " B", node.Name, node.Path, false, []);

    /// <summary>
    /// Directories get FileAttributes.Directory and other nodes Normal; files is the item count
    /// passed last, which the item-count sort orders by.
    /// </summary>
    private static FileSystemNode Node(string path, string name, long size, bool directory, int files = 0,
        string[]? tags = null, FileSystemNode[]? children = null) =>
        new(path, name, null, size, directory ? FileAttributes.Directory : FileAttributes.Normal, null, null,
            directory, false, tags ?? [], children ?? [], files);
}
