using System.IO;
using System.Net.Http;
using System.Text.Json;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services;

internal sealed partial class AnnouncementStore
{
    /// <summary>
    /// Replaces the cached feed with the service's and forgets read marks of items no longer
    /// listed. A failed fetch keeps the cache and reports whether it holds anything.
    /// </summary>
    public async Task<AnnouncementRefreshResult> RefreshAsync(CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken).ConfigureAwait(false);
        SharedAnnouncementFeed feed;
        try
        {
            feed = await _client.GetAnnouncementsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested
            && exception is HttpRequestException or IOException or JsonException or InvalidDataException
                or OperationCanceledException or SharedExperienceException)
        {
            return new AnnouncementRefreshResult(false, Feed.Items.Count > 0);
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ids = feed.Items.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            var seen = _document.Seen.Where(pair => ids.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            _document = _document with { Feed = feed, FetchedAt = DateTimeOffset.UtcNow, Seen = seen };
            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        Changed?.Invoke(this, EventArgs.Empty);
        return new AnnouncementRefreshResult(true, feed.Items.Count > 0);
    }
}
