/*
 * Contract for judging a path: a full assessment, a protected-location check, and risk tags from
 * path, kind and attributes.
 */
using DiskLens.Core.Models;

namespace DiskLens.Core.Policies;

public interface ILocationPolicy
{
    LocationAssessment AssessPath(string path, bool isDirectory, FileAttributes attributes);

    bool IsProtectedLocation(string path);

    IReadOnlyList<string> GetRiskTags(string path, bool isDirectory, FileAttributes attributes);
}
