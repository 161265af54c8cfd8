using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace DiskLens.Core.Updates;

/// <summary>Reads the release manifest; a missing, refused or malformed feed gives null.</summary>
public sealed class ReleaseFeedClient : IReleaseFeedClient
{
    public static readonly Uri DefaultFeed = new("https://downloads.example/release.json");
    private const int MaximumResponseBytes = 1048576;
    private const int MaximumRedirects = 3;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _feed;

    /// <summary>The client is expected not to follow redirects; they are followed here.</summary>
    public ReleaseFeedClient(HttpClient http, Uri? feed = null)
    {
        _http = http;
        _feed = feed ?? DefaultFeed;
    }

    public async Task<ReleaseManifest?> FetchAsync(CancellationToken cancellationToken)
    {
        var uri = _feed;
        try
        {
            for (var hop = 0; hop <= MaximumRedirects; hop++)
            {
                using var response = await _http.GetAsync(
                    uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (IsRedirect(response.StatusCode))
                {
                    if (response.Headers.Location is not { } location) return null;
                    uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    if (!IsTrustedTarget(uri)) return null;
                    continue;
                }
                if (!response.IsSuccessStatusCode) return null;
                // Throws HttpRequestException once the body passes the cap.
                await response.Content.LoadIntoBufferAsync(MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                return Parse(body);
            }
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    private static bool IsRedirect(HttpStatusCode status) => status is HttpStatusCode.MovedPermanently
        or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
        or HttpStatusCode.PermanentRedirect;

    // Same scheme, host and port as the feed, and HTTPS unless the feed is a loopback test address.
    private bool IsTrustedTarget(Uri target) =>
        Uri.Compare(target, _feed, UriComponents.SchemeAndServer, UriFormat.UriEscaped,
            StringComparison.OrdinalIgnoreCase) == 0
        && (target.Scheme == Uri.UriSchemeHttps || target.IsLoopback);

    private static ReleaseManifest? Parse(byte[] body)
    {
        try
        {
            var feed = JsonSerializer.Deserialize<FeedDocument>(body, Json);
            if (feed?.Version is not { } text || !Version.TryParse(text, out var version)
                || feed.PublishedAt is not { } published)
                return null;
            return new ReleaseManifest(version, text.Trim(), published,
                feed.Notes ?? [], feed.NotesEn ?? []);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record FeedDocument(
        string? Version, DateTimeOffset? PublishedAt, string[]? Notes, string[]? NotesEn);
}
