/*
 * Immutable data shapes used for shared-knowledge queries.
 */
using System.Collections.Generic;

namespace DiskLens.Core.SharedKnowledge;

public sealed record SharedPurposeDisplayTexts(
    string ShortPurpose,
    string Reason,
    string ShortPurposeEn,
    string ReasonEn);

/// <summary>
/// Wraps the query results in a read-only list.
/// </summary>
public sealed record SharedQueryResponse(IReadOnlyList<SharedQueryItem> Items);
