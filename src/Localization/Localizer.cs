/*
 * Loads UI strings from embedded JSON resources and looks them up by key. The static constructor
 * runs once: it loads English, then picks a language from the ZALREBEX_LANGUAGE environment
 * variable, otherwise the saved display language unless it is "system", otherwise the current UI
 * culture through SupportedLanguages.Resolve. It then loads that language's set, reusing the
 * English dictionary when the result is "en".
 */
using System.Text.Json;
using ZalreBex.Desktop.Services;

namespace ZalreBex.Desktop.Localization;

internal static class Localizer
{
    private static readonly Dictionary<string, string> English;
    private static readonly Dictionary<string, string> Current;
    public static string Language { get; }

    static Localizer()
    {
        English = Load("en");
        var requested = Environment.GetEnvironmentVariable("ZALREBEX_LANGUAGE")
            is { Length: > 0 } overridden
                ? overridden
                : AppSettings.Shared.DisplayLanguage is { } saved and not "system"
                    ? saved
                    : null;
        Language = SupportedLanguages.Resolve(
            requested, System.Globalization.CultureInfo.CurrentUICulture);
        Current = Language == "en" ? English : Load(Language);
    }

    /// <summary>
    /// The current language is tried first, then English; a key found in neither comes back
    /// unchanged, so a missing entry shows the raw key instead of throwing.
    /// </summary>
    public static string T(string key) =>
        Current.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key;

    public static string E(string key) =>
        English.TryGetValue(key, out var text) ? text : key;

    public static bool Has(string key) => English.ContainsKey(key) || Current.ContainsKey(key);

    /// <summary>
    /// The template comes from T, so placeholders still format against the English text or the bare
    /// key when no translation exists.
    /// </summary>
    public static string F(string key, params object[] arguments) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, T(key), arguments);

    /// <summary>
    /// Merges every manifest resource under Strings/{language}/, treating backslashes as slashes;
    /// the trailing slash keeps "es" from also picking up "es-419" files. A key repeated across
    /// files keeps the last value read, and non-string JSON values are ignored.
    /// </summary>
    private static Dictionary<string, string> Load(string language)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        var assembly = typeof(Localizer).Assembly;
        var prefix = $"Strings/{language}/";
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream is null)
            {
                continue;
            }
            using var document = JsonDocument.Parse(stream);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    strings[property.Name] = property.Value.GetString()!;
                }
            }
        }
        return strings;
    }
}
