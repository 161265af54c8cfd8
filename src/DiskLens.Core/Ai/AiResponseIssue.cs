namespace DiskLens.Core.Ai;

/// <summary>
/// Issues are reported in the order of their values. The other spellings of an issue are aliases
/// of it.
/// </summary>
public enum AiResponseIssue
{
    FinishLength,
    OutputTruncated = FinishLength,
    EmptyContent,
    ContentFilter,
    ContentFiltered = ContentFilter,
    ModelRefusal,
    MalformedJson,
    MissingItemsArray,
    MissingResults = MissingItemsArray,
    NonObjectItem,
    InvalidResultItem = NonObjectItem,
    MissingPath,
    MissingPurposeField,
    MissingPurpose = MissingPurposeField,
    MissingReason = MissingPurposeField,
    EmptyPurposeField,
    EmptyPurpose = EmptyPurposeField,
    EmptyReason = EmptyPurposeField,
    PurposeTextTooLong,
    PurposeTooLong = PurposeTextTooLong,
    InvalidPurposeText,
    PurposeContainsControlCharacter = InvalidPurposeText,
    InvalidEnglishText,
    InvalidEnglishPurpose = InvalidEnglishText,
    MissingResult,
    MissingRequestedEntry = MissingResult,
    UnexpectedPath,
    UnexpectedEntry = UnexpectedPath,
    DuplicatePath,
    DuplicateEntry = DuplicatePath,
    FormatFallback,
    FallbackParserUsed = FormatFallback,
}
