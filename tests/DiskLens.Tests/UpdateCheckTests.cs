/*
 * Runs the update check end to end against a local release-feed stub. A coordinator is built from
 * a feed client, a preference store in a fresh temp directory and a fixed current version of
 * 1.1.0; it fetches a JSON manifest and raises UpdateAvailable only for newer releases that have
 * not been ignored. Each test instance owns its own stub, HttpClient and directory, and Dispose
 * tears all three down.
 */
using System.Net.Http;
using DiskLens.Core.Updates;
using DiskLens.Stubs;
using Xunit;

namespace DiskLens.Tests;

public sealed class UpdateCheckTests : IDisposable
{
    private readonly ReleaseFeedStub _stub = new();
    /// <summary>
    /// Automatic redirects are off, yet same-origin redirects are still followed below, so
    /// ReleaseFeedClient does its own following, origin checks and hop limit.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// The directory is unique per instance, so ignore state never leaks between tests; it is not
    /// created here.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "disklens-updates-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The double-dollar raw string keeps single braces as literal JSON. The extra text is spliced
    /// in before the closing brace, so it must start with a comma.
    /// </summary>
    private static string Manifest(string version, string extra = "") =>
        $$"""{"version":"{{version}}","publishedAt":"2026-01-31T00:00:00Z","notes":["修复"]{{extra}}}""";

    /// <summary>
    /// Every coordinator built here shares the same stub, HttpClient and directory, so a second
    /// coordinator in one test reads preferences that the first one saved.
    /// </summary>
    private UpdateCheckCoordinator Coordinator(out List<(object? Sender, ReleaseManifest Release)> raised)
    {
        var coordinator = new UpdateCheckCoordinator(new ReleaseFeedClient(_http, _stub.FeedAddress),
            new UpdatePreferenceStore(_directory), new Version(1, 1, 0, 0));
        var list = new List<(object?, ReleaseManifest)>();
        coordinator.UpdateAvailable += (sender, release) => list.Add((sender, release));
        raised = list;
        return coordinator;
    }

