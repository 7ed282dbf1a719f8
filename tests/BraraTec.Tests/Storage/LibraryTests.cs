/*
 * Storage tests that use a temporary folder from TestDiscs, disposed after each test. One test
 * checks that a BIOS is picked from its file name against the disc name. The other checks that the
 * disc scanner counts a cue and its bin as one disc and that the name parser strips tags.
 */
using BraraTec.Storage;
using Xunit;

namespace BraraTec.Tests.Storage;

public sealed class LibraryTests : IDisposable
{
    private readonly TestDiscs _discs = new();

    public void Dispose() => _discs.Dispose();

    [Fact]
    public void BiosSelectionPicksAHandMadeRom()
    {
        string folder = Path.Combine(_discs.Folder, "bios");
        Directory.CreateDirectory(folder);
        string rom = Path.Combine(folder, "fz10 usa.bin");
        File.WriteAllBytes(rom, TestRom.Build(TestRom.RedFrame));
        // Two ROMs with region names. A disc named (USA) must pick the usa file.
        File.WriteAllBytes(Path.Combine(folder, "fz10e europe.bin"), TestRom.Build(0xE1A00000));

        var selection = BiosLibrary.Scan(folder).SelectForGame(null, new BiosSelectionOptions(DiscName: "Game (USA).iso", AllowUnsignedDiscs: true));

        Assert.True(selection.HasBios);
        Assert.Equal(rom, selection.Primary!.Path);
        var image = BiosImage.Load(rom, allowUnsignedDiscs: true);
        // A hand-made ROM loads unpatched with zero RSA patch sites, and its MD5 matches the
        // selected entry.
        Assert.Equal((selection.Primary.Md5, false, 0), (image.Md5, image.RsaPatched, image.RsaPatchSites));
    }

    [Fact]
    public void ScannerCountsACueAndItsBinAsOneDiscAndNamesDropTheVerifiedTag()
    {
        _discs.BuildCue();
        _discs.Build("iso");

        var discs = GameDatabaseScanner.FindDiscs(_discs.Folder);

        // The bin written by BuildCue is not listed separately, and the names come back in this
        // order.
        Assert.Equal(["game.cue", "game.iso"], discs.Select(Path.GetFileName));
        // The (!) verified tag and the (USA) region are dropped from the display name.
        Assert.Equal("Test Game", GameDatabaseNameParser.Describe("Test Game (USA) (!).iso", "0123456789ABCDEF0123456789ABCDEF").Name);
        var rental = GameDatabaseNameParser.Describe("Test Game (1994)(Vectordean)(Rev 1)(Rental).iso", "0123456789ABCDEF");
        Assert.Equal(("Vectordean", "Rev 1"), (rental.Publisher, rental.Revision));
        var result = GameDatabaseScanner.Scan(discs, GameDatabase.Default);
        // One database entry for each disc found: the cue and the iso.
        Assert.Equal(2, result.Entries.Count);
    }
}
