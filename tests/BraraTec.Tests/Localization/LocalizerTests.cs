/*
 * Checks that Localizer picks a catalog by locale, with fallback, and fills catalog patterns with
 * arguments. The current locale is static state, so the second test selects English before
 * formatting.
 */
using BraraTec.Localization;
using Xunit;

namespace BraraTec.Tests.Localization;

public class LocalizerTests
{
    [Fact]
    public void RequestedLocaleFallsBackToLanguageThenEnglish()
    {
        Assert.True(Localizer.TryUse("en_GB"));
        Assert.Equal("en", Localizer.Locale);

        // There is no German catalog, so TryUse reports false, while Use still switches to
        // English.
        Assert.False(Localizer.TryUse("de-AT"));
        Assert.Equal("en", Localizer.Use("de-AT").Locale);
        Assert.Contains(Localizer.Available, catalog => catalog.Locale == "en" && catalog.DisplayName == "English");
    }

    [Fact]
    public void FormatsCatalogPatternsAndPassesMissingKeysThrough()
    {
        Localizer.Use("en");
        var firstError = Localizer.Format("settings.accurate.biosScan.firstError", "bad.bin");
        Assert.Equal(
            "Found 1 primary and 0 secondary BIOS images; 2 errors. First error: bad.bin",
            Localizer.Format("settings.accurate.biosScan.summary", 1, 0, 2, firstError));
        Assert.Equal("Unknown command: frob", Localizer.Format("cli.unknown_command", "frob"));
        Assert.Equal("no.such.key", Localizer.Translate("no.such.key"));
    }
}