    [Fact]
    public async Task StartupCheck_NewerRelease_RaisesUpdateAvailable()
    {
        _stub.Serve("/release.json", Manifest("1.2.0"));
        using var coordinator = Coordinator(out var raised);

        await coordinator.CheckAtStartupAsync();

        var (sender, release) = Assert.Single(raised);
        Assert.Same(coordinator, sender);
        Assert.Equal("1.2.0", release.VersionText);
        Assert.Equal("1.1.0", coordinator.CurrentVersionText);
        Assert.Equal(new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero), release.PublishedAt);
        Assert.Equal(["修复"], release.Notes);
        Assert.Empty(release.NotesEn);
    }

    [Theory]
    [InlineData("1.1.0")]
    [InlineData("1.0.9")]
    public async Task StartupCheck_SameOrOlderRelease_RaisesNothing(string version)
    {
        _stub.Serve("/release.json", Manifest(version));
        using var coordinator = Coordinator(out var raised);

        await coordinator.CheckAtStartupAsync();

        Assert.Empty(raised);
    }

    [Fact]
    public async Task IgnoredRelease_IsSkippedAtStartupOnly_AndANewerOneIsShown()
    {
        _stub.Serve("/release.json", Manifest("1.2.0"));
        using (var first = Coordinator(out var shown))
        {
            await first.CheckAtStartupAsync();
            // The first coordinator is disposed before the next is built, so the ignore can only
            // reach it through the store on disk.
            Assert.True(await first.IgnoreAsync(Assert.Single(shown).Release));
        }

        using var coordinator = Coordinator(out var raised);
        await coordinator.CheckAtStartupAsync();
        Assert.Empty(raised);

        // A manual check still reports the ignored 1.2.0 release.
        await coordinator.CheckAsync(manual: true);
        Assert.Equal("1.2.0", Assert.Single(raised).Release.VersionText);

        _stub.Serve("/release.json", Manifest("1.3.0"));
        await coordinator.CheckAtStartupAsync();
        // raised already holds 1.2.0, so the last entry is read; 1.3.0 differs from the ignored
        // version and is shown at startup.
        Assert.Equal("1.3.0", raised[^1].Release.VersionText);
    }

    [Fact]
    public async Task IgnoreAsync_ReturnsFalseWhenTheStoreCannotBeWritten()
    {
        // A file placed where the store's folder belongs makes writing fail; Dispose's else branch
        // removes it.
        File.WriteAllText(_directory, "a file where the folder should be");
        _stub.Serve("/release.json", Manifest("1.2.0"));
        using var coordinator = Coordinator(out var raised);
        await coordinator.CheckAtStartupAsync();

        Assert.False(await coordinator.IgnoreAsync(Assert.Single(raised).Release));
    }

    [Fact]
    public async Task Redirect_SameOriginIsFollowed_OtherOriginIsRefused()
    {
        // The notesEn value marks which response the followed redirect actually returned.
        _stub.Serve("/moved/release.json", Manifest("1.2.0", ""","notesEn":["Fixes"]"""));
        _stub.Redirect("/release.json", "/moved/release.json");
        var client = new ReleaseFeedClient(_http, _stub.FeedAddress);

        var followed = await client.FetchAsync(CancellationToken.None);
        Assert.Equal(["Fixes"], followed?.NotesEn);

        using var other = new ReleaseFeedStub();
        other.Serve("/release.json", Manifest("1.2.0"));
        // The second stub's absolute address is a different origin, so the redirect is refused and
        // null is returned.
        _stub.Redirect("/release.json", other.FeedAddress.AbsoluteUri);
        Assert.Null(await client.FetchAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RedirectLoop_StopsAfterAFewHops()
    {
        // A self-redirect returns null rather than hanging, which shows the hop limit applies.
        _stub.Redirect("/release.json", "/release.json");

        Assert.Null(await new ReleaseFeedClient(_http, _stub.FeedAddress).FetchAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData("{\"version\":")]
    [InlineData("{\"version\":\"soon\",\"publishedAt\":\"2026-01-31T00:00:00Z\"}")]
    [InlineData("{\"version\":\"1.2.0\",\"notes\":[]}")]
    public async Task MalformedManifest_GivesNoReleaseAndNoThrow(string body)
    {
        _stub.Serve("/release.json", body);
        using var coordinator = Coordinator(out var raised);

        await coordinator.CheckAtStartupAsync();

        Assert.Empty(raised);
        Assert.Null(await new ReleaseFeedClient(_http, _stub.FeedAddress).FetchAsync(CancellationToken.None));
    }

    [Fact]
    public async Task MissingOrOversizeFeed_GivesNoRelease()
    {
        var client = new ReleaseFeedClient(_http, _stub.FeedAddress);
        // Nothing is served yet, so a missing feed yields null.
        Assert.Null(await client.FetchAsync(CancellationToken.None));

        // A 1,048,576-character note pushes the body past 1 MiB, so the client returns null.
        _stub.Serve("/release.json", Manifest("1.2.0", $$""","notesEn":["{{new string('x', 1048576)}}"]"""));
        Assert.Null(await client.FetchAsync(CancellationToken.None));
    }

    [Fact]
    public async Task DisposedTwice_LaterChecksReportNothing()
    {
        _stub.Serve("/release.json", Manifest("1.2.0"));
        var coordinator = Coordinator(out var raised);
        coordinator.Dispose();
        // A second Dispose must not throw, and the later manual check raises nothing.
        coordinator.Dispose();

        await coordinator.CheckAsync(manual: true);

        Assert.Empty(raised);
    }

    public void Dispose()
    {
        _http.Dispose();
        _stub.Dispose();
        // File.Delete does not throw if nothing exists at the path.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, recursive: true);
        else File.Delete(_directory);
    }
}
