using System.Text.RegularExpressions;

namespace Elrinex.Desktop.Common.Models.Compatibility.Helper;

/// <summary>
/// Fuzzy matching of a name (CPU name, CPU manufacturer) against names of a benchmark list.
/// </summary>
public static class StringMatcher
{
    /// <summary>
    /// A candidate that matched, with its score in (0, 1]: higher is a closer match.
    /// </summary>
    public sealed record Match(string Original, double Score);

    // Shorter words (e.g. "i5", "7") must appear as whole words; longer ones may also appear inside a word ("intel" in "GenuineIntel").
    private const int MinPartialWordLength = 3;

    /// <summary>
    /// Returns the candidates whose every word appears in <paramref name="value"/>, best match first.
    /// A word scores 1 when it equals a word of the value and its share of the value's word when it is contained in it;
    /// a candidate's score is the sum of its words' scores divided by the word count of the longer of the two.
    /// Candidates of equal score keep their order.
    /// </summary>
    public static IList<Match> GetOrderedMatches(string value, IEnumerable<string> candidates)
    {
        var valueWords = SplitWords(value);
        // An empty value or no candidates gives an empty list, not null.
        if (valueWords.Length == 0 || candidates == null)
        {
            return new List<Match>();
        }

        var matches = new List<Match>();
        foreach (var candidate in candidates)
        {
            var candidateWords = SplitWords(candidate);
            if (candidateWords.Length == 0)
            {
                continue;
            }

            // Each candidate word takes its best score over the value's words. A single word
            // scoring 0 rejects the whole candidate.
            var scores = candidateWords.Select(w => valueWords.Max(v => ScoreWord(w, v))).ToList();
            if (scores.All(s => s > 0))
            {
                // Value "alpha x5 9700 quad" has 4 words. Candidate "alpha x5" scores (1 + 1) / 4
                // = 0.5, and "pha x5" scores (0.6 + 1) / 4 = 0.4.
                matches.Add(new Match(candidate, scores.Sum() / Math.Max(valueWords.Length, candidateWords.Length)));
            }
        }

        // OrderByDescending is stable, which keeps equal scores in candidate order.
        return matches.OrderByDescending(m => m.Score).ToList();
    }

    private static double ScoreWord(string word, string valueWord)
    {
        if (word == valueWord)
        {
            return 1;
        }

        // A partial match scores word length over value-word length: "pha" in "alpha" gives 3 / 5
        // = 0.6. Words of one or two characters must be equal.
        return word.Length >= MinPartialWordLength && valueWord.Contains(word) ? (double)word.Length / valueWord.Length : 0;
    }

    private static string[] SplitWords(string? text)
    {
        // Lowercased, then split on runs of anything but a–z and 0–9, so "X5-9700K" gives "x5" and
        // "9700k". Non-ASCII letters act as separators, and null gives no words.
        return Regex.Split(text?.ToLowerInvariant() ?? string.Empty, "[^a-z0-9]+").Where(w => w.Length > 0).ToArray();
    }
}
