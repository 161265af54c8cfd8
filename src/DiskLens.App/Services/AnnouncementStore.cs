/*
 * Keeps a cached announcement feed and, for each item id, the highest revision the user has read,
 * stored as one JSON file. InitializeAsync loads that file once and adopts it only if it passes
 * size, schema and sanity checks. MarkReadAsync records a read revision and rewrites the file
 * through SaveAsync. Both methods run under a single semaphore and raise Changed only after
 * releasing it, and HasUnread checks the feed against the seen map.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using DiskLens.Core.SharedKnowledge;
using DiskLens.Core.Models;

namespace DiskLens.App.Services;

internal sealed record AnnouncementRefreshResult(bool Succeeded, bool HasCachedContent);

internal sealed partial class AnnouncementStore
{
    private const int MaximumCacheBytes = 1_048_576;
    private static readonly JsonSerializerOptions Json = new(
        JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

    private readonly ISharedExperienceClient _client;
    private readonly string _cachePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The starting state is schema 1 with an empty feed, no fetch time and no seen entries, so
    /// HasUnread is false until a cache loads.
    /// </summary>
    private CacheDocument _document = new(1, SharedAnnouncementFeed.Empty, null, new Dictionary<string, int>());
    private bool _loaded;

    public AnnouncementStore(ISharedExperienceClient client, string cachePath)
    {
        _client = client;
        _cachePath = cachePath;
    }

    public event EventHandler? Changed;

    public SharedAnnouncementFeed Feed => _document.Feed;
    public DateTimeOffset? FetchedAt => _document.FetchedAt;
    /// <summary>
    /// An item counts as unread when its id has no seen entry or a lower one, e.g. seen {"a": 2}
    /// with item "a" at revision 3 is unread.
    /// </summary>
    public bool HasUnread => _document.Feed.Items.Any(item => !_document.Seen.TryGetValue(item.Id, out var seen) || seen < item.Revision);

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // _loaded is set before reading, so a missing or corrupt cache is not retried on a
            // later call.
            if (_loaded) return;
            _loaded = true;
            try
            {
                // A missing or oversized file returns straight away, which also skips the Changed
                // event below.
                if (!File.Exists(_cachePath) || new FileInfo(_cachePath).Length > MaximumCacheBytes) return;
                var loaded = JsonSerializer.Deserialize<CacheDocument>(
                    await File.ReadAllBytesAsync(_cachePath, cancellationToken).ConfigureAwait(false), Json);
                // The cache is kept only if FetchedAt is present and no more than five minutes
                // ahead of the current UTC time, and Seen holds at most 50 ids. Otherwise the
                // defaults stay.
                if (loaded?.SchemaVersion == 1 && loaded.Feed is not null && loaded.Seen is not null
                    && loaded.Feed.IsValid() && loaded.Seen.Count <= 50
                    && loaded.FetchedAt is { } fetchedAt && fetchedAt <= DateTimeOffset.UtcNow.AddMinutes(5))
                    _document = loaded;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        finally
        {
            _gate.Release();
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task MarkReadAsync(SharedAnnouncement item, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool changed = false;
        try
        {
            // Nothing is written when this revision or a newer one is already marked read.
            if (_document.Seen.TryGetValue(item.Id, out var seen) && seen >= item.Revision) return;
            // Only an item present in the current feed with exactly this revision can be marked.
            if (!_document.Feed.Items.Any(current => current.Id == item.Id && current.Revision == item.Revision)) return;
            // A new dictionary replaces the old one instead of editing it, so the previous
            // document is never changed in place.
            var next = new Dictionary<string, int>(_document.Seen, StringComparer.Ordinal) { [item.Id] = item.Revision };
            _document = _document with { Seen = next };
            // Changed fires even if the save below fails quietly, because the in-memory state has
            // already moved on.
            changed = true;
            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
        if (changed) Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Must be called while holding _gate. The file is written under a unique temporary name
        // first, so an interrupted write never leaves a partial cache behind.
        var path = $"{_cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(_document, Json);
            // A payload over the size limit is not written, matching the limit InitializeAsync
            // enforces on load.
            if (payload.Length > MaximumCacheBytes) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            await File.WriteAllBytesAsync(path, payload, cancellationToken).ConfigureAwait(false);
            File.Move(path, _cachePath, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            // The temporary file only remains here if the write or the move failed, and it is
            // removed.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private sealed record CacheDocument(
        int SchemaVersion,
        SharedAnnouncementFeed Feed,
        DateTimeOffset? FetchedAt,
        Dictionary<string, int> Seen);
}
