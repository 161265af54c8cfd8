/*
 * Checks user-chosen files and folders and later deletes or recycles them only if they still match
 * what was first seen. Inspect takes a lease on the parent folder and records a stamp for the
 * target and, for a folder, for every item inside it, giving a CustomCleanupCheck. Remove takes
 * that check, inspects again and goes on only if Matches finds the same stamps. It then either
 * hands the target to the recycler with a callback that checks it again, or deletes the deepest
 * items first and the target last. Each permanent delete reopens the item, compares its stamp
 * through the open handle and marks it delete-on-close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DiskLens.App.Services.SafeCleanup;

/// <summary>Immutable observation of a saved custom cleanup target.</summary>
internal sealed record CustomCleanupCheck(CustomCleanupEntry Entry, CustomCleanupStatus Status,
    CleanupFileStamp Stamp = default, IReadOnlyDictionary<string, CleanupFileStamp>? Contents = null, long Bytes = 0)
{
    internal string Path => Entry.Path;
    /// <summary>
    /// The first three characters of the path, so "D:\data\old" gives "D:\".
    /// </summary>
    internal string Volume => Path[..3];
}

/// <summary>One custom-target removal result and the measured bytes that left disk.</summary>
internal readonly record struct CustomCleanupRemoval(CleanupOutcome Outcome, long Bytes = 0, bool Affected = false);

/// <summary>Guarded inspection and removal of user-chosen file and folder targets.</summary>
internal static partial class CustomCleanupTarget
{
    internal static CustomCleanupCheck Inspect(CustomCleanupEntry entry, CancellationToken token)
    {
        // Takes the drive root the same way as CustomCleanupCheck.Volume, so Remove later leases
        // the same volume that was checked here.
        string volume = entry.Path[..3];
        if (!IsSupportedVolume(volume))
            return new CustomCleanupCheck(entry, CustomCleanupStatus.Unavailable);
        // A null lease with a Changed outcome becomes the Changed status. Any other reason becomes
        // Unavailable.
        using var lease = CleanupDirectoryLease.TryOpen(volume, Path.GetDirectoryName(entry.Path), out CleanupOutcome disposition);
        if (lease == null)
            return new CustomCleanupCheck(entry, disposition == CleanupOutcome.Changed
                ? CustomCleanupStatus.Changed : CustomCleanupStatus.Unavailable);
        try
        {
            // Throws FileNotFoundException or DirectoryNotFoundException when the target is gone,
            // and the first catch turns that into Missing.
            bool directory = File.GetAttributes(entry.Path).HasFlag(FileAttributes.Directory);
            // A saved file that is now a folder, or the other way round, is reported and not
            // inspected.
            if (entry.IsDirectory != directory)
                return new CustomCleanupCheck(entry, CustomCleanupStatus.TypeChanged);
            if (!directory)
            {
                using var handle = CleanupFileAccess.OpenFile(entry.Path);
                return CleanupFileAccess.TryReadStamp(handle, out CleanupFileStamp file, false)
                    ? new CustomCleanupCheck(entry, CustomCleanupStatus.Ready, file, Bytes: file.Bytes)
                    : new CustomCleanupCheck(entry, CustomCleanupStatus.Unavailable);
            }
            var contents = new Dictionary<string, CleanupFileStamp>(StringComparer.Ordinal);
            // Any failure inside the tree, such as a file that cannot be stamped, too much nesting
            // or a root that changed, makes the whole target Unavailable rather than giving a
            // partial list.
            if (!InspectDirectory(entry.Path, contents, token, 0, out CleanupFileStamp folder))
                return new CustomCleanupCheck(entry, CustomCleanupStatus.Unavailable);
            // InspectDirectory also records the root, so it is removed here. Contents then holds
            // only the items inside the folder, and the root stamp travels separately as Stamp.
            contents.Remove(entry.Path);
            // Bytes is the sum over every remaining stamp, folder stamps included. For example,
            // files of 10 and 20 bytes give 30 plus whatever the subfolder stamps carry.
            return new CustomCleanupCheck(entry, CustomCleanupStatus.Ready, folder, contents, contents.Values.Sum(file => file.Bytes));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return new CustomCleanupCheck(entry, CustomCleanupStatus.Missing);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new CustomCleanupCheck(entry, CustomCleanupStatus.Unavailable);
        }
    }

    /// <summary>
    /// Fills entries with one stamp per path, using ordinal keys, for the folder and everything
    /// below it. It returns false as soon as any item cannot be stamped.
    /// </summary>
    private static bool InspectDirectory(string path, Dictionary<string, CleanupFileStamp> entries,
        CancellationToken token, int depth, out CleanupFileStamp directory)
    {
        token.ThrowIfCancellationRequested();
        using var parentHandle = CleanupFileAccess.OpenDirectory(path, false);
        if (!CleanupFileAccess.TryReadStamp(parentHandle, out directory, true))
            return false;
        // The root is depth 0, so only depths 0 to 127 are accepted. The check comes after the
        // root stamp is read but before anything is added.
        if (depth >= 128)
            return false;
        entries.Add(path, directory);
        foreach (string entry in Directory.EnumerateFileSystemEntries(path))
        {
            token.ThrowIfCancellationRequested();
            if (File.GetAttributes(entry).HasFlag(FileAttributes.Directory))
            {
                // A failure in any subfolder ends the whole walk at once.
                if (!InspectDirectory(entry, entries, token, depth + 1, out _)) return false;
                continue;
            }
            using var handle = CleanupFileAccess.OpenFile(entry);
            if (!CleanupFileAccess.TryReadStamp(handle, out CleanupFileStamp file, false)) return false;
            entries.Add(entry, file);
        }
        // Root identity must be proved after exact containership is frozen.
        return CleanupFileAccess.TryReadStamp(parentHandle, out CleanupFileStamp confirmed, true) && confirmed == directory;
    }

    /// <summary>Removes a previously inspected target only if it is still unchanged.</summary>
    internal static CustomCleanupRemoval Remove(CustomCleanupCheck expected, CleanupMode mode,
        WindowsCleanupRecycler? recycler, CancellationToken token)
    {
        // The lease is held for the whole removal, so the parent stays locked while the target is
        // checked again and removed.
        using var lease = CleanupDirectoryLease.TryOpen(expected.Volume, Path.GetDirectoryName(expected.Path),
            out CleanupOutcome disposition);
        if (lease == null)
            return new CustomCleanupRemoval(disposition, 0, false);
        CustomCleanupCheck current;
        // Cancellation is reported as Cancelled only when this token asked for it. Other
        // cancellation exceptions propagate.
        try { current = Inspect(expected.Entry, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { return new CustomCleanupRemoval(CleanupOutcome.Cancelled); }
        if (!Matches(expected, current))
            return new CustomCleanupRemoval(CleanupOutcome.Changed);
        if (token.IsCancellationRequested)
            return new CustomCleanupRemoval(CleanupOutcome.Cancelled);
        if (recycler != null)
        {
            // The handle is kept open while Recycle runs, and its stamp must still equal the stamp
            // from the new inspection.
            using var handle = OpenForRemoval(current.Path, current.Entry.IsDirectory, mode);
            if (handle.IsInvalid)
                return new CustomCleanupRemoval(OpenFailure());
            if (!CleanupFileAccess.TryReadStamp(handle, out CleanupFileStamp captured, current.Entry.IsDirectory)
                || captured != current.Stamp)
                return new CustomCleanupRemoval(CleanupOutcome.Changed);
            CleanupOutcome outcome = recycler.Recycle(current.Path,
                () =>
                {
                    // Runs on the recycler's request. It reopens the path and confirms that the
                    // stamp still equals the one captured through the removal handle.
                    using var reopened = current.Entry.IsDirectory
                        ? CleanupFileAccess.OpenDirectory(current.Path, true)
                        : CleanupFileAccess.OpenFile(current.Path);
                    return CleanupFileAccess.TryReadStamp(reopened, out CleanupFileStamp now, current.Entry.IsDirectory)
                        && now == captured;
                });
            // Only a full recycle reports bytes. Any other outcome reports zero.
            return outcome == CleanupOutcome.Deleted
                ? new CustomCleanupRemoval(outcome, current.Bytes, true)
                : new CustomCleanupRemoval(outcome);
        }
        long removedBytes = 0;
        bool affected = false;
        if (current.Contents != null)
            foreach (var (path, stamp) in current.Contents.OrderByDescending(entry => entry.Key.Length))
            {
                if (token.IsCancellationRequested)
                    return new CustomCleanupRemoval(CleanupOutcome.Cancelled, removedBytes, affected);
                CleanupOutcome childOutcome = Delete(current.Volume, path, stamp);
                if (childOutcome != CleanupOutcome.Deleted)
                    return new CustomCleanupRemoval(childOutcome, removedBytes, affected);
                removedBytes += stamp.Bytes;
                affected = true;
            }
        if (token.IsCancellationRequested)
            return new CustomCleanupRemoval(CleanupOutcome.Cancelled, removedBytes, affected);
        CleanupOutcome attempt = Delete(current.Volume, current.Path, current.Stamp);
        // On success the inspected total is reported rather than the running sum.
        return attempt == CleanupOutcome.Deleted
            ? new CustomCleanupRemoval(attempt, current.Bytes, true)
            : new CustomCleanupRemoval(attempt, removedBytes, affected);
    }

    private static bool Matches(CustomCleanupCheck expected, CustomCleanupCheck current)
    {
        if (current.Status != CustomCleanupStatus.Ready || current.Stamp != expected.Stamp)
            return false;
        // Equal counts plus every expected key found with an equal stamp means both sets hold
        // exactly the same paths. A null expected Contents means a file target, where the root
        // stamp alone decides.
        return expected.Contents == null ||
            (current.Contents?.Count == expected.Contents.Count &&
            expected.Contents.All(entry => current.Contents.TryGetValue(entry.Key, out CleanupFileStamp stamp)
                && stamp == entry.Value));
    }

    private static CleanupOutcome Delete(string volume, string path, CleanupFileStamp expected)
    {
        using var lease = CleanupDirectoryLease.TryOpen(volume, Path.GetDirectoryName(path), out CleanupOutcome disposition);
        if (lease == null)
            return disposition;
        // Whether the item is a folder comes from the inspected attributes, not from what is on
        // disk now.
        bool directory = expected.Attributes.HasFlag(FileAttributes.Directory);
        using var handle = OpenForRemoval(path, directory, CleanupMode.DeletePermanently);
        if (handle.IsInvalid)
            return OpenFailure();
        // Folders are compared only by volume, file id and creation time, because deleting their
        // children changes other parts of their stamp. Files must match fully.
        if (!CleanupFileAccess.TryReadStamp(handle, out CleanupFileStamp locked, directory)
            || (directory ? locked.Volume != expected.Volume || locked.FileId != expected.FileId
                || locked.Created != expected.Created : locked != expected))
            return CleanupOutcome.Changed;
        if (!CleanupFileAccess.DeleteOnClose(handle))
            return CleanupOutcome.Failed;
        // Closing the handle is what performs the delete-on-close. The path is then checked: if it
        // still exists, NoChange is returned.
        handle.Dispose();
        return CleanupFileAccess.IsMissing(path) ? CleanupOutcome.Deleted : CleanupOutcome.NoChange;
    }

    private static SafeFileHandle OpenForRemoval(string path, bool isDirectory, CleanupMode mode) =>
        isDirectory
            ? CleanupFileAccess.OpenDirectoryForRemoval(path, mode)
            : CleanupFileAccess.OpenFile(path, mode);

    private static CleanupOutcome OpenFailure()
    {
        // Reads the error from the failed open, so it must run right after the IsInvalid check,
        // before any other call can overwrite it.
        int error = Marshal.GetLastWin32Error();
        // Win32 errors 2 and 3 (file or path not found) mean the item went away, which counts as
        // Changed. Errors 32 and 33 (sharing or lock violation) mean InUse.
        return error is 2 or 3 ? CleanupOutcome.Changed :
            error is 32 or 33 ? CleanupOutcome.InUse : CleanupOutcome.Unavailable;
    }
}
