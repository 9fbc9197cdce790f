/*
 * Compares expected and actual text after canonical composition, but reports differences at
 * offsets in the unnormalized strings. Each string is split into text elements, and each element
 * is normalized to NFC on its own. A segment table maps normalized offsets back to raw UTF-16
 * offsets. Comparator hunks are mapped through that table and overlapping ones are merged.
 * CertainModelDifferences then keeps only the hunks it judges certain.
 */
using System.Globalization;
using System.Text;

namespace TypistCore;

public static class FinalContentComparator
{
    /// <summary>
    /// One segment per text element, in order, pairing its normalized span with its raw span.
    /// </summary>
    private sealed record Normalized(string Text, List<(int TextStart, int TextEnd, int RawStart, int RawEnd)> Segments, int RawLength)
    {
        public (int Start, int Length) RawRange(int start, int length)
        {
            // An empty range at the very end has no containing segment, so it maps to the raw end,
            // which also covers empty input.
            if (start == Text.Length)
                return (RawLength, 0);
            var rawStart = Segments.First(s => s.TextEnd > start).RawStart;
            if (length == 0)
                return (rawStart, 0);
            var end = Segments.Last(s => s.TextStart < start + length);
            return (rawStart, end.RawEnd - rawStart);
        }
    }

    public static ComparisonReport Compare(string expected, string actual, (int Start, int End)? insertion = null)
    {
        var e = Normalize(expected);
        var a = Normalize(actual);
        var report = ContentComparator.Compare(e.Text, a.Text, null, 50);
        var raw = report.Hunks.Select(h =>
        {
            var ex = e.RawRange(h.ExpectedStart, h.ExpectedLength);
            var ac = a.RawRange(h.ActualStart, h.ActualLength);
            var outside = ContentComparator.OutsideInsertion(ex.Start, ex.Length, insertion);
            return h with
            {
                ExpectedStart = ex.Start,
                ExpectedLength = ex.Length,
                ActualStart = ac.Start,
                ActualLength = ac.Length,
                OutsideInsertion = outside
            };
        }).ToList();
        // Distinct normalized hunks can overlap when decomposed UTF-16 differs.
        var merged = new List<DifferenceHunk>();
        // Only the last kept hunk is checked, so overlaps are caught between neighbours in arrival
        // order; a merge spans the union of both ranges.
        foreach (var h in raw)
        {
            if (merged.Count > 0 &&
                (h.ExpectedStart < merged[^1].ExpectedStart + merged[^1].ExpectedLength ||
                 h.ActualStart < merged[^1].ActualStart + merged[^1].ActualLength))
            {
                var p = merged[^1];
                merged[^1] = p with
                {
                    ExpectedLength = Math.Max(p.ExpectedStart + p.ExpectedLength, h.ExpectedStart + h.ExpectedLength) - p.ExpectedStart,
                    ActualLength = Math.Max(p.ActualStart + p.ActualLength, h.ActualStart + h.ActualLength) - p.ActualStart,
                    Kind = p.Kind == h.Kind ? p.Kind : DifferenceKind.Replacement,
                    OutsideInsertion = p.OutsideInsertion || h.OutsideInsertion
                };
            }
            else merged.Add(h);
        }
        // Lengths are reset to the raw strings to match the raw hunk offsets, while equality still
        // reflects the normalized texts.
        return report with
        {
            ExpectedLength = expected.Length,
            ActualLength = actual.Length,
            Hunks = merged,
            CanonicallyEquivalent = report.IsEqual
        };
    }

    public static bool PlaceholderMatch(string expected, string actual) =>
        ContentComparator.ScriptPlaceholderMatch(
            expected.Normalize(NormalizationForm.FormC),
            actual.Normalize(NormalizationForm.FormC));

    public static bool CanonicallyEqual(string expected, string actual) =>
        string.Equals(expected.Normalize(NormalizationForm.FormC), actual.Normalize(NormalizationForm.FormC), StringComparison.Ordinal);

    /// <summary>
    /// Hunk offsets index into expected and actual, so report must come from Compare on these same
    /// raw strings. Placeholder matches are dropped silently; uncertain hunks are dropped too, but
    /// set the flag and mark the report truncated.
    /// </summary>
    public static (ComparisonReport Report, bool OutcomeUncertain) CertainModelDifferences(string expected, string actual, ComparisonReport report, bool baselineIsFaithful)
    {
        var certain = new List<DifferenceHunk>();
        var uncertain = false;
        foreach (var h in report.Hunks)
        {
            var es = expected.Substring(h.ExpectedStart, h.ExpectedLength);
            var ac = actual.Substring(h.ActualStart, h.ActualLength);
            if (PlaceholderMatch(es, ac)) continue;
            var neutralResample = !baselineIsFaithful && h.OutsideInsertion &&
                (es.Contains('1') || es.Contains('2') || ac.Contains('1') || ac.Contains('2'));
            var containsUniqueContent = es.EnumerateRunes().Any(CanBePlaceholder) || ac.EnumerateRunes().Any(CanBePlaceholder);
            // A hunk containing placeholder-capable characters stays certain only if some other
            // character differs at the same position.
            if (neutralResample || (containsUniqueContent && !HasCertainOrdinaryDifference(es, ac)))
                uncertain = true;
            else certain.Add(h);
        }
        return (report with { Hunks = certain, Truncated = report.Truncated || uncertain }, uncertain);
    }

    /// <summary>
    /// True for any rune needing a surrogate pair, or for a non-ASCII BMP rune where
    /// ContentComparator.IsEmojiLikeBmp returns true.
    /// </summary>
    internal static bool CanBePlaceholder(Rune rune) =>
        rune.Value > 0xFFFF || (rune.Value > 0x7F && ContentComparator.IsEmojiLikeBmp(rune.Value));

    private static bool HasCertainOrdinaryDifference(string expected, string actual)
    {
        var eu = expected.Normalize(NormalizationForm.FormC);
        var au = actual.Normalize(NormalizationForm.FormC);
        if (eu.Length != au.Length) return false;
        var index = 0;
        // Example: "a😀" against "b😀" differs at the 'a' and gives true; "😀" against "😁" skips its
        // only rune and gives false.
        foreach (var rune in eu.EnumerateRunes())
        {
            var length = rune.Utf16SequenceLength;
            if (!CanBePlaceholder(rune) &&
                !eu.AsSpan(index, length).SequenceEqual(au.AsSpan(index, length))) return true;
            index += length;
        }
        return false;
    }

    private static Normalized Normalize(string raw)
    {
        var data = new StringBuilder();
        var segments = new List<(int, int, int, int)>();
        var enumerator = StringInfo.GetTextElementEnumerator(raw);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            var start = data.Length;
            // Normalizing per element rather than the whole string keeps each mapping exact, since
            // composition then cannot join characters across element boundaries.
            data.Append(element.Normalize(NormalizationForm.FormC));
            segments.Add((start, data.Length, enumerator.ElementIndex, enumerator.ElementIndex + element.Length));
        }
        return new Normalized(data.ToString(), segments, raw.Length);
    }
}

public sealed record FinalVerificationEvidence(string Expected, string Actual, ComparisonReport Report);

public sealed record DocumentReadSnapshot(string DocumentId, string Content, bool IsFaithful);
