/*
 * The three results of probing a file-system entry: it exists, is absent, or could not be read.
 */
namespace DiskLens.Core.Scanning;

public enum FileSystemEntryPresence
{
    Present,
    Missing,
    Unreadable
}
