/*
 * Builds display text for troubleshooting problems, checks and fixes by composing localization
 * keys from ids and asking Localizer whether they exist. A missing key falls back to the id, a
 * generic phrase, an empty string or null. Detail picks the most specific phrase for a check
 * result and hands it to Fill, which substitutes placeholders from the result's JSON data through
 * Value, Item and Bytes. SearchText supplies the strings that TroubleshootSearch matches words
 * against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Maps catalog ids to localization keys and fills diagnostic data into the
/// localized phrases.
/// </summary>
public static partial class TroubleshootText
{
    public static string Category(string id) => TroubleshootText.Or(
        "troubleshoot.category." + id, id);

    public static string Title(Problem problem) => TroubleshootText.Or(
        "troubleshoot.problem." + problem.Id, problem.Id);

    public static string Summary(Problem problem) => TroubleshootText.Or(
        "troubleshoot.problem." + problem.Id + ".summary", "");

    /// <summary>
    /// Step keys are one-based, so index 0 of a problem with Id "x" becomes
    /// "troubleshoot.step.x.1".
    /// </summary>
    public static string StepKey(Problem problem, int index) =>
        $"troubleshoot.step.{problem.Id}.{index + 1}";

    /// <summary>
    /// Unlike Title, there is no Has check here, so whatever Localizer.T gives for a missing key is
    /// passed through.
    /// </summary>
    public static string Step(Problem problem, int index) => Localizer.T(StepKey(problem, index));

    public static string CheckTitle(string checkId) => TroubleshootText.Or(
        "troubleshoot.check." + checkId, Localizer.T("troubleshoot.unknownCheck"));

    public static string FixLabel(string fixId) => TroubleshootText.Or(
        "troubleshoot.fix." + fixId, Localizer.T("troubleshoot.fix.generic"));

    public static string? FixConfirmation(string fixId) =>
        Localizer.Has("troubleshoot.fix." + fixId + ".confirm")
            ? Localizer.T("troubleshoot.fix." + fixId + ".confirm")
            : null;

    public static string? FixOutcome(FixResult? result) =>
        result is not null && Localizer.Has("troubleshoot.fixResult." + result.Code)
            ? Localizer.T("troubleshoot.fixResult." + result.Code)
            : null;

    /// <summary>The sentence shown beneath a check.</summary>
    public static string Detail(CheckResult result)
    {
        var reason = result.Text("reason");
        var status = TroubleshootDecoder.StatusName(result.Status);
        // Keys are tried from most to least specific: check plus reason, reason alone, then check
        // plus status. For example, reason "timeout" on check "disk" tries
        // troubleshoot.check.disk.timeout first.
        var keys = new[]
        {
            reason is null ? null : $"troubleshoot.check.{result.Id}.{reason}",
            reason is null ? null : "troubleshoot.reason." + reason,
            $"troubleshoot.check.{result.Id}.{status}",
        };
        foreach (var key in keys)
        {
            if (key is not null && Localizer.Has(key)) return Fill(Localizer.T(key), result.Data);
        }
        // When none of the keys exist, the generic status phrase is returned without placeholder
        // filling.
        return Localizer.T("troubleshoot.status." + status);
    }

    public static IEnumerable<string> SearchText(Problem problem)
    {
        foreach (var key in new[]
        {
            "troubleshoot.problem." + problem.Id,
            "troubleshoot.problem." + problem.Id + ".summary",
            "troubleshoot.problem." + problem.Id + ".keywords",
        })
        {
            // Each key contributes two strings, one from Localizer.T and one from Localizer.E.
            yield return Localizer.T(key);
            yield return Localizer.E(key);
        }
        foreach (var keyword in problem.Keywords) yield return keyword;
        yield return TroubleshootText.Category(problem.Category);
    }

    /// <summary>Replaces {placeholders}; unknown ones become an em dash.</summary>
    internal static string Fill(string pattern, JsonObject data) => Placeholder().Replace(pattern, match =>
    {
        var name = match.Groups[1].Value;
        // {free} is special-cased: it reads free_bytes and formats it in GB or MB, even if the
        // data has a "free" property.
        if (name == "free") return Bytes(data["free_bytes"]);
        // Missing properties and JSON null values both render as an em dash.
        if (!data.TryGetPropertyValue(name, out var node) || node is null) return "—";
        return Value(name, node);
    });

    private static string Value(string name, JsonNode node)
    {
        if (node is JsonArray array)
        {
            // An empty array shows an em dash, and null items become empty strings, so [null,"a"]
            // renders ", a".
            if (array.Count == 0) return "—";
            return string.Join(", ", array.Select(item => item is null ? "" : Item(name, item)));
        }
        if (node is JsonObject object_)
        {
            // For an object, only keys whose value is not the string "ok" are listed, so
            // {"a":"ok","b":"fail"} renders "b".
            return string.Join(", ", object_
                .Where(e => e.Value is not JsonValue v || !v.TryGetValue<string>(out var s) || s != "ok")
                .Select(e => e.Key));
        }
        return Item(name, node);
    }

    private static string Item(string name, JsonNode item)
    {
        if (item is JsonObject object_)
        {
            // An object item shows its name, else its address, else its udid, else an empty
            // string.
            return object_["name"]?.ToString()
                ?? (object_["address"]?.ToString()
                    ?? object_["udid"]?.ToString()
                    ?? "");
        }
        // Non-string scalars such as numbers or booleans use their JSON text, so true gives
        // "true".
        var text = item is JsonValue scalar && scalar.TryGetValue<string>(out var s)
            ? s
            : item.ToJsonString();
        // Only values of the profiles placeholder are localized, and only when a profile phrase
        // exists for them.
        return name == "profiles" && Localizer.Has("troubleshoot.profile." + text)
            ? Localizer.T("troubleshoot.profile." + text)
            : text;
    }

    private static string Bytes(JsonNode? node)
    {
        // The value is read as a double, with long as a fallback. 2500000000 gives "2.5 GB" and
        // 500000000 gives "500 MB", using decimal units.
        if (node is not JsonValue value || !value.TryGetValue<double>(out var bytes))
        {
            if (node is JsonValue integer && integer.TryGetValue<long>(out var whole)) bytes = whole;
            else return "—";
        }
        return bytes >= 1e9
            ? (bytes / 1e9).ToString("0.#", CultureInfo.CurrentCulture) + " GB"
            : (bytes / 1e6).ToString("0", CultureInfo.CurrentCulture) + " MB";
    }

    private static string Or(string key, string fallback) => Localizer.Has(key) ? Localizer.T(key) : fallback;

    /// <summary>
    /// Only lowercase letters and underscores inside braces match, so {Free} and {x1} stay literal.
    /// </summary>
    [GeneratedRegex(@"\{([a-z_]+)\}")]
    private static partial Regex Placeholder();
}
