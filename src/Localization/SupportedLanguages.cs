/*
 * Lists the language codes the app ships and maps a requested code or a system culture onto one of
 * them, with English as the final fallback.
 */
namespace ZalreBex.Desktop.Localization;

internal static class SupportedLanguages
{
    public static readonly string[] All =
    [
        "en", "de", "es", "es-419", "fr", "hi", "it", "ja", "pl",
        "pt-BR", "pt-PT", "ru", "vi", "zh-Hans",
    ];

    /// <summary>
    /// Any code not matched here, "en" included, yields "English".
    /// </summary>
    public static string NativeName(string language) => language switch
    {
        "ja" => "日本語",
        "zh-Hans" => "简体中文",
        "de" => "Deutsch",
        "es" => "Español",
        "es-419" => "Español (Latinoamérica)",
        "fr" => "Français",
        "hi" => "हिन्दी",
        "it" => "Italiano",
        "pl" => "Polski",
        "pt-BR" => "Português (Brasil)",
        "pt-PT" => "Português (Portugal)",
        "ru" => "Русский",
        "vi" => "Tiếng Việt",
        _ => "English",
    };

    /// <summary>
    /// An explicit request wins when Match accepts it; otherwise the culture and its parents are
    /// tried in turn until the invariant culture, whose name is empty, ends the walk.
    /// </summary>
    public static string Resolve(string? requested, System.Globalization.CultureInfo fallback)
    {
        if (requested is { Length: > 0 } picked && Match(picked) is { } fromPick)
        {
            return fromPick;
        }
        for (var culture = fallback; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
        {
            if (Match(culture.Name) is { } fromCulture)
            {
                return fromCulture;
            }
        }
        return "en";
    }

    private static string? Match(string name)
    {
        // Case-insensitive exact match returns the canonical spelling, so "PT-br" becomes "pt-BR".
        if (All.FirstOrDefault(language =>
                string.Equals(language, name, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            return exact;
        }
        var parts = name.Split('-');
        var full = name.ToLowerInvariant();
        // Falls back on the primary subtag: Traditional Chinese tags such as "zh-Hant" or "zh-TW"
        // give "en", which also stops the parent walk in Resolve; "es" or "es-ES" give "es" and
        // "es-MX" gives "es-419"; "pt" or "pt-BR" give "pt-BR" and "pt-AO" gives "pt-PT".
        return parts[0].ToLowerInvariant() switch
        {
            "zh" => full.Contains("hant") || full.EndsWith("-tw") || full.EndsWith("-hk") ||
                    full.EndsWith("-mo") ? "en" : "zh-Hans",
            "es" => parts.Length == 1 || full == "es-es" ? "es" : "es-419",
            "pt" => parts.Length == 1 || full == "pt-br" ? "pt-BR" : "pt-PT",
            _ => All.Contains(parts[0].ToLowerInvariant())
                ? parts[0].ToLowerInvariant() : null,
        };
    }
}
