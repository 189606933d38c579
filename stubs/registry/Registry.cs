// Stands in for the Windows registry (Microsoft.Win32.Registry), whose .NET type throws on first
// use off Windows. Compiled into the program only there (ZalreBex.Desktop.csproj), so the program's
// own registry calls run unchanged; it has only the members the program calls. Each hive is one
// JSON file, registry/<hive>.json under the local application data folder (on Linux
// $XDG_DATA_HOME), mapping key paths to their values (strings and DWORDs). A read-only file refuses
// every write, as a key the account may not change does (chmod a-w to try it).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Win32;

public enum RegistryValueKind { Unknown = 0, String = 1, DWord = 4 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", "", true);
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", "", false);
}

public sealed class RegistryKey(string hive, string path, bool writable) : IDisposable
{
    private static readonly JsonNodeOptions Keys = new() { PropertyNameCaseInsensitive = true };

    private string Store => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry", hive + ".json");

    private string Sub(string name) => path.Length == 0 ? name : path + "\\" + name;

    private JsonObject Load() =>
        File.Exists(Store) ? JsonNode.Parse(File.ReadAllText(Store), Keys)!.AsObject() : new JsonObject(Keys);

    private void Save(JsonObject keys)
    {
        if (!writable || File.Exists(Store) && File.GetAttributes(Store).HasFlag(FileAttributes.ReadOnly))
            throw new UnauthorizedAccessException($"Access to the registry key '{hive}\\{path}' is denied.");
        Directory.CreateDirectory(Path.GetDirectoryName(Store)!);
        File.WriteAllText(Store, keys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static bool Under(string key, string full) =>
        key.Equals(full, StringComparison.OrdinalIgnoreCase) || key.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase);

    public RegistryKey? OpenSubKey(string name, bool writable = false) =>
        Load().Any(key => Under(key.Key, Sub(name))) ? new RegistryKey(hive, Sub(name), writable) : null;

    public RegistryKey CreateSubKey(string name)
    {
        var keys = Load();
        if (!keys.Any(key => Under(key.Key, Sub(name))))
        {
            keys[Sub(name)] = new JsonObject(Keys);
            Save(keys);
        }
        return new RegistryKey(hive, Sub(name), true);
    }

    public string[] GetSubKeyNames() => Load()
        .Where(key => path.Length == 0 || key.Key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
        .Select(key => key.Key[(path.Length == 0 ? 0 : path.Length + 1)..].Split('\\')[0])
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Numbers come back as int, as a DWORD does.</summary>
    public object? GetValue(string name) => (Load()[path] as JsonObject)?[name] is JsonValue value
        ? value.GetValueKind() == JsonValueKind.Number ? value.GetValue<int>() : value.GetValue<string>()
        : null;

    public void SetValue(string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
    {
        var keys = Load();
        if (keys[path] is not JsonObject values) keys[path] = values = new JsonObject(Keys);
        values[name] = value is int number ? JsonValue.Create(number) : JsonValue.Create(value.ToString());
        Save(keys);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var keys = Load();
        if (!(keys[path] as JsonObject ?? new JsonObject()).Remove(name))
        {
            if (throwOnMissingValue) throw new ArgumentException($"No value named {name}.");
            return;
        }
        Save(keys);
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var keys = Load();
        var gone = keys.Where(key => Under(key.Key, Sub(name))).Select(key => key.Key).ToList();
        if (gone.Count == 0)
        {
            if (throwOnMissingSubKey) throw new ArgumentException($"No subkey named {name}.");
            return;
        }
        foreach (var key in gone) keys.Remove(key);
        Save(keys);
    }

    public void Dispose() { }
}
