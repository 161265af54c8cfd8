/*
 * Keeps a list of user-chosen cleanup paths in a JSON file inside the app data directory. Load
 * reads the file, keeps only entries that pass CanSave and drops case-insensitive duplicates.
 * AddAsync and RemoveAsync hand their edits to ChangeAsync, which takes a lock file, reloads the
 * list, applies the edit and, only if something changed, replaces the JSON through a temporary
 * file.
 */
using System.IO;
using System.Text.Json;

namespace DiskLens.App.Services.SafeCleanup;

/// <summary>Saved user cleanup item and whether it is a folder.</summary>
internal sealed record CustomCleanupEntry(string Path, bool IsDirectory);

/// <summary>Local JSON persistence with validated reads and replacement through a temporary file.</summary>
internal sealed class CustomCleanupStore
{
    /// <summary>
    /// Paths differing only in case count as the same item, both in Load and in the edit
    /// dictionary.
    /// </summary>
    private static readonly StringComparer PathComparer =
        StringComparer.OrdinalIgnoreCase;

    private static readonly char[] InvalidFileNameCharacters =
        Path.GetInvalidFileNameChars();

    /// <summary>
    /// A folder lookup can return an empty string, so CanSave skips empty entries.
    /// </summary>
    private static readonly string[] ProtectedDirectories =
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
    ];

    private readonly string _path;
    private readonly string _dataDirectory;

    internal CustomCleanupStore(string? directory = null)
    {
        // Trimming the trailing separator keeps ContainsPath's boundary check exact: "C:\Data\"
        // becomes "C:\Data", so "C:\Data\x" has its separator at index 7.
        _dataDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            directory ?? AppDataDirectory.GetPath()));
        _path = Path.Combine(_dataDirectory, "custom-cleanup.json");
    }

    internal bool CanSave(string path)
    {
        // Requires the form "C:\x". The length check excludes a bare root "C:\", and a colon is
        // allowed only at index 1.
        if (path.Length <= 3 || !char.IsAsciiLetter(path[0]) ||
            path[1] != ':' || path[2] != '\\' || path.AsSpan(2)
                .Contains(':') || path.Contains('/') || path.Contains('\0'))
        {
            return false;
        }

        try
        {
            // Rejects any path that normalization would change, such as "C:\a\..\b" or one with a
            // trailing separator, so stored paths are canonical.
            if (!string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), path,
                StringComparison.Ordinal))
            {
                return false;
            }
        }
        catch (Exception exception) when (exception is ArgumentException
            or IOException or NotSupportedException)
        {
            return false;
        }

        // Each segment after the root must be non-empty, not end in a space or dot, and not be the
        // recycle bin. The data-directory test runs both ways, which blocks the directory itself,
        // its parents and its children.
        return !path[3..].Split('\\').Any(part => part.Length == 0 ||
            part.EndsWith(' ') || part.EndsWith('.') ||
            part.IndexOfAny(InvalidFileNameCharacters) >= 0 ||
            part.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) &&
            !ContainsPath(path, _dataDirectory) &&
            !ContainsPath(_dataDirectory, path) && !ProtectedDirectories
                .Any(directory => directory.Length > 0 &&
                    ContainsPath(path, directory));
    }

    /// <summary>
    /// Matches only on whole segments: "C:\Data" contains "C:\Data\x" but not "C:\Database".
    /// </summary>
    internal static bool ContainsPath(string parent, string path) =>
        PathComparer.Equals(parent, path) || (path.Length > parent.Length &&
            path[parent.Length] == '\\' &&
            path.StartsWith(parent, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing file or folder yields an empty list. Malformed JSON, or JSON holding null, throws
    /// to the caller. For duplicate paths, the first entry wins.
    /// </summary>
    internal IReadOnlyList<CustomCleanupEntry> Load()
    {
        try
        {
            using var stream = File.Open(
                _path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            var records = JsonSerializer.Deserialize<CustomCleanupEntry[]>(
                stream) ?? throw new JsonException("Invalid cleanup list.");

            return records.OfType<CustomCleanupEntry>()
                .Where(entry => entry.Path is not null && CanSave(entry.Path))
                .DistinctBy(entry => entry.Path, PathComparer).ToArray();
        }
        catch (FileNotFoundException)
        {
            return [];
        }
        catch (DirectoryNotFoundException)
        {
            return [];
        }
    }

    internal Task<int> AddAsync(
        IReadOnlyList<CustomCleanupEntry> selected) => ChangeAsync(entries =>
    {
        var added = 0;

        foreach (var entry in selected)
        {
            // A matching path with a different folder flag replaces the stored entry and counts as
            // added.
            if (CanSave(entry.Path) && (!entries.TryGetValue(
                entry.Path, out var existing) ||
                existing.IsDirectory != entry.IsDirectory))
            {
                entries[entry.Path] = entry;
                added++;
            }
        }

        return added;
    });

    /// <summary>
    /// Removes an entry only when both the path and the folder flag match.
    /// </summary>
    internal Task<int> RemoveAsync(CustomCleanupEntry entry) =>
        ChangeAsync(entries => entries.TryGetValue(entry.Path, out var existing) &&
            existing.IsDirectory == entry.IsDirectory &&
            entries.Remove(entry.Path) ? 1 : 0);

    private async Task<int> ChangeAsync(
        Func<Dictionary<string, CustomCleanupEntry>, int> edit)
    {
        Directory.CreateDirectory(_dataDirectory);
        // The lock is held across reload, edit and write, so writers in other processes can't
        // overwrite each other's changes.
        using var gate = await OpenWriteLockAsync().ConfigureAwait(false);
        var entries = Load().ToDictionary(entry => entry.Path, PathComparer);
        var changed = edit(entries);

        if (changed == 0)
        {
            return 0;
        }

        var temporaryPath = _path + '.' + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            await using (var stream = new FileStream(
                temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096,
                FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, entries.Values)
                    .ConfigureAwait(false);
                // Flushing to disk before the move means the list file ends up holding either the
                // old content or the new, complete content.
                stream.Flush(true);
            }

            File.Move(temporaryPath, _path, true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file no longer exists. Delete errors are
                // ignored so they don't replace an exception from the write.
                File.Delete(temporaryPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return changed;
    }

    private async Task<FileStream> OpenWriteLockAsync()
    {
        while (true)
        {
            try
            {
                // While another holder has the lock, FileShare.None makes this open throw
                // IOException, and it retries every 25 ms with no limit. DeleteOnClose removes the
                // lock file on dispose.
                return new FileStream(
                    _path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.Asynchronous |
                    FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                await Task.Delay(25).ConfigureAwait(false);
            }
        }
    }
}
