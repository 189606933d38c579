/*
 * Filters a problem list so that each search word appears in at least one of a problem's search
 * strings, ignoring case, diacritics, kana type and width. It then ranks the survivors by how many
 * words also appear in the localized title.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Searches the troubleshooting catalog. Every word must match some text of a
/// problem; problems whose title matches more words come first.
/// </summary>
public static class TroubleshootSearch
{
    public static IReadOnlyList<Problem> Find(string text, IEnumerable<Problem>? problems = null)
    {
        var all = (problems ?? TroubleshootCatalog.Problems).ToList();
        var words = Words(text);
        // With no words, every problem comes back unfiltered in list order; for example, the input
        // " , " splits to nothing.
        if (words.Length == 0) return all;
        return all
            .Select(problem => new
            {
                problem,
                strings = TroubleshootText.SearchText(problem).ToList(),
            })
            .Where(entry => words.All(word => entry.strings.Any(s =>
                Contains(s, word))))
            .OrderByDescending(entry => words.Count(word =>
                Contains(TroubleshootText.Title(entry.problem), word)))
            .Select(entry => entry.problem)
            .ToList();
    }

    /// <summary>
    /// The separators include the ideographic space U+3000, and empty pieces are dropped, so "a,,b"
    /// gives two words.
    /// </summary>
    public static string[] Words(string? text) =>
        (text ?? "").Split([' ', '\t', ',', '\u3000'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    internal static bool Contains(string a, string b) =>
        CultureInfo.InvariantCulture.CompareInfo.IndexOf(a, b,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace
            | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth) >= 0;
}
