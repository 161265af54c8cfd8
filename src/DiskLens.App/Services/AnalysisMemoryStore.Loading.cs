using System.IO;
using System.Text.Json;

namespace DiskLens.App.Services;

public sealed partial class AnalysisMemoryStore
{
    /// <summary>
    /// A missing file reads as empty. A corrupt or unreadable file starts over under a new epoch,
    /// so saves from sessions begun before it are dropped. Null lists read as empty.
    /// </summary>
    private async Task<AnalysisMemoryDocument> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storagePath))
        {
            return AnalysisMemoryDocument.Empty;
        }

        try
        {
            await using var stream = new FileStream(_storagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            var document = await JsonSerializer.DeserializeAsync<AnalysisMemoryDocument>(stream, SerializerOptions, cancellationToken).ConfigureAwait(false)
                           ?? throw new JsonException("The analysis memory file is empty.");
            return document with
            {
                Roots = (document.Roots ?? [])
                    .Where(root => root?.RootPath is not null)
                    .Select(root => root with { Entries = (root.Entries ?? []).Where(entry => entry is not null).ToArray() })
                    .ToArray()
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return AnalysisMemoryDocument.Empty with { Epoch = Interlocked.Increment(ref _nextRecoveryEpoch) };
        }
    }
}
