using System.Text.Json;
using System.Text.Json.Serialization;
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

    private sealed record Probe(
        [property: JsonConverter(typeof(HexUintConverter))] uint? Pc,
        [property: JsonConverter(typeof(HexUintConverter))] uint? Lr);

    [Fact]
    public void HexUintConverterWritesAndReadsHexStrings()
    {
        var json = JsonSerializer.Serialize(new Probe(0x0003_40A0, null));
        Assert.Equal("{\"Pc\":\"0x000340A0\",\"Lr\":null}", json);
        Assert.Equal(new Probe(0x0003_40A0, null), JsonSerializer.Deserialize<Probe>(json));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Probe>("{\"Pc\":\"0xZZ\"}"));
    }
}
