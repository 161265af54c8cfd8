using System.IO;
using System.Globalization;
using System.Text.Json;
using DiskLens.Core.SharedKnowledge;

namespace DiskLens.App.Services.SharedKnowledge;

/// <summary>
/// Appends one JSON line per shared-service request to a bounded log beside the shared settings.
/// Holds no paths, ids or tokens; a full log is rotated once.
/// </summary>
internal static class SharedConnectionDiagnosticLog
{
    private const long MaximumBytes = 256 * 1024;
    private static readonly object Gate = new();

    public static void Record(string storageDirectory, SharedRequestDiagnostic diagnostic)
    {
        try
        {
            var line = JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                operation = diagnostic.Operation,
                phase = diagnostic.Phase,
                outcome = diagnostic.Outcome,
                status = diagnostic.HttpStatus,
                elapsedMs = (long)diagnostic.Elapsed.TotalMilliseconds,
                timeoutMs = (long)diagnostic.Timeout.TotalMilliseconds,
                correlationId = diagnostic.CorrelationId,
                cutoffId = diagnostic.CutoffId,
                route = diagnostic.RouteSource
            }) + Environment.NewLine;
            var path = Path.Combine(storageDirectory, "shared-connection.log");
            lock (Gate)
            {
                Directory.CreateDirectory(storageDirectory);
                if (File.Exists(path) && new FileInfo(path).Length > MaximumBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Diagnostics never change request behaviour.
        }
    }
}
