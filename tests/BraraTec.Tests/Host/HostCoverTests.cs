/*
 * Runs CoverService against a catalog read through a file URI. The catalog lists one cover whose
 * id is the lowercase hex SHA-256 of its bytes. A library entry is matched to it as a catalog
 * cover that needs downloading, and the download stores exactly those bytes. Cache verification
 * then counts the file as corrupt after it is overwritten, and with fix set restores it.
 */
using System.Security.Cryptography;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostCoverTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braratec-covers-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task CatalogCoverIsMatchedDownloadedAndVerified()
    {
        // Creating server/images and taking its Parent gives the server root, which holds
        // catalog.json.
        var server = Directory.CreateDirectory(Path.Combine(_folder, "server", "images")).Parent!.FullName;
        // The bytes carry RIFF and WEBP markers, and the catalog id is set to their SHA-256.
        byte[] image = [.. "RIFF"u8, 1, 2, 3, 4, .. "WEBP"u8];
        string id = Convert.ToHexStringLower(SHA256.HashData(image));
        File.WriteAllBytes(Path.Combine(server, "images", id + ".webp"), image);
        File.WriteAllText(Path.Combine(server, "catalog.json"),
            $$"""{"schema":1,"covers":[{"id":"{{id}}","file":"{{id}}.webp","name":"Red Racer","game_ids":["0123ABCD"]}]}""");
        using var service = new CoverService(new CoverServiceOptions
        {
            CatalogUri = new Uri(Path.Combine(server, "catalog.json")),
            CacheDirectory = Path.Combine(_folder, "cache"),
        });

        var refresh = await service.RefreshCatalogAsync(force: true);
        Assert.True(refresh.Success, refresh.Error);
        var disc = new GameLibraryEntry("/games/red racer (usa).iso", "ISO", 1, "", "Red Racer (USA)", false, "", "");
        var resolution = Assert.Single(await service.ResolveAllAsync([disc]));
        Assert.Equal(("catalog", id, true), (resolution.CoverSource, resolution.CoverId, resolution.NeedsDownload));

        var download = await service.DownloadMissingAsync([resolution], null);
        Assert.Equal(1, download.Downloaded);
        Assert.Equal(image, File.ReadAllBytes(download.CoverPaths[disc.Path]));

        // Three bytes no longer hash to the cover id. Verifying without fix counts one corrupt
        // file, and the fix run ends with one good file and none corrupt.
        File.WriteAllBytes(download.CoverPaths[disc.Path], [1, 2, 3]);
        Assert.Equal(1, (await service.VerifyCacheAsync(fix: false, null)).Corrupt);
        var repaired = await service.VerifyCacheAsync(fix: true, null);
        Assert.Equal((1, 0), (repaired.Ok, repaired.Corrupt));
    }
}
