/*
 * Contract for fetching a release manifest, which may come back null.
 */
namespace DiskLens.Core.Updates;

public interface IReleaseFeedClient
{
    Task<ReleaseManifest?> FetchAsync(CancellationToken cancellationToken);
}
