namespace TypistCore;

public static class ContentComparator
{
    /// <summary>
    /// Diffs the UTF-16 units of the two texts (Myers' linear-space algorithm) and reports each run
    /// of differences between two equal stretches as one hunk.
    /// </summary>
    /// <param name="insertion">The expected-text range where text was inserted; hunks not within it
    /// are marked <see cref="DifferenceHunk.OutsideInsertion"/>.</param>
    /// <param name="maxHunks">How many hunks to keep; the report is truncated when more were found.</param>
    public static ComparisonReport Compare(string expected, string actual, (int Start, int End)? insertion, int maxHunks)
    {
        var runs = new List<(int E0, int E1, int A0, int A1)>();
        Diff(expected, 0, expected.Length, actual, 0, actual.Length, runs);
        var hunks = runs.Take(maxHunks).Select(r =>
        {
            var kind = r.E0 == r.E1 ? DifferenceKind.Insertion
                : r.A0 == r.A1 ? DifferenceKind.Deletion : DifferenceKind.Replacement;
            return new DifferenceHunk(kind, r.E0, r.E1 - r.E0, r.A0, r.A1 - r.A0, OutsideInsertion(r.E0, r.E1 - r.E0, insertion));
        }).ToList();
        return new ComparisonReport(hunks, runs.Count > maxHunks, expected.Length, actual.Length,
            FinalContentComparator.CanonicallyEqual(expected, actual));
    }

    /// <summary>
    /// Whether an expected-text range lies outside the insertion. A zero-length range is an insertion
    /// point and counts as inside when it sits on either boundary; a nonempty one must fit wholly within.
    /// </summary>
    internal static bool OutsideInsertion(int start, int length, (int Start, int End)? insertion) =>
        insertion is { } i &&
        (length == 0 ? start < i.Start || start > i.End : start < i.Start || start + length > i.End);

    /// <summary>
    /// The texts match rune for rune, except that where the expected rune can be a placeholder
    /// (an emoji or a rune beyond the BMP) the typed text may hold '?' or U+FFFD instead.
    /// </summary>
    public static bool ScriptPlaceholderMatch(string expected, string actual)
    {
        var e = expected.EnumerateRunes();
        var a = actual.EnumerateRunes();
        while (true)
        {
            var more = e.MoveNext();
            if (more != a.MoveNext()) return false;
            if (!more) return true;
            if (e.Current != a.Current &&
                !(FinalContentComparator.CanBePlaceholder(e.Current) && a.Current.Value is '?' or 0xFFFD))
                return false;
        }
    }

    /// <summary>BMP symbols that are shown as emoji.</summary>
    public static bool IsEmojiLikeBmp(int codePoint) =>
        codePoint is (>= 0x2300 and <= 0x23FF) or (>= 0x2600 and <= 0x27BF) or (>= 0x2B00 and <= 0x2BFF)
            or 0xA9 or 0xAE or 0x203C or 0x2049 or 0x2122 or 0x2139 or 0x3030 or 0x303D or 0x3297 or 0x3299 or 0xFE0F;

    /// <summary>Adds the differing runs of expected[e0..e1) and actual[a0..a1) in order, joining a
    /// run to the one before when no equal text separates them.</summary>
    private static void Diff(string expected, int e0, int e1, string actual, int a0, int a1, List<(int E0, int E1, int A0, int A1)> runs)
    {
        while (e0 < e1 && a0 < a1 && expected[e0] == actual[a0]) { e0++; a0++; }
        while (e0 < e1 && a0 < a1 && expected[e1 - 1] == actual[a1 - 1]) { e1--; a1--; }
        if (e0 == e1 && a0 == a1) return;
        if (e0 < e1 && a0 < a1 && Split(expected.AsSpan(e0, e1 - e0), actual.AsSpan(a0, a1 - a0)) is var (x, y))
        {
            Diff(expected, e0, e0 + x, actual, a0, a0 + y, runs);
            Diff(expected, e0 + x, e1, actual, a0 + y, a1, runs);
        }
        else if (runs.Count > 0 && runs[^1].E1 == e0 && runs[^1].A1 == a0)
            runs[^1] = runs[^1] with { E1 = e1, A1 = a1 };
        else runs.Add((e0, e1, a0, a1));
    }

    /// <summary>
    /// Finds a point on a shortest edit path by searching from both ends until the paths meet (the
    /// middle snake). The texts share no first or last unit, so the point lies strictly inside.
    /// Null when the paths only meet at a corner, that is, when nothing in the two is equal.
    /// </summary>
    private static (int X, int Y)? Split(ReadOnlySpan<char> e, ReadOnlySpan<char> a)
    {
        int n = e.Length, m = a.Length, delta = n - m, maxD = (n + m + 1) / 2, offset = maxD + 1;
        var forward = new int[2 * maxD + 4];
        var backward = new int[2 * maxD + 4];
        Array.Fill(forward, -1);
        Array.Fill(backward, -1);
        forward[offset + 1] = 0;
        backward[offset + 1] = 0;
        // With an odd delta the forward search meets the backward one; with an even delta the reverse.
        var oddDelta = (delta & 1) != 0;
        // Diagonals whose paths ran off the grid are trimmed from each end of the sweep.
        int fStart = 0, fEnd = 0, bStart = 0, bEnd = 0;
        for (var d = 0; d < maxD; d++)
        {
            for (var k = -d + fStart; k <= d - fEnd; k += 2)
            {
                var i = offset + k;
                var x = k == -d || (k != d && forward[i - 1] < forward[i + 1]) ? forward[i + 1] : forward[i - 1] + 1;
                var y = x - k;
                while (x < n && y < m && e[x] == a[y]) { x++; y++; }
                forward[i] = x;
                if (x > n) fEnd += 2;
                else if (y > m) fStart += 2;
                else if (oddDelta && offset + delta - k is var j && j >= 0 && j < backward.Length &&
                         backward[j] != -1 && x >= n - backward[j])
                    return (x, y);
            }
            for (var k = -d + bStart; k <= d - bEnd; k += 2)
            {
                var i = offset + k;
                var x = k == -d || (k != d && backward[i - 1] < backward[i + 1]) ? backward[i + 1] : backward[i - 1] + 1;
                var y = x - k;
                while (x < n && y < m && e[n - x - 1] == a[m - y - 1]) { x++; y++; }
                backward[i] = x;
                if (x > n) bEnd += 2;
                else if (y > m) bStart += 2;
                else if (!oddDelta && offset + delta - k is var j && j >= 0 && j < forward.Length &&
                         forward[j] != -1 && forward[j] >= n - x)
                    return (forward[j], forward[j] - (delta - k));
            }
        }
        return null;
    }
}
