using System.Text.Json;

namespace ZalreBex.Desktop.Views.RemoteDevice;

/// Remote Device status: whether it is enabled and ready, which conditions hold, and which
/// iPhones may connect.
internal sealed record RemoteStatus(
    bool Enabled,
    bool Ready,
    IReadOnlyList<RemoteCheck> Checks,
    IReadOnlyList<RemoteIPhone> Devices)
{
    /// The condition with the given id, or null when the answer lacks it.
    public RemoteCheck? Check(string id) => Checks.FirstOrDefault(check => check.Id == id);

    /// <summary>
    /// A check the answer does not list counts as not met.
    /// </summary>
    public bool IsOk(string id) => Check(id)?.Ok ?? false;

    /// Enabled or with a device.
    public bool IsSetUp => Enabled || Devices.Count > 0;

    /// Lenient by field: a missing or mistyped field reads as empty or false.
    public static RemoteStatus Parse(JsonElement json)
    {
        // A missing field, a non-string value or a null string all read as an empty string.
        static string ReadString(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";

        // Only a JSON true counts; false, a missing field or a value such as "true" or 1 read as
        // false.
        static bool ReadBool(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        // A missing or non-array list reads as empty, so callers never see null.
        var checks = json.TryGetProperty("checks", out var checkList) && checkList.ValueKind == JsonValueKind.Array
            ? checkList.EnumerateArray().Select(check => new RemoteCheck(ReadString(check, "id"), ReadBool(check, "ok"), ReadBool(check, "optional"), ReadString(check, "title"), ReadString(check, "fix"), ReadString(check, "detail"))).ToList()
            : new List<RemoteCheck>();

        var devices = json.TryGetProperty("devices", out var deviceList) && deviceList.ValueKind == JsonValueKind.Array
            ? deviceList.EnumerateArray()
                .Select(device =>
                {
                    var udid = ReadString(device, "udid");
                    var name = ReadString(device, "name");
                    var host = ReadString(device, "host");
                    // A device without a name shows its udid instead; an empty host becomes null
                    // so callers test for absence alone.
                    return new RemoteIPhone(udid, name.Length > 0 ? name : udid, host.Length > 0 ? host : null);
                })
                .ToList()
            : new List<RemoteIPhone>();

        // Both flags fall back to false when absent, so a partial answer reads as disabled and not
        // ready.
        return new RemoteStatus(ReadBool(json, "enabled"), ReadBool(json, "ready"), checks, devices);
    }
}

internal sealed record RemoteCheck(string Id, bool Ok, bool Optional, string Title, string Fix, string Detail);

internal sealed record RemoteIPhone(string Udid, string Name, string? Host);
