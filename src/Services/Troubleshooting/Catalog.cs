/*
 * Plain records for diagnostic checks and fixes: a check's status with its JSON data and an
 * optional fix id, a fix's outcome code, and category, problem and fix descriptions.
 */
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services.Troubleshooting;

public sealed record CheckResult(string Id, CheckStatus Status, JsonObject Data, string? Fix)
{
    /// <summary>
    /// Only Fail and Warning count; every other status, Skipped included, needs no attention.
    /// </summary>
    public bool NeedsAttention => Status == CheckStatus.Fail || Status == CheckStatus.Warning;

    /// <summary>
    /// String values come back unquoted, other nodes as JSON text (a number 5 gives "5"), and a
    /// missing key or JSON null gives null.
    /// </summary>
    public string? Text(string key) =>
        Data.TryGetPropertyValue(key, out var node) && node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?.ToJsonString();

    public static CheckResult Skipped(string id, string reason) =>
        new(id, CheckStatus.Skipped, new JsonObject { ["reason"] = reason }, null);
}

public sealed record FixResult(string Id, bool Ok, string Code, string? Message = null)
{
    public static FixResult Failed(string id, string code, string? message = null) => new(id, false, code, message);
    /// <summary>
    /// A success always carries the code "OK".
    /// </summary>
    public static FixResult Succeeded(string id, string? message = null) => new(id, true, "OK", message);
}

public sealed record Category(string Id, string Glyph) { }

public sealed record Problem(
    string Id, string Category,
    string[] Checks, string[] Fixes, int StepCount,
    string[] Keywords);

public sealed record FixInfo(
    string Id, Runner Runner,
    bool Confirm = false, bool Elevates = false, bool OpensElsewhere = false)
{
    /// <summary>
    /// True only when none of the three flags is set.
    /// </summary>
    public bool Safe => !Confirm && !Elevates && !OpensElsewhere;
}
