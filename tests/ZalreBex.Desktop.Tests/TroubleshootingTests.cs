/*
 * Checks how troubleshooting JSON is decoded: check replies become one result per expected check,
 * fix replies become an ok flag and a code, problem search filters and ranks by query words, and
 * raw Windows query output is parsed or rejected. Each test passes literal JSON or in-memory
 * problems to static helpers and compares what comes back, so the tests share no state.
 */
using System.Text.Json;
using ZalreBex.Desktop.Services.Troubleshooting;

namespace ZalreBex.Desktop.Tests;

public class TroubleshootingTests
{
    /// <summary>
    /// Malformed text throws here, so every reply handed to the decoder is at least valid JSON.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void ChecksKeepTheReplyAndSkipEveryExpectedCheckItLacks()
    {
        // The last two entries have a missing or empty id, so they cannot match any expected
        // check.
        var reply = Json("""
            {"type": "troubleshoot", "error": "backend_busy", "checks": [
              {"id": "usb", "status": "fail", "fix": "restart", "data": {"port": 3}},
              {"id": "wifi", "status": "OK", "fix": ""},
              {"status": "ok"},
              {"id": "", "status": "ok"}
            ]}
            """);

        // Results follow the expected ids in the given order; any id the reply lacks is filled in
        // rather than dropped.
        var results = TroubleshootDecoder.Checks(reply, ["usb", "wifi", "trust"]);

        Assert.Equal(new[] { "usb", "wifi", "trust" }, results.Select(result => result.Id));
        // The entry's data object is read back as text, so the number 3 comes out as "3".
        Assert.Equal((CheckStatus.Fail, "restart", "3"), (results[0].Status, results[0].Fix, results[0].Text("port")));
        // "OK" in capitals gives Unknown, so status words must match exactly, and an empty fix
        // string comes back as null.
        Assert.Equal((CheckStatus.Unknown, (string?)null), (results[1].Status, results[1].Fix));
        // "trust" never appears in the reply, so it is skipped with the reply's error as its
        // reason.
        Assert.Equal((CheckStatus.Skipped, "backend_busy"), (results[2].Status, results[2].Text("reason")));
    }

    [Fact]
    public void AReplyWithoutChecksSkipsEverythingAsNoResult()
    {
        // An array has no checks field, so every expected id is skipped with the fixed reason
        // no_result.
        var results = TroubleshootDecoder.Checks(Json("[]"), ["usb"]);
        Assert.Equal((CheckStatus.Skipped, "no_result"), (results.Single().Status, results.Single().Text("reason")));
    }

    [Fact]
    public void IsReplyNeedsTheTypeAndRequest()
    {
        // Both the type and the request id must match; either one alone is not enough.
        Assert.True(TroubleshootDecoder.IsReply(Json("""{"type": "troubleshoot", "request": "r1"}"""), "r1"));
        Assert.False(TroubleshootDecoder.IsReply(Json("""{"type": "troubleshoot", "request": "r2"}"""), "r1"));
        Assert.False(TroubleshootDecoder.IsReply(Json("""{"type": "status", "request": "r1"}"""), "r1"));
    }

    /// <summary>
    /// Only a JSON true counts as ok, not the string "true"; an error overrides ok and comes back
    /// upper-cased as the code, and a JSON null gives NO_RESULT.
    /// </summary>
    [Theory]
    [InlineData("""{"ok": true, "error": "canceled"}""", false, "CANCELED")]
    [InlineData("""{"ok": "true"}""", false, "FAILED")]
    [InlineData("""{"ok": true}""", true, "OK")]
    [InlineData("""{"ok": false, "code": "BLOCKED"}""", false, "BLOCKED")]
    [InlineData("null", false, "NO_RESULT")]
    public void FixResultsNeedAJsonTrueAndNoError(string reply, bool ok, string code)
    {
        var result = TroubleshootDecoder.Fix(Json(reply), "restart");
        Assert.Equal(("restart", ok, code), (result.Id, result.Ok, result.Code));
    }

    /// <summary>
    /// Only the id and keywords vary, so nothing else can affect matching.
    /// </summary>
    private static Problem Problem(string id, params string[] keywords) => new(id, "zz-category", [], [], 0, keywords);

    [Fact]
    public void SearchNeedsEveryWordAndRanksTitleMatchesFirst()
    {
        var problems = new[] { Problem("zz-alpha", "sync"), Problem("zz-sync-beta"), Problem("zz-gamma") };

        // zz-sync-beta matches through its id and ranks ahead of zz-alpha, which matches only
        // through a keyword; zz-gamma matches neither.
        Assert.Equal(new[] { "zz-sync-beta", "zz-alpha" }, TroubleshootSearch.Find("sync", problems).Select(p => p.Id));
        // The comma separates two words that must both match: "sync" through the keyword and
        // "alpha" through the id.
        Assert.Equal(new[] { "zz-alpha" }, TroubleshootSearch.Find("sync, alpha", problems).Select(p => p.Id));
        // A query of only whitespace filters nothing and returns all three.
        Assert.Equal(3, TroubleshootSearch.Find(" \t", problems).Count);
    }

    [Fact]
    public void SearchIgnoresCaseAccentsAndWidth()
    {
        var problems = new[] { Problem("zz-plain", "Café") };
        Assert.Single(TroubleshootSearch.Find("CAFE", problems));
        Assert.Single(TroubleshootSearch.Find("ｃａｆé", problems));
        // "tea" matches nothing, and one unmatched word rejects the problem.
        Assert.Empty(TroubleshootSearch.Find("cafe tea", problems));
    }

    [Fact]
    public void FirewallOutputIsParsed()
    {
        // The string "true" leaves Private disabled, the profile without a name is dropped, and
        // rules may be one object instead of an array.
        var state = WindowsQueries.ParseFirewall("""
            {"profiles": [{"name": "Public", "enabled": true}, {"name": "Private", "enabled": "true"}, {"enabled": true}],
             "rules": {"enabled": true, "allow": true, "profile": "Private, Public"}}
            """)!;

        Assert.Equal(new Dictionary<string, bool> { ["Public"] = true, ["Private"] = false }, state.ProfileEnabled);
        var rule = Assert.Single(state.Rules);
        Assert.Equal((true, true), (rule.Enabled, rule.Allow));
        // The profile list is split at commas, trimmed and lower-cased.
        Assert.Equal(new[] { "private", "public" }, rule.Profiles);
        // A rule without a profile applies to "any".
        Assert.Equal(new[] { "any" }, WindowsQueries.ParseFirewall("""{"rules": [{}]}""")!.Rules.Single().Profiles);
        Assert.Null(WindowsQueries.ParseFirewall("not json"));
    }

    [Fact]
    public void NetworkOutputIsParsed()
    {
        // Null or broken output gives null, blank output an empty list, and a single object a
        // one-item list.
        Assert.Null(WindowsQueries.ParseNetworks(null));
        Assert.Null(WindowsQueries.ParseNetworks("{"));
        Assert.Empty(WindowsQueries.ParseNetworks(" ")!);
        Assert.Equal(new NetworkProfile("Home", "Wi-Fi", "Private"),
            Assert.Single(WindowsQueries.ParseNetworks("""{"name": "Home", "adapter": "Wi-Fi", "category": "Private"}""")!));
        // A non-string category becomes an empty string, and the array item that is not an object
        // is skipped.
        Assert.Equal(new[] { new NetworkProfile("Cafe", "", "") },
            WindowsQueries.ParseNetworks("""[{"name": "Cafe", "category": 1}, 5]"""));
    }
}
