/*
 * Describes how scanning gets storage details for a file. The path overload ignores size,
 * attributes and reparse tag, and reads a new FileInfo.
 */
namespace DiskLens.Core.Scanning;

public interface IFileStorageReader
{
    DiskLens.Core.Models.FileStorageInfo Read(System.IO.FileInfo fileInfo);

    public DiskLens.Core.Models.FileStorageInfo Read(string path, long logicalBytes, System.IO.FileAttributes attributes, System.Nullable<uint> reparseTag = default(System.Nullable<uint>))
        => Read(new System.IO.FileInfo(path));
}
