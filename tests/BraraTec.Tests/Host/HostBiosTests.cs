/*
 * Checks BiosResolver's choice between two images in a BIOS folder. With AutoBios on, a disc named
 * with "(USA)" resolves to the image whose file name says usa, with source "auto". After a
 * per-game override is set for the game id, the same call returns the other image with source
 * "override". The folder is a GUID-named temp directory removed in Dispose.
 */
using System.Security.Cryptography;
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Host;

public sealed class HostBiosTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braratec-bios-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void AutoSelectionFollowsTheDiscAndAPerGameOverrideWins()
    {
        Directory.CreateDirectory(_folder);
        string usa = Path.Combine(_folder, "fz10 usa.bin");
        string europe = Path.Combine(_folder, "fz10e europe.bin");
        File.WriteAllBytes(usa, TestRom.Build(TestRom.RedFrame));
        File.WriteAllBytes(europe, TestRom.Build(0xE1A00000));
        var settings = new AppSettings { BiosFolder = _folder, AutoBios = true, AllowUnsignedDiscs = true };

        var auto = BiosResolver.Resolve(settings, "0123ABCD", null, "Game (USA).iso");
        Assert.Equal((usa, "auto"), (auto.PrimaryPath, auto.Source));

        // The override maps the game id to the uppercase hex MD5 of the chosen image's bytes, as
        // Convert.ToHexString produces.
        settings.SetBiosOverride("0123ABCD", Convert.ToHexString(MD5.HashData(File.ReadAllBytes(europe))));
        var overridden = BiosResolver.Resolve(settings, "0123ABCD", null, "Game (USA).iso");
        Assert.Equal((europe, "override"), (overridden.PrimaryPath, overridden.Source));
    }
}
