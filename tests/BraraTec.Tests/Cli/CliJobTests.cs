/*
 * Runs the remaining command-line jobs through Program.Main using the Cli and Json helpers
 * imported from CliTests. Each test builds its inputs in a temporary folder owned by the test
 * instance, then checks the exit code, the --json reply or the files written. The constructor
 * writes a test ROM into a bios subfolder before each test, and Dispose removes the discs and the
 * folder afterwards. Sharing the CliTests collection stops xUnit from running these tests in
 * parallel with the other console-redirecting tests, because Console.Out is a single process-wide
 * writer. Files put into the shared data and profiles directories are deleted in finally blocks.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BraraTec.Core;
using BraraTec.Tests.Gui;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Cli;

using static CliTests;

/// <summary>The command-line jobs that CliTests leaves out, run through <c>Program.Main</c> on a test ROM and test discs.</summary>
[Collection(nameof(CliTests))]
public sealed class CliJobTests : IDisposable
{
    /// <summary>
    /// Disc images built on demand by the tests. They live in their own folder, which Dispose
    /// removes separately from _folder.
    /// </summary>
    private readonly TestDiscs _discs = new();
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh uniquely named folder
    /// and no files leak between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("braratec-clijob-").FullName;
    /// <summary>
    /// Both are set in the constructor. _rom sits inside _biosFolder, so folder-scanning jobs such
    /// as doctor and bios list find exactly one ROM.
    /// </summary>
    private readonly string _biosFolder, _rom;

    public CliJobTests()
    {
        // Runs before any path below is created and before any test reads PortablePaths.
        MainWindowTests.UseTemporaryDataDirectory();
        _biosFolder = Directory.CreateDirectory(PathOf("bios")).FullName;
        _rom = Path.Combine(_biosFolder, "bios.rom");
        // The ROM is rewritten for every test, so a job that alters it cannot affect later tests.
        File.WriteAllBytes(_rom, TestRom.Build(TestRom.RedFrame));
    }

    public void Dispose()
    {
        // The discs go first; _folder is then deleted recursively along with the bios subfolder
        // and any outputs.
        _discs.Dispose();
        Directory.Delete(_folder, true);
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    [Fact]
    public void TraceStopsAtTheStopPcAndWritesTheRing()
    {
        string trace = PathOf("trace.txt");
        // A ring of 3 keeps only the last three addresses executed before the stop at 0x14.
        Assert.Equal(0, Cli("trace", "--bios", _rom, "--stop-pc", "0x14", "--ring", "3", "--out", trace).Code);
        string[] lines = File.ReadAllLines(trace);
        // The first line is a header, so the addresses are taken from the end of the file.
        Assert.StartsWith("# stopped at", lines[0]);
        // The three kept entries are consecutive 4-byte instructions: 0x0c, 0x10, then the stop
        // address 0x14. Only the first eight characters of each line, the hex address, are
        // compared.
        Assert.Equal(["0000000c", "00000010", "00000014"], lines[^3..].Select(line => line[..8]));
    }

    [Fact]
    public void DoctorAndFfmpegStatusReportWhatTheyFind()
    {
        var doctor = Json("doctor", "--folder", _biosFolder, "--json");
        Assert.NotEmpty(doctor.GetProperty("checks").EnumerateArray());
        // doctor must report the ROM it found in the bios folder as its preferred path.
        Assert.Equal(_rom, doctor.GetProperty("bios").GetProperty("preferredPath").GetString());

        string ffmpeg = Path.Combine(PortablePaths.DataDirectory, "ffmpeg", "ffmpeg");
        Directory.CreateDirectory(Path.GetDirectoryName(ffmpeg)!);
        // A shell script that prints a version line; status is expected to pull "6.1-test" out of
        // it. Together with SetUnixFileMode, this needs a Unix host.
        File.WriteAllText(ffmpeg, "#!/bin/sh\necho ffmpeg version 6.1-test\n");
        File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var status = Json("ffmpeg", "status", "--json");
            Assert.Equal((ffmpeg, "6.1-test"), (status.GetProperty("path").GetString(), status.GetProperty("version").GetString()));
        }
        finally
        {
            // The script is removed even if the assertions fail, so later runs of status find
            // nothing.
            File.Delete(ffmpeg);
        }
        // With the script gone, status has nothing to report and exits with code 1.
        Assert.Equal(1, Cli("ffmpeg", "status", "--json").Code);
    }

    [Fact]
    public void DiscTracksPlaylistAndAudioReadTheCue()
    {
        string cue = _discs.BuildCue(), wav = PathOf("track2.wav"), m3u = PathOf("set.m3u");

        var tracks = Json("disc", "tracks", cue, "--json").GetProperty("tracks").EnumerateArray().ToArray();
        // The test cue has one data track followed by one audio track. The audio track's frame
        // count must equal the sectors TestDiscs wrote for it.
        Assert.Equal(["data", "audio"], tracks.Select(track => track.GetProperty("type").GetString()));
        Assert.Equal(TestDiscs.AudioSectors, tracks[1].GetProperty("frames").GetInt32());

        // The #EXTINF title applies to the cue entry that follows it. other.iso is relative and is
        // never created.
        File.WriteAllText(m3u, $"#EXTM3U\n#EXTINF:-1,Disc One\n{cue}\nother.iso\n");
        var playlist = Json("disc", "playlist", m3u, "--json");
        // Header and #EXTINF lines are not entries, so only the two paths are counted.
        Assert.Equal(2, playlist.GetProperty("count").GetInt32());
        Assert.Equal("Disc One", playlist.GetProperty("entries")[0].GetProperty("title").GetString());
        // The relative entry is resolved against the playlist's own folder, not the working
        // directory.
        Assert.Equal(PathOf("other.iso"), playlist.GetProperty("entries")[1].GetProperty("path").GetString());

        var audio = Json("disc", "audio", cue, "--out", wav, "--json");
        Assert.Equal(2, audio.GetProperty("track").GetInt32());
        // Skipping the 44-byte WAV header leaves the PCM data, which must equal the audio written
        // to the disc byte for byte.
        Assert.Equal(_discs.Audio, File.ReadAllBytes(wav)[44..]);
    }

    [Fact]
    public void DiscDumpAndConvertKeepTheData()
    {
        string iso = _discs.Build("iso"), dump = PathOf("dump.bin"), cue = PathOf("copy.cue");
        Assert.Equal(0, Cli("disc", "dump", iso, "--sector", "3", "--count", "2", "--out", dump).Code);
        // With 2048-byte sectors, sector 3 and a count of 2 cover bytes 6144 to 10240 of the
        // cooked image.
        Assert.Equal(_discs.Cooked[(3 * 2048)..(5 * 2048)], File.ReadAllBytes(dump));

        var convert = Json("disc", "convert", iso, "--out", cue, "--json");
        Assert.True(convert.GetProperty("ok").GetBoolean());
        // Running info on the converted cue must give the same game ID as the source hash reported
        // by convert, so conversion kept the data intact.
        Assert.Equal(convert.GetProperty("sourceHash").GetString(), Json("info", cue, "--json").GetProperty("gameId").GetString());
    }

    [Fact]
    public void FsExtractWritesEveryFile()
    {
        string output = PathOf("files");
        var extract = Json("fs", "extract", _discs.Build("iso"), "--out", output, "--json");
        // The test ISO holds exactly two files, LaunchMe at the root and sub/a.bin, and the
        // subfolder is recreated on disk.
        Assert.Equal(2, extract.GetProperty("extracted").GetInt32());
        Assert.Equal(_discs.LaunchMe, File.ReadAllBytes(Path.Combine(output, "LaunchMe")));
        Assert.Equal(Enumerable.Repeat((byte)0xAB, 100), File.ReadAllBytes(Path.Combine(output, "sub", "a.bin")));
    }

    [Fact]
    public void GameDbScanFindsTheUnknownDiscAndMergeAddsIt()
    {
        _discs.Build("iso");
        string scanned = PathOf("scan.xml"), merged = PathOf("merged.xml");
        var scan = Json("gamedb", "scan", _discs.Folder, "--out", scanned, "--json");
        // The test disc is not in the game database, so the scan finds one missing disc and writes
        // one record for it.
        Assert.Equal((1, 1), (scan.GetProperty("missing").GetInt32(), scan.GetProperty("written").GetInt32()));

        var merge = Json("gamedb", "merge", scanned, "--out", merged, "--json");
        Assert.Equal(1, merge.GetProperty("added").GetInt32());
        // The merged file contains every existing database record plus the one scanned record.
        Assert.Equal(merge.GetProperty("databaseRecords").GetInt32() + 1, merge.GetProperty("written").GetInt32());
    }

    [Fact]
    public void LibraryVerifyMatchesTheDiscAgainstTheDat()
    {
        _discs.Build("iso");
        string dat = PathOf("set.dat");
        // The DAT describes the cooked image by size and an upper-case hex MD5. The rom name
        // matches the ISO file that TestDiscs builds.
        File.WriteAllText(dat, $"<datafile><game name=\"Test Game\"><rom name=\"game.iso\" size=\"{_discs.Cooked.Length}\" md5=\"{Convert.ToHexString(MD5.HashData(_discs.Cooked))}\"/></game></datafile>");
        // The health cache is kept inside the test folder so nothing persists between runs.
        var verify = Json("library", "verify", "--folder", _discs.Folder, "--dat", dat, "--cache", PathOf("health.json"), "--json");
        Assert.Equal(1, verify.GetProperty("verified").GetInt32());
        Assert.Equal("Test Game", verify.GetProperty("entries")[0].GetProperty("gameName").GetString());
    }

    [Fact]
    public void BiosListAndSelectFindTheRom()
    {
        var list = Json("bios", "list", _biosFolder, "--json");
        // The constructor put exactly one ROM in the bios folder.
        Assert.Equal(1, list.GetProperty("primaryCount").GetInt32());

        // select is given a disc as well as the folder, and must pick the same ROM as primary.
        var select = Json("bios", "select", _discs.Build("iso"), "--folder", _biosFolder, "--json");
        Assert.Equal(_rom, select.GetProperty("primary").GetProperty("path").GetString());
    }

    [Fact]
    public void SettingsValidateProfilesAndOptions()
    {
        string good = PathOf("settings.json"), bad = PathOf("bad.json");
        File.WriteAllText(good, "{\"SettingsVersion\": 11}");
        File.WriteAllText(bad, "{ not json");
        Assert.Equal(11, Json("settings", "validate", good, "--json").GetProperty("version").GetInt32());
        // Unparseable JSON makes validate exit with code 1 even with --json.
        Assert.Equal(1, Cli("settings", "validate", bad, "--json").Code);

        // Profiles are read from the shared profiles directory, so the test adds its own profile
        // and deletes it in the finally block.
        string profile = Path.Combine(PortablePaths.ProfilesDirectory, "clijob");
        Directory.CreateDirectory(profile);
        File.Copy(good, Path.Combine(profile, "settings.json"), true);
        try
        {
            var profiles = Json("settings", "profiles", "--json").GetProperty("profiles").EnumerateArray();
            Assert.Contains(profiles, entry => entry.GetProperty("name").GetString() == "clijob" && entry.GetProperty("version").GetInt32() == 11);
        }
        finally
        {
            Directory.Delete(profile, true);
        }

        var options = Json("settings", "options", "--json").GetProperty("options").EnumerateArray();
        // Each listed option pairs a settings key with its command-line flag, for example cpuClock
        // with --cpu-clock.
        Assert.Contains(options, option => option.GetProperty("key").GetString() == "cpuClock" && option.GetProperty("cli").GetString() == "--cpu-clock");
    }

    [Fact]
    public void NvramImportThenExportGivesTheSameImage()
    {
        string input = PathOf("in.nvram"), output = PathOf("out.nvram"), store = PathOf("nvram");
        // 32 KiB of bytes equal to i*5 mod 256 (i=52 gives 260, stored as 4). The changing pattern
        // would expose a shifted, truncated or reordered round trip.
        byte[] image = Enumerable.Range(0, 32768).Select(i => (byte)(i * 5)).ToArray();
        File.WriteAllBytes(input, image);
        Assert.Equal(0, Cli("nvram", "import", "--in", input, "--dir", store, "--json").Code);
        Assert.Equal(0, Cli("nvram", "export", "--out", output, "--dir", store, "--json").Code);
        Assert.Equal(image, File.ReadAllBytes(output));
    }

    [Fact]
    public void DiagnosticsBundleHoldsTheSettingsAndNotes()
    {
        string settings = PathOf("settings.json"), bundle = PathOf("bundle.zip");
        File.WriteAllText(settings, "{\"SettingsVersion\": 11}");
        var result = Json("diagnostics", "bundle", "--out", bundle, "--settings", settings, "--notes", "black screen", "--json");
        // The bundle's reported entries must include the settings file passed with --settings.
        Assert.Contains("settings.json", result.GetProperty("entries").EnumerateArray().Select(entry => entry.GetString()));

        using var zip = ZipFile.OpenRead(bundle);
        using var manifest = new StreamReader(zip.GetEntry("manifest.json")!.Open());
        // The --notes text is expected in the zip's manifest.json.
        Assert.Contains("black screen", manifest.ReadToEnd());
    }

    [Fact]
    public void UpdateReadsTheCachedCheckInTheDataFolder()
    {
        string cache = Path.Combine(PortablePaths.DataDirectory, "update-check.json");
        // CheckedAtUtc is the current time in round-trip "O" format, and both URLs point to
        // loopback. update must therefore read this cached result and report 9.0.0 as available,
        // and the test asserts fromCache.
        File.WriteAllText(cache, $"{{\"CheckedAtUtc\":\"{DateTimeOffset.UtcNow:O}\",\"LatestVersion\":\"9.0.0\",\"ReleaseName\":\"9.0.0\",\"ReleasePageUrl\":\"http://127.0.0.1/r\",\"DownloadUrl\":\"http://127.0.0.1/d\"}}");
        try
        {
            var update = Json("update", "--json");
            Assert.Equal(("9.0.0", true, true), (update.GetProperty("latestVersion").GetString(), update.GetProperty("updateAvailable").GetBoolean(), update.GetProperty("fromCache").GetBoolean()));
        }
        finally
        {
            // The cache sits in the shared data directory, so it is removed even if the assertion
            // fails.
            File.Delete(cache);
        }
    }

    [Fact]
    public void VersionAndHelpPrintTheirText()
    {
        var (code, version) = Cli("--version");
        // Only the first line is compared, and TrimEnd drops a trailing carriage return when
        // output uses CRLF line endings.
        Assert.Equal((0, "5DO 1.21.3 (BraraTec)"), (code, version.Split('\n')[0].TrimEnd()));
        (code, string help) = Cli("help");
        Assert.Equal(0, code);
        // The help text lists each command indented by two spaces.
        Assert.Contains("  run [disc]", help);
    }
}
