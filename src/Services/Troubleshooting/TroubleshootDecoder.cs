/*
 * Turns the runner's troubleshoot messages into CheckResult and FixResult values. IsReply picks
 * out the reply to one request, Checks and Check decode per-check answers, and Fix decodes a fix
 * reply. Every field is read through String, which treats a missing or non-string field as null.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalreBex.Desktop.Services.Troubleshooting
{
    public static class TroubleshootDecoder
    {
        /// <summary>
        /// Any unrecognised or null name becomes Unknown, and StatusName maps Unknown back to
        /// "unknown".
        /// </summary>
        public static CheckStatus Status(string? name) => name switch
        {
            "ok" => CheckStatus.Ok,
            "warning" => CheckStatus.Warning,
            "fail" => CheckStatus.Fail,
            "info" => CheckStatus.Info,
            "skipped" => CheckStatus.Skipped,
            _ => CheckStatus.Unknown
        };

        public static string StatusName(CheckStatus status) => status switch
        {
            CheckStatus.Ok => "ok",
            CheckStatus.Warning => "warning",
            CheckStatus.Fail => "fail",
            CheckStatus.Info => "info",
            CheckStatus.Skipped => "skipped",
            _ => "unknown"
        };

        /// <summary>
        /// Both type and request must be string fields with exactly these values, and a non-object
        /// message never counts as a reply.
        /// </summary>
        public static bool IsReply(JsonElement message, string request) =>
            message.ValueKind is JsonValueKind.Object
            && String(message, "type") == "troubleshoot"
            && String(message, "request") == request;

        /// <summary>
        /// A troubleshoot reply is collated: one CheckResult per check id with the decisive status.
        /// An id the reply does not carry is a skip, so every expected check gets an answer.
        /// </summary>
        public static List<CheckResult> Checks(JsonElement message, IEnumerable<string> expected)
        {
            var results = new List<CheckResult>();

            if (message.ValueKind is JsonValueKind.Object
                && message.TryGetProperty("checks", out var checks)
                && checks.ValueKind is JsonValueKind.Array)
            {
                foreach (var item in checks.EnumerateArray())
                {
                    var result = Check(item);
                    // Items that are not objects, or that lack a non-empty id, are dropped instead
                    // of being reported as skips.
                    if (result is not null)
                    {
                        results.Add(result);
                    }
                }
            }

            // A top-level error becomes the reason every missing check is skipped with.
            var reason = message.ValueKind is JsonValueKind.Object
                ? String(message, "error") ?? "no_result"
                : "no_result";

            foreach (var id in expected)
            {
                // Only ids with no decoded item get a skip. An id that appears twice keeps both
                // entries, and an unexpected id is kept as well.
                if (results.All(result => result.Id != id))
                {
                    // With expected ids device_visible and device_trusted and the reply
                    // {"error":"timeout","checks":[]}, both are skipped with the reason timeout.
                    results.Add(CheckResult.Skipped(id, reason));
                }
            }

            return results;
        }

        public static CheckResult? Check(JsonElement check)
        {
            if (check.ValueKind is not JsonValueKind.Object || String(check, "id") is not { Length: > 0 } id)
            {
                return null;
            }

            JsonObject data;
            if (check.TryGetProperty("data", out var raw) && raw.ValueKind is JsonValueKind.Object)
            {
                // Copied so the result does not depend on the parsed document.
                data = JsonNode.Parse(raw.GetRawText()) as JsonObject ?? [];
            }
            else
            {
                data = [];
            }

            // An empty fix string is treated the same as no fix.
            var fix = String(check, "fix") is { Length: > 0 } named ? named : null;
            return new CheckResult(id, Status(String(check, "status")), data, fix);
        }

        public static FixResult Fix(JsonElement message, string fallback)
        {
            if (message.ValueKind is not JsonValueKind.Object)
            {
                return FixResult.Failed(fallback, "NO_RESULT");
            }

            // A string error takes precedence over ok, so "timeout" yields FixResult.Failed with
            // the fallback id and TIMEOUT.
            if (String(message, "error") is { } error)
            {
                return FixResult.Failed(fallback, error.ToUpperInvariant());
            }

            // Only the JSON literal true counts as ok; "true" or 1 reads as false. A missing code
            // becomes "OK" or "FAILED" to match.
            var ok = message.TryGetProperty("ok", out var value) && value.ValueKind is JsonValueKind.True;
            return new FixResult(
                String(message, "fix") ?? fallback,
                ok,
                String(message, "code") ?? (ok ? "OK" : "FAILED"),
                String(message, "message"));
        }

        /// <summary>
        /// Callers check for an object first, because TryGetProperty throws on other element kinds.
        /// A JSON null or a number here returns null.
        /// </summary>
        private static string? String(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
                ? value.GetString()
                : null;
    }
}
