using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// A short in-memory trail of what the troubleshooter just saw and did, so a step copied for
/// the support team carries	what each check returned and what each fix reported instead of
/// being the bare step text. Session-local on purpose: a support thread,
/// not a logging feature. Nothing here may carry a PIN or a secret — entries are built only
/// from CheckResult/FixResult details, which already hold diagnostic state rather than raw
/// credentials. Free-text entries (Note) get a defensive pass for anything that looks like a
/// PIN or a hex token anyway.
/// </summary>
public sealed partial class TroubleshootLog
{
	public static TroubleshootLog Shared { get; } = new();

	private readonly object gate = new();
	private readonly Queue<string> entries = new();
	private readonly Func<DateTimeOffset> clock;

	// Called per line rather than captured once, so a PIN set mid-session is scrubbed
	// out of every line added after it (the panel pre-fills it on re-open, for instance).
	public Func<string?> CurrentPin { get; set; } = () => null;

	public TroubleshootLog(Func<DateTimeOffset>? clock = null)
	{
		// Add converts the clock's value to UTC, so any offset works.
		this.clock = clock ?? (() => DateTimeOffset.UtcNow);
	}

	public int Count { get { lock (gate) return entries.Count; } }

	/// <summary>
	/// A copy taken under the lock, so callers can enumerate it while other threads keep adding.
	/// </summary>
	public IReadOnlyList<string> Entries { get { lock (gate) return [.. entries]; } }

	public void Opened(string problem, string? source) => Add($"opened {problem}{(source is null ? "" : $" ({source})")}");

	public void Check(CheckResult result, bool recheck = false)
	{
		var detail = Details(result.Data);
		Add($"{(recheck ? "re-check" : "check")} {result.Id}: {TroubleshootDecoder.StatusName(result.Status)}{(detail.Length > 0 ? $" ({detail})" : "")}");
	}

	/// <summary>
	/// A success with no message is just "done"; a failure always shows its code.
	/// </summary>
	public void Fix(FixResult result) =>
		Add($"fix {result.Id}: {(result.Ok ? "done" : "failed")}{(result.Ok && string.IsNullOrEmpty(result.Message) ? "" : $" ({result.Code}{(string.IsNullOrEmpty(result.Message) ? "" : ": " + Clip(result.Message!, 160))})")}");

	public void FixCanceled(string fix) => Add($"fix {fix}: canceled");

	public void Step(string step, bool done) => Add($"step \"{step}\": {(done ? "done" : "not done")}");

	public void Checkup(int problems, IEnumerable<string> failures) =>
		Add($"full checkup: {problems} problem{(problems == 1 ? "" : "s")} found{(problems > 0 ? $" ({string.Join(", ", failures)})" : "")}");

	public void Note(string text) => Add(text);

	public void StillNotWorking(string? picked) =>
		Add($"marked \"Still not working\"{(picked is null ? "" : $" ({picked})")}");

	internal static string Details(JsonObject data)
	{
		var parts = new List<string>();
		foreach (var (name, node) in data)
		{
			// Keys that look secret and null values are left out entirely.
			if (Secret(name) || node is null) continue;
			if (node is JsonArray array)
				parts.Add($"{name}={array.Count} item{(array.Count == 1 ? "" : "s")}");
			else if (node is JsonObject obj)
			{
				// The interesting nested bit is almost always the scalars one level down
				// (adapters, zebra_drivers); anything deeper stays out of the line.
				var inner = string.Join(" ", obj.Where(p => !Secret(p.Key) && p.Value is JsonValue)
					.Select(p => $"{p.Key}:{Plain(p.Value!)}"));
				parts.Add($"{name}={Clip(inner, 80)}");
			}
			else
				parts.Add($"{name}={Clip(Plain(node), 80)}");
		}
		return string.Join(", ", parts);
	}

	private static string Plain(JsonNode node) =>
		node is JsonValue v && v.TryGetValue<string>(out var s) ? s : node.ToJsonString();

	private static bool Secret(string key) => SecretKey().IsMatch(key);

	private string Redact(string text)
	{
		var pin = CurrentPin();
		// Only a PIN of four or more characters is masked; a shorter one leaves the text as is.
		if (pin is { Length: >= 4 })
			text = text.Replace(pin, "••••••", StringComparison.Ordinal);
		// Hex scrubbing runs after the PIN pass, on every line, whatever its source.
		return HexToken().Replace(text, "[redacted]");
	}

	private void Add(string text)
	{
		// An unspaced, InvariantCulture UTC yyyy-MM-dd'T'HH:mm:ss'Z' stamp: this lands in a
		// transcript sent around.
		var line = clock().ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)
			+ "  " + Redact(text);
		lock (gate)
		{
			entries.Enqueue(line);
			while (entries.Count > 200) entries.Dequeue(); // bounded, oldest out first
		}
	}

	// Caps a value's length so a long serial or registry path doesn't dominate a line.
	private static string Clip(string s, int limit) => s.Length <= limit ? s : s[..(limit - 1)] + "…";

	/// <summary>The newest <paramref name="lines"/> entries, capped for a support encoding.</summary>
	public string Text(int lines = int.MaxValue)
	{
		var all = Entries;
		if (all.Count == 0) return "";
		// A negative count is treated as zero, which prints only the header, reading "newest 0 of
		// N".
		var printed = all.TakeLast(Math.Max(0, lines)).ToList();
		var header = printed.Count < all.Count ? $"Troubleshooting log (newest {printed.Count} of {all.Count} entries)" : "Troubleshooting log";
		return string.Join("\n", new[] { header }.Concat(printed));
	}

	/// <summary>
	/// Matches whole underscore-delimited segments, case-insensitively: "pin", "auth_token" and
	/// "api_keys" match, "pinned" and "keyboard" don't.
	/// </summary>
	[GeneratedRegex(@"(^|_)(pin|token|secret|password|record|key|auth)s?(_|$)", RegexOptions.IgnoreCase)]
	private static partial Regex SecretKey();

	// A long run of hex characters: a bearer token or similar credential that
	// somehow reached a free-text entry. 32+ chars is well past anything else the log holds.
	[GeneratedRegex(@"[0-9a-fA-F]{32,}")]
	private static partial Regex HexToken();
}
