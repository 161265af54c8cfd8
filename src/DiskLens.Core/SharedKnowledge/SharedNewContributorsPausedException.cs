/*
 * Exception signalling that new contributors are temporarily paused.
 */
using System;

namespace DiskLens.Core.SharedKnowledge;

public sealed class SharedNewContributorsPausedException : Exception
{
    public SharedNewContributorsPausedException()
        : base("New contributors are temporarily paused.")
    {
    }
}
