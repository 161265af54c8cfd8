namespace DiskLens.Core.SharedKnowledge;

/// <summary>Stages of one shared-experience lookup, in the order they run.</summary>
public enum SharedLookupStage
{
    Preparing,
    LoadingIndex,
    Matching,
    Completed
}
