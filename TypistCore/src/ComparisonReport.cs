namespace TypistCore;

public enum DifferenceKind
{
    /// <summary>Only the typed text has content here.</summary>
    Insertion,
    /// <summary>Only the expected text has content here.</summary>
    Deletion,
    /// <summary>Both have content here, and it differs.</summary>
    Replacement
}

/// <summary>One run of differences between two equal stretches, as UTF-16 ranges of each text.</summary>
/// <param name="OutsideInsertion">The hunk lies outside the range where text was inserted.</param>
public sealed record DifferenceHunk(
    DifferenceKind Kind, int ExpectedStart, int ExpectedLength, int ActualStart, int ActualLength, bool OutsideInsertion);

/// <param name="Hunks">The differences in order, at most the number asked for.</param>
/// <param name="Truncated">More differences were found than <paramref name="Hunks"/> holds.</param>
/// <param name="CanonicallyEquivalent">The texts are equal once both are in NFC.</param>
public sealed record ComparisonReport(
    IReadOnlyList<DifferenceHunk> Hunks, bool Truncated, int ExpectedLength, int ActualLength, bool CanonicallyEquivalent)
{
    public bool IsEqual => Hunks.Count == 0 && !Truncated;
}
