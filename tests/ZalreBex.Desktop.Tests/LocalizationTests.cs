/*
 * Pins how the display language is chosen from a requested tag and the current culture, and that a
 * key with no translation comes back as itself.
 */
using System.Globalization;
using ZalreBex.Desktop.Localization;

namespace ZalreBex.Desktop.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Requests match case-insensitively and return the listed casing. Regional tags map to offered
    /// variants, such as zh-CN to zh-Hans and bare pt to pt-BR, before the culture is consulted.
    /// </summary>
    [Theory]
    [InlineData("fr", "de-DE", "fr")]          // a supported request wins over the culture
    [InlineData("PT-br", "de-DE", "pt-BR")]    // exact match, listed casing
    [InlineData("xx", "de-AT", "de")]          // unsupported request: the culture decides
    [InlineData(null, "zh-Hant-TW", "en")]     // Traditional Chinese is not offered
    [InlineData("zh-CN", "de-DE", "zh-Hans")]
    [InlineData("es-MX", "de-DE", "es-419")]
    [InlineData("es-ES", "de-DE", "es")]
    [InlineData("pt-AO", "de-DE", "pt-PT")]
    [InlineData("pt", "de-DE", "pt-BR")]
    [InlineData(null, "sv-SE", "en")]          // unknown everywhere: English
    public void ResolvePicksTheLanguage(string? requested, string culture, string expected) =>
        Assert.Equal(expected, SupportedLanguages.Resolve(requested, CultureInfo.GetCultureInfo(culture)));

    [Fact]
    public void ResolveOfTheInvariantCultureIsEnglish() =>
        Assert.Equal("en", SupportedLanguages.Resolve(null, CultureInfo.InvariantCulture));

    [Fact]
    public void AMissingKeyShowsTheKey()
    {
        const string key = "tests.no.such.key";
        // T, E and F all fall back to the key, and F still fills its placeholders.
        Assert.Equal(key, Localizer.T(key));
        Assert.Equal(key, Localizer.E(key));
        Assert.Equal(key + " 7", Localizer.F(key + " {0}", 7));
        Assert.False(Localizer.Has(key));
    }
}
