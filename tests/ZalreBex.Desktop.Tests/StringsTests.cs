/*
 * Scans every .cs file under the repository's src folder, leaving out obj folders, and checks two
 * things against Localizer. First, each quoted key literal in the sources, together with every key
 * the troubleshoot catalog builds at run time, must have English text. Second, each F("key", ...)
 * call must pass exactly as many arguments as the highest placeholder in that key's text requires.
 */
using System.Text.RegularExpressions;
using ZalreBex.Desktop.Localization;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Tests;

public sealed partial class StringsTests
{
    /// <summary>
    /// Group 1 is a dotted name that begins with one of the listed prefixes and ends on a letter,
    /// digit or underscore; "settings.json" matches as well, which is why the test drops names
    /// ending in ".json".
    /// </summary>
    [GeneratedRegex("\"((?:announcements|help|installer|menu|remote|runtime|settings|setup|startup|troubleshoot|update)\\.[A-Za-z0-9_.]*[A-Za-z0-9_])\"")]
    private static partial Regex KeyLiteral();

    /// <summary>
    /// The match ends after the key's closing quote, where Arguments starts counting.
    /// </summary>
    [GeneratedRegex(@"\bF\(""([^""]+)""")]
    private static partial Regex FormatCall();

    /// <summary>
    /// Only the index is captured, so "{1}" and "{1:N0}" both give 1.
    /// </summary>
    [GeneratedRegex(@"\{(\d+)")]
    private static partial Regex Placeholder();

    private static IEnumerable<(string File, string Text)> Sources() =>
        Directory.EnumerateFiles(Path.Combine(StandIns.Repository, "src"), "*.cs", SearchOption.AllDirectories)
            .Where(path => !path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .Select(path => (Path.GetFileName(path), File.ReadAllText(path)));

    [Fact]
    public void EveryKeyTheProgramAsksForHasEnglishText()
    {
        // A file name such as "settings.json" is no key.
        var keys = Sources().SelectMany(source => KeyLiteral().Matches(source.Text).Select(m => m.Groups[1].Value))
            .Where(key => !key.EndsWith(".json", StringComparison.Ordinal)).ToHashSet();
        // These keys are built by string concatenation, so the literal scan cannot find them.
        foreach (var category in TroubleshootCatalog.Categories) keys.Add("troubleshoot.category." + category.Id);
        foreach (var problem in TroubleshootCatalog.Problems)
        {
            keys.UnionWith(["troubleshoot.problem." + problem.Id,
                "troubleshoot.problem." + problem.Id + ".summary", "troubleshoot.problem." + problem.Id + ".keywords"]);
            keys.UnionWith(Enumerable.Range(0, problem.StepCount).Select(index => TroubleshootText.StepKey(problem, index)));
            keys.UnionWith(problem.Checks.Select(check => "troubleshoot.check." + check));
        }
        keys.UnionWith(TroubleshootCatalog.NativeChecks.Concat(TroubleshootCatalog.PythonChecks).Select(check => "troubleshoot.check." + check));
        foreach (var fix in TroubleshootCatalog.Fixes.Values)
        {
            keys.Add("troubleshoot.fix." + fix.Id);
            if (fix.Confirm) keys.Add("troubleshoot.fix." + fix.Id + ".confirm");
        }
        // Sorted, so a failure lists the missing keys in a stable order.
        Assert.Empty(keys.Where(key => !Localizer.Has(key)).Order());
    }

    [Fact]
    public void FormattedTextsTakeAsManyArgumentsAsTheirCallersPass()
    {
        var wrong = new List<string>();
        foreach (var (file, text) in Sources())
        {
            foreach (Match call in FormatCall().Matches(text))
            {
                var passed = Arguments(text, call.Index + call.Length);
                // Expected count is the highest index plus one: "{0} of {2}" needs 3, and a text
                // without placeholders needs 0.
                var expected = Placeholder().Matches(Localizer.T(call.Groups[1].Value))
                    .Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
                if (passed != expected) wrong.Add($"{file}: {call.Groups[1].Value} gets {passed}, takes {expected}");
            }
        }
        Assert.Empty(wrong);
    }

    /// <summary>Counts the arguments after the key up to the call's closing parenthesis.</summary>
    private static int Arguments(string text, int index)
    {
        // Counts commas at nesting depth zero up to the call's own ")": for F("k", a, G(b, c)) it
        // returns 2, and F("k") returns 0. A quote not preceded by a backslash toggles quoting,
        // and any character inside quotes is ignored.
        var (depth, count, quoted) = (0, 0, false);
        for (; ; index++)
        {
            var c = text[index];
            if (c == '"' && text[index - 1] != '\\') quoted = !quoted;
            else if (quoted) continue;
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ']' or '}') depth--;
            else if (c == ')' && depth-- == 0) return count;
            else if (c == ',' && depth == 0) count++;
        }
    }
}
