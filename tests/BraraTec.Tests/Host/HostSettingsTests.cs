/*
 * Checks the settings store using a temporary folder named with a fresh GUID. Because xUnit builds
 * a new instance for each test, each test gets its own folder, and Dispose deletes it. The tests
 * cover a save and load round trip, migrating an older version, falling back to defaults for
 * broken JSON, and writing a profile's values back to the global settings.
 */
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostSettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braratec-host-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Some tests never create the folder, so deleting it without this check would throw.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SettingsRoundTripThroughTheStore()
    {
        string path = Path.Combine(_folder, "settings.json");
        var settings = new AppSettings { Language = "pt-BR", Volume = 0.5f, CdSpeed = BraraTec.Core.CdSpeed.X4 };
        settings.LibraryFolders.Add("/games");

        // The folder does not exist beforehand, so a true result means Save created it.
        Assert.True(AppSettingsStore.Save(settings, path));
        var loaded = AppSettingsStore.Load(path);

        Assert.Equal(("pt-BR", 0.5f, BraraTec.Core.CdSpeed.X4, AppSettings.CurrentVersion), (loaded.Language, loaded.Volume, loaded.CdSpeed, loaded.SettingsVersion));
        Assert.Equal(["/games"], loaded.LibraryFolders);
    }

    [Fact]
    public void MigrateReportsTheOldVersionAndUnreadableFilesGiveDefaults()
    {
        string path = Path.Combine(_folder, "old.json");
        Directory.CreateDirectory(_folder);
        File.WriteAllText(path, """{"SettingsVersion":4,"Language":"de"}""");

        // Migrate returns the old version, 4. The Inspect check then shows the file was rewritten
        // at CurrentVersion, and the Load check shows Language was kept.
        Assert.Equal(4, AppSettingsStore.Migrate(path));
        Assert.Equal((true, true, AppSettings.CurrentVersion), (AppSettingsStore.Inspect(path).Exists, AppSettingsStore.Inspect(path).Valid, AppSettingsStore.Inspect(path).Version));
        Assert.Equal("de", AppSettingsStore.Load(path).Language);

        // For malformed JSON, Inspect reports the file as invalid, and Load returns default
        // settings instead of throwing.
        File.WriteAllText(path, "{broken");
        Assert.False(AppSettingsStore.Inspect(path).Valid);
        Assert.Equal(new AppSettings().Language, AppSettingsStore.Load(path).Language);
    }

    [Fact]
    public void ProfileWithoutAGameIdWritesItsGlobalValuesBack()
    {
        var settings = new AppSettings { HighResolution = false };
        // A profile built from settings alone has no game id. ApplyTo then copies HighResolution
        // and NvramVersion back into the global settings.
        var profile = GameProfile.FromSettings(settings);
        profile.HighResolution = true;
        profile.NvramVersion = 2;

        profile.ApplyTo(settings);

        Assert.Equal((true, 2), (settings.HighResolution, settings.NvramVersion));
    }
}
