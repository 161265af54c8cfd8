using System.Net.Http;

namespace DiskLens.Core.Updates;

/// <summary>
/// Compares the feed's release with the running version and reports a newer one through
/// UpdateAvailable, on the context that started the check.
/// </summary>
public sealed class UpdateCheckCoordinator : IDisposable
{
    private readonly IReleaseFeedClient _feed;
    private readonly UpdatePreferenceStore _preferences;
    private readonly Version _current;
    private readonly CancellationTokenSource _lifetime = new();
    private int _disposed;

    public UpdateCheckCoordinator(IReleaseFeedClient feed, UpdatePreferenceStore preferences, Version current)
    {
        _feed = feed;
        _preferences = preferences;
        _current = Normalize(current);
    }

    public event EventHandler<ReleaseManifest>? UpdateAvailable;

    public string CurrentVersionText => _current.ToString(3);

    /// <summary>Never throws; a release the user ignored is not reported.</summary>
    public Task CheckAtStartupAsync() => CheckAsync(manual: false);

    /// <summary>A manual check reports an ignored release too. A failed check reports nothing.</summary>
    public async Task CheckAsync(bool manual)
    {
        ReleaseManifest? release;
        try
        {
            var token = _lifetime.Token;
            // The awaits resume on the caller's context, so the event is raised there.
            release = await _feed.FetchAsync(token).ConfigureAwait(true);
            if (release is null || Normalize(release.Version) <= _current) return;
            if (!manual && await _preferences.LoadIgnoredVersionAsync(token).ConfigureAwait(true) is { } ignored
                && Normalize(ignored) == Normalize(release.Version))
                return;
            token.ThrowIfCancellationRequested();
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException
            or HttpRequestException)
        {
            return;
        }
        UpdateAvailable?.Invoke(this, release);
    }

    public Task<bool> IgnoreAsync(ReleaseManifest release) =>
        _preferences.SaveIgnoredVersionAsync(release.Version);

    // "1.2" and "1.2.0.0" are the same release.
    private static Version Normalize(Version version) => new(
        version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
