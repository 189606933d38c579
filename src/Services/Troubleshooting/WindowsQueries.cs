/*
 * Runs PowerShell scripts in a hidden child process and parses their JSON output into firewall and
 * network-profile records. RunAsync returns standard output only on exit code zero, and null when
 * the process fails to start, times out or exits nonzero. Callers pass that text to ParseFirewall
 * or ParseNetworks, which return null on malformed JSON. Items, Text and Flag read properties
 * tolerantly, turning missing or wrongly typed values into empty lists, null or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// <summary>
/// Read-only PowerShell queries. Scripts are passed as an encoded command and
/// their results are parsed from JSON output.
/// </summary>
internal static class WindowsQueries
{
    public static async Task<string?> RunAsync(
        string script,
        IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // The script is Base64 of UTF-16LE bytes, the form -EncodedCommand expects, so no quoting
        // is needed. The prefix sets console output to UTF-8 to match StandardOutputEncoding.
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(
                "[Console]::OutputEncoding = [Text.Encoding]::UTF8\n" + script)),
        })
        {
            start.ArgumentList.Add(argument);
        }
        // These entries overlay the inherited environment and overwrite variables with the same
        // name.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            start.Environment[key] = value;
        }

        using var process = Process.Start(start);
        if (process is null) return null;
        // A single 30-second budget covers reading both streams and waiting for exit.
        using var timeout = new System.Threading.CancellationTokenSource(
            TimeSpan.FromSeconds(30));
        try
        {
            // Both streams are read to the end before waiting for exit, standard error alongside,
            // so the child cannot block on a full pipe.
            var errors = process.StandardError.ReadToEndAsync(timeout.Token);
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await errors;
            await process.WaitForExitAsync(timeout.Token);
            // A script that fails yields null even if it printed valid JSON before exiting.
            return process.ExitCode == 0 ? output : null;
        }
        catch (OperationCanceledException)
        {
            // On timeout, the whole process tree is killed so that no child outlives the query.
            process.Kill(entireProcessTree: true);
            return null;
        }
    }

    public static FirewallState? ParseFirewall(string output)
    {
        try
        {
            // A null output is parsed as an empty string, which throws JsonException and so yields
            // null.
            using var document = JsonDocument.Parse(output ?? "");
            var root = document.RootElement;
            // Profiles without a string name are dropped, and for duplicate names the first
            // entry's enabled flag wins.
            var profiles = Items(root, "profiles")
                .Where(p => Text(p, "name") is not null)
                .GroupBy(p => Text(p, "name")!)
                .ToDictionary(g => g.Key, g => Flag(g.First(), "enabled"));
            var rules = Items(root, "rules")
                .Select(r => new FirewallRule(
                    Flag(r, "enabled"),
                    Flag(r, "allow"),
                    (Text(r, "profile") ?? "Any")
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(p => p.ToLowerInvariant())
                        .ToList()))
                .ToList();
            return new FirewallState(profiles, rules);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyList<NetworkProfile>? ParseNetworks(string? output)
    {
        // Null output gives null while blank output gives an empty list, so callers can tell a
        // failed query from an empty result.
        if (string.IsNullOrWhiteSpace(output)) return output is null ? null : [];
        try
        {
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            // A lone root object is treated as a one-item list, and items that are not objects are
            // skipped.
            var items = root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().ToList()
                : [root];
            return items
                .Where(i => i.ValueKind == JsonValueKind.Object)
                .Select(i => new NetworkProfile(
                    Text(i, "name") ?? "",
                    Text(i, "adapter") ?? "",
                    Text(i, "category") ?? ""))
                .ToList();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // -- JSON access ------------------------------------------------------

    private static IEnumerable<JsonElement> Items(JsonElement root, string property)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(property, out var value))
        {
            return [];
        }
        // A single object is wrapped as one item, and any other kind of value yields nothing.
        return value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : value.ValueKind == JsonValueKind.Object ? [value] : [];
    }

    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Flag(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;
}
