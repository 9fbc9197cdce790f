/*
 * Checks TypistCore's text comparison and session bookkeeping with fixed inputs.
 * FinalContentComparator.Compare reports hunks as raw UTF-16 ranges of the expected and actual
 * strings, marks those outside a given insertion range, and caps the list; CertainModelDifferences
 * then filters that report for differences it can't be sure of. ContentComparator gives a shortest
 * diff under an edit limit, plus the emoji placeholder rule. The last tests pin which phases block
 * a new task or show a result, and that only the newest session generation is current.
 */
using TypistCore;

namespace Security.Tests;

public class TypistCoreTests
{
    /// <summary>
    /// The argument order is kind, expected start and length, actual start and length, and whether
    /// the hunk lies outside the insertion.
    /// </summary>
    private static DifferenceHunk Hunk(DifferenceKind kind, int es, int el, int @as, int al, bool outside = false) =>
        new(kind, es, el, @as, al, outside);

    // Job 10.
    [Fact]
    public void Compare_reports_hunks_in_raw_ranges()
    {
        // Precomposed and decomposed é compare equal, while the lengths stay in raw code units: 4
        // and 5.
        var same = FinalContentComparator.Compare("café", "cafe\u0301");
        Assert.True(same.IsEqual && same.CanonicallyEquivalent);
        Assert.Equal((4, 5), (same.ExpectedLength, same.ActualLength));

        // abcdef against abXdfg gives c→X at 2, e deleted at expected 4 (actual 4, empty), and g
        // inserted at actual 5 with an empty expected range at 6.
        Assert.Equal([Hunk(DifferenceKind.Replacement, 2, 1, 2, 1), Hunk(DifferenceKind.Deletion, 4, 1, 4, 0), Hunk(DifferenceKind.Insertion, 6, 0, 5, 1)],
            FinalContentComparator.Compare("abcdef", "abXdfg").Hunks);
        // A difference inside a decomposed grapheme covers the whole grapheme.
        Assert.Equal([Hunk(DifferenceKind.Replacement, 0, 2, 0, 1)], FinalContentComparator.Compare("e\u0301x", "ex").Hunks);
    }

    [Fact]
    public void Compare_marks_hunks_outside_the_insertion_and_truncates()
    {
        // The changed o at index 4 falls before the insertion range and is marked outside; the
        // appended ! at the end is not.
        var hunks = FinalContentComparator.Compare("hello world", "hellp world!", (6, 11)).Hunks;
        Assert.Equal([true, false], hunks.Select(h => h.OutsideInsertion));
        // Sixty alternating changes give sixty hunks, but the report stops at fifty and says so.
        var many = FinalContentComparator.Compare(string.Concat(Enumerable.Repeat("xa", 60)), string.Concat(Enumerable.Repeat("xb", 60)));
        Assert.Equal(50, many.Hunks.Count);
        Assert.True(many.Truncated);
        Assert.False(many.IsEqual);
    }

    [Fact]
    public void ContentComparator_finds_a_shortest_diff()
    {
        // The shortest edit of these strings deletes or inserts five characters in total; with
        // range (0, 3) the first two hunks fall inside it and the last two outside.
        var report = ContentComparator.Compare("abcabba", "cbabac", (0, 3), 10);
        Assert.Equal(5, report.Hunks.Sum(h => h.ExpectedLength + h.ActualLength));
        Assert.Equal([false, false, true, true], report.Hunks.Select(h => h.OutsideInsertion));
        // Adjacent changes merge into one three-for-three replacement.
        Assert.Equal([Hunk(DifferenceKind.Replacement, 0, 3, 0, 3)], ContentComparator.Compare("abc", "xyz", null, 10).Hunks);
        // Swapping needs two edits, more than the limit of one, so the result is truncated.
        Assert.True(ContentComparator.Compare("ab", "ba", null, 1).Truncated);
    }

    [Fact]
    public void ScriptPlaceholderMatch_allows_placeholders_only_for_emoji()
    {
        // An emoji or © may be typed as ? or U+FFFD, but letters must match exactly.
        Assert.True(ContentComparator.ScriptPlaceholderMatch("😀a©", "?a\uFFFD"));
        // One placeholder stands for each code point: the heart with its variation selector needs
        // two, while the surrogate-pair face needs one.
        Assert.True(ContentComparator.ScriptPlaceholderMatch("❤\uFE0F", "??"));
        Assert.False(ContentComparator.ScriptPlaceholderMatch("😀a", "?b"));
        Assert.False(ContentComparator.ScriptPlaceholderMatch("ab", "a?"));
        Assert.False(ContentComparator.ScriptPlaceholderMatch("❤\uFE0F", "?"));
        Assert.True(ContentComparator.IsEmojiLikeBmp(0x231A) && ContentComparator.IsEmojiLikeBmp(0x3299));
        Assert.False(ContentComparator.IsEmojiLikeBmp('A') || ContentComparator.IsEmojiLikeBmp(0x2400));
    }

    private static (ComparisonReport Report, bool Uncertain) Certain(string expected, string actual, (int, int)? insertion = null, bool faithful = true) =>
        FinalContentComparator.CertainModelDifferences(expected, actual, FinalContentComparator.Compare(expected, actual, insertion), faithful);

    // Job 11.
    [Fact]
    public void CertainModelDifferences_drops_placeholders_and_flags_doubt()
    {
        // A placeholder for an emoji is dropped, leaving an equal report with no doubt.
        var placeholder = Certain("ok 😀!", "ok ?!");
        Assert.True(placeholder.Report.IsEqual && !placeholder.Uncertain);

        // Two different emoji can't be judged, so their hunk is removed and the report is flagged
        // uncertain and truncated; only the x→y change remains.
        var emoji = Certain("x😀", "y😃");
        Assert.True(emoji.Uncertain && emoji.Report.Truncated);
        Assert.Equal([Hunk(DifferenceKind.Replacement, 0, 1, 0, 1)], emoji.Report.Hunks);

        // A changed digit outside the insertion range raises doubt only when faithful is false; a
        // changed letter does not.
        Assert.False(Certain("a1b", "a2b", (3, 3)).Uncertain);
        Assert.True(Certain("a1b", "a2b", (3, 3), faithful: false).Uncertain);
        Assert.False(Certain("axb", "ayb", (3, 3), faithful: false).Uncertain);
    }

    // Job 12.
    [Theory]
    [InlineData(SessionPhase.Idle, false, false)]
    [InlineData(SessionPhase.Typing, true, false)]
    [InlineData(SessionPhase.Verifying, false, true)]
    [InlineData(SessionPhase.Completed, false, true)]
    [InlineData(SessionPhase.Cancelled, false, true)]
    [InlineData(SessionPhase.Failed, false, true)]
    public void SessionAvailability_by_phase(SessionPhase phase, bool blocks, bool showsResult)
    {
        // Only Typing blocks a new task, results show from Verifying on, and every phase but Idle
        // shows the session.
        Assert.Equal(blocks, SessionAvailability.BlocksNewTask(phase));
        Assert.Equal(showsResult, SessionAvailability.ShowsResult(phase));
        Assert.Equal(phase != SessionPhase.Idle, SessionAvailability.ShowsSession(phase));
    }

    [Fact]
    public void SessionGeneration_only_the_latest_is_current()
    {
        // Each Next makes all earlier values stale, so work tagged with an old generation can be
        // told apart.
        var generation = new SessionGeneration();
        var first = generation.Next();
        Assert.True(generation.IsCurrent(first));
        var second = generation.Next();
        Assert.False(generation.IsCurrent(first));
        Assert.True(generation.IsCurrent(second));
    }
}
