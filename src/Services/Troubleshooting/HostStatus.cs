/*
 * Turns one parsed status.json object into an immutable snapshot. From first checks that the root
 * is an object, then fills each property through four small readers: Array, Text, Int and Bool.
 * These return null, false or an empty sequence when a field is absent or holds another JSON kind.
 * Array items that are not objects are skipped before they become addresses or HostSession
 * records, so the lists hold only entries shaped as objects.
 */
using System.Text.Json;

namespace ZalreBex.Desktop.Services.Troubleshooting;

/// The Host's live state, decoded from status.json. Only the fields the
/// Companion renders are read, and every read tolerates a missing or
/// mistyped value.
public sealed class HostStatus
{
    /// <summary>
    /// Null both when the field is absent and when the number is zero or negative, so a port of 0
    /// reads as no port.
    /// </summary>
    public int? Port { get; private init; }
    public string? DiscoveryError { get; private init; }
    public string? Version { get; private init; }
    public bool PreventSleep { get; private init; }
    public bool RemoteEnabled { get; private init; }
    public int PinFailures { get; private init; }
    public int PinLockoutSeconds { get; private init; }
    public IReadOnlyList<(string Address, string Kind)> Addresses { get; private init; } = [];
    public IReadOnlyList<HostSession> Sessions { get; private init; } = [];

    /// The snapshot object out of a status.json line, or null when it carries
    /// none.
    public static HostStatus? From(JsonElement? root)
    {
        if (root is not { ValueKind: JsonValueKind.Object } r)
            return null;
        // Address entries with a missing or empty address are dropped, and a missing kind becomes
        // "other". Sessions are only given defaults, never dropped, so a session may carry an
        // empty Id.
        return new HostStatus
        {
            Port = Int(r, "port") is > 0 and var p ? p : null,
            DiscoveryError = Text(r, "discovery_error"),
            Version = Text(r, "version"),
            PreventSleep = Bool(r, "prevent_sleep"),
            RemoteEnabled = Bool(r, "remote_enabled"),
            PinFailures = Int(r, "pin_failures") ?? 0,
            PinLockoutSeconds = Int(r, "pin_lockout_seconds") ?? 0,
            Addresses = Array(r, "addresses")
                .Select(item => (Text(item, "address") ?? "", Text(item, "kind") ?? "other"))
                .Where(item => item.Item1.Length > 0)
                .ToList(),
            Sessions = Array(r, "sessions")
                .Select(item => new HostSession(
                    Text(item, "id") ?? "",
                    Text(item, "name") ?? "iPhone",
                    Text(item, "state") ?? "unknown",
                    Bool(item, "online"),
                    Int(item, "restarts") ?? 0))
                .ToList(),
        };
    }

    private static IEnumerable<JsonElement> Array(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object)
            : [];

    private static string? Text(JsonElement r, string name) =>
        r.ValueKind == JsonValueKind.Object
        && r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// TryGetInt32 fails on fractions and on values outside the int range, so 3.5 or 3000000000
    /// give null, just like a missing field.
    /// </summary>
    private static int? Int(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// Only a JSON true counts, so the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

/// One paired iPhone session, as the Host's status.json lists it.
public sealed record HostSession(string Id, string Name, string State, bool Online, int Restarts);
