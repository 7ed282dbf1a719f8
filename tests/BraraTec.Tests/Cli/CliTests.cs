/*
 * Runs the command-line program through Program.Main, one test per job, on inputs the tests build
 * in a fresh temporary folder. Cli swaps Console.Out and Console.Error for string writers under a
 * static lock, runs Main, and restores the real writers. Json builds on it by requiring exit code
 * 0 and parsing stdout as a single JSON document. CliJobTests imports both helpers with using
 * static. Some tests serve catalogs or records from a local HTTP server, so download and lookup
 * jobs never leave the machine.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using BraraTec.Cli;
using BraraTec.Storage;
using BraraTec.Tests.Diagnostics;
using BraraTec.Tests.Storage;
using Xunit;

namespace BraraTec.Tests.Cli;

/// <summary>
/// Runs the command-line program through <c>Program.Main</c> as a user would, on a ROM, disc, WAV
/// and state that the tests make, and reads the <c>--json</c> output or the files written.
/// </summary>
[Collection(nameof(CliTests))]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Console.Out and Console.Error belong to the whole process. The lock keeps two Cli calls from
    /// swapping and restoring them at the same time.
    /// </summary>
    private static readonly Lock ConsoleGate = new();
    /// <summary>
    /// A GUID in the name keeps each test instance's folder apart from every other instance.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "braratec-cli-" + Guid.NewGuid().ToString("N"));
    private readonly string _rom;

    public CliTests()
    {
        // Created before the ROM is written into it.
        Directory.CreateDirectory(_folder);
        // Settings and logs go to a temp folder (CI sets one for the whole run); with no endpoints
        // set and --json or redirected output, no update check or launch record leaves the machine.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARATEC_DATA_DIR")))
            Environment.SetEnvironmentVariable("BRARATEC_DATA_DIR", Directory.CreateTempSubdirectory("brara-cli-").FullName);
        _rom = Path.Combine(_folder, "bios.rom");
        // Written fresh for each instance, so every test starts from the same ROM.
        File.WriteAllBytes(_rom, TestRom.Build(TestRom.RedFrame));
    }

    /// <summary>
    /// Deletes the folder and everything the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Returns Main's exit code and everything it wrote to stdout. stderr goes to a writer that is
    /// thrown away. The finally block restores the real writers even when Main throws.
    /// </summary>
    internal static (int Code, string Out) Cli(params string[] args)
    {
        lock (ConsoleGate)
        {
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(new StringWriter());
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
        }
    }

    /// <summary>
    /// Fails the test with the command's output as the message whenever the exit code is not 0.
    /// JsonDocument.Parse rejects trailing content, so the command must print exactly one JSON
    /// document.
    /// </summary>
    internal static JsonElement Json(params string[] args)
    {
        var (code, output) = Cli(args);
        Assert.True(code == 0, output);
        return JsonDocument.Parse(output).RootElement;
    }

    private string PathOf(string name) => Path.Combine(_folder, name);

    [Fact]
    public void RunWritesFrameAndStateThatStateInspectReads()
    {
        string png = PathOf("frame.png"), state = PathOf("run.state");
        var run = Json("run", "--bios", _rom, "--frames", "3", "--frame-out", png, "--state-out", state, "--json");
        Assert.True(run.GetProperty("ok").GetBoolean());
        Assert.Equal(3, run.GetProperty("frames").GetInt64());
        // The test ROM's source frame is 320 pixels wide.
        Assert.Equal(320, run.GetProperty("sourceWidth").GetInt32());

        byte[] image = File.ReadAllBytes(png);
        // The first four bytes of the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], image[..4]);
        // The IHDR width follows the 8-byte signature, the 4-byte chunk length and the 4-byte
        // chunk type, so it is a big-endian int at offset 16.
        Assert.Equal(320, BinaryPrimitives.ReadInt32BigEndian(image.AsSpan(16)));

        var info = Json("state", "inspect", state, "--json");
        // The state written after 3 frames records 3 frames executed.
        Assert.Equal(3, info.GetProperty("FramesExecuted").GetInt64());
    }

    [Fact]
    public void InfoAndFsListReadTheDisc()
    {
        using var discs = new TestDiscs();
        string iso = discs.Build("iso");

        var info = Json("info", iso, "--json");
        Assert.True(info.GetProperty("ok").GetBoolean());
        Assert.Equal(TestDiscs.DataSectors, info.GetProperty("sectorCount").GetInt32());

        var list = Json("fs", "list", iso, "--json");
        var launchMe = list.GetProperty("entries").EnumerateArray().Single(e => e.GetProperty("path").GetString()!.EndsWith("LaunchMe"));
        // LaunchMe is 3000 bytes long and starts at logical block 3 of the test ISO.
        Assert.Equal(3000UL, launchMe.GetProperty("size").GetUInt64());
        Assert.Equal(3U, launchMe.GetProperty("lba").GetUInt32());
    }

    [Fact]
    public void BiosInfoDescribesTheRom()
    {
        var bios = Json("bios", "info", _rom, "--json");
        // The test ROM is 1 MiB, 1048576 bytes.
        Assert.Equal(1024 * 1024, bios.GetProperty("size").GetInt32());
        // bios info reports the MD5 in lower-case hex.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(File.ReadAllBytes(_rom))), bios.GetProperty("md5").GetString());
    }

    [Fact]
    public void SelfTestAndBenchPassWithoutInput()
    {
        var selftest = Json("selftest", "--json");
        Assert.True(selftest.GetProperty("ok").GetBoolean());
        Assert.NotEmpty(selftest.GetProperty("checks").EnumerateArray());

        var bench = Json("bench", "--frames", "5", "--json");
        Assert.Equal(5, bench.GetProperty("frames").GetInt32());
    }

    [Fact]
    public void CheatAddThenListShowsTheCheat()
    {
        string dir = PathOf("cheats");
        // The code line is given in the text form the cheat store accepts.
        Assert.Equal(0, Cli("cheat", "add", "--game", "TESTGAME", "--dir", dir, "--name", "lives", "--code", "write8 1000 = 5A", "--json").Code);
        var list = Json("cheat", "list", "--game", "TESTGAME", "--dir", dir, "--json");
        var cheat = Assert.Single(list.GetProperty("cheats").EnumerateArray());
        Assert.Equal("lives", cheat.GetProperty("name").GetString());
        // A listed cheat with no error property means its code was parsed without complaint.
        Assert.False(cheat.TryGetProperty("error", out _));
    }

    [Fact]
    public void MovieRecordThenVerifyPasses()
    {
        string movie = PathOf("take.movie");
        var record = Json("movie", "record", "--bios", _rom, "--frames", "4", "--out", movie, "--json");
        Assert.True(record.GetProperty("ok").GetBoolean());

        var verify = Json("movie", "verify", movie, "--bios", _rom, "--json");
        // Replaying the recorded movie on the same ROM must give the result "pass".
        Assert.Equal("pass", verify.GetProperty("movieVerification").GetString());
    }

    [Fact]
    public void AudioAnalyzeReadsAWav()
    {
        string wav = PathOf("tone.wav");
        // 8820 samples, interleaved as left and right, make 4410 stereo frames. The values
        // alternate between +8000 and -8000, so the peak is 8000.
        var samples = new short[2 * 4410];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(i % 2 == 0 ? 8000 : -8000);
        using (var file = File.Create(wav))
        {
            var header = new byte[44];
            "RIFF"u8.CopyTo(header);
            // The RIFF size counts everything after its own field: 36 header bytes plus 17640 data
            // bytes.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + samples.Length * 2);
            "WAVEfmt "u8.CopyTo(header.AsSpan(8));
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
            // Format 1 is uncompressed PCM, followed by 2 channels.
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), 2);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), 44100);
            // Byte rate is 44100 frames × 4 bytes (2 channels × 16 bits). Block align is 4 and
            // sample depth is 16 bits.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), 44100 * 4);
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), 4);
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), 16);
            "data"u8.CopyTo(header.AsSpan(36));
            // Data size is 8820 samples × 2 bytes = 17640.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), samples.Length * 2);
            file.Write(header);
            foreach (short sample in samples)
                file.Write(BitConverter.GetBytes(sample));
        }

        var audio = Json("audio", "analyze", wav, "--json");
        // 4410 frames at 44100 Hz is 0.1 s, compared to 3 decimal places.
        Assert.Equal(0.1, audio.GetProperty("durationSeconds").GetDouble(), 3);
        Assert.Equal(8000, audio.GetProperty("peak").GetInt32());
    }

    [Fact]
    public void DisasmReadsBigEndianWordsAndDecimalBase()
    {
        // --base is read as decimal, so 256 is address 0x100. --no-update-check is passed because
        // this run prints text rather than JSON.
        var (code, output) = Cli("disasm", _rom, "--count", "1", "--base", "256", "--no-update-check");
        Assert.Equal(0, code);
        // The first ROM word is printed as it reads in big-endian order, labelled with the base
        // address.
        Assert.StartsWith("00000100 e3a0070b", output);
    }

    [Fact]
    public void SettingsMigrateUpgradesAValidFileAndRefusesABrokenOne()
    {
        string valid = PathOf("valid.json"), broken = PathOf("broken.json");
        File.WriteAllText(valid, """{"SettingsVersion":3}""");
        var migrated = Json("settings", "migrate", valid, "--json");
        // Migrating a version 3 file reports its old version and that the file changed.
        Assert.Equal((3, true), (migrated.GetProperty("fromVersion").GetInt32(), migrated.GetProperty("changed").GetBoolean()));
        // After migration, validate reports a null error.
        Assert.Equal(JsonValueKind.Null, Json("settings", "validate", valid, "--json").GetProperty("error").ValueKind);

        // The trailing comma leaves the JSON unterminated, so neither validate nor migrate can
        // parse it.
        File.WriteAllText(broken, """{"SettingsVersion":3,"Volume":40,""");
        var (_, validate) = Cli("settings", "validate", broken, "--json");
        var (code, migrate) = Cli("settings", "migrate", broken, "--json");
        Assert.Equal(1, code);
        // migrate fails with the same error text that validate reports.
        Assert.Equal(JsonDocument.Parse(validate).RootElement.GetProperty("error").GetString(), JsonDocument.Parse(migrate).RootElement.GetProperty("error").GetString());
        // A failed migration leaves the broken file exactly as it was on disk.
        Assert.Equal("""{"SettingsVersion":3,"Volume":40,""", File.ReadAllText(broken));
    }

    [Fact]
    public void CoversDownloadFetchesTheFolderCoversFromACatalogThatVerifyThenPasses()
    {
        string library = Directory.CreateDirectory(PathOf("library")).FullName, cache = PathOf("covers");
        // Two 4096-byte images differ only in their first byte, which gives them different game
        // IDs.
        byte[] red = new byte[4096], blue = [1, .. new byte[4095]];
        File.WriteAllBytes(Path.Combine(library, "disc one.iso"), red);
        File.WriteAllBytes(Path.Combine(library, "Blue Racer (USA).iso"), blue);
        string redId;
        using (var disc = DiscImageFactory.Open(Path.Combine(library, "disc one.iso")))
            redId = GameId.Compute(disc)[..8];
        string redImage = "RIFF\u0001\u0002\u0003\u0004WEBP", blueImage = "RIFF\u0005\u0006\u0007\u0008WEBP";
        // Each cover's id and file name are the lower-case SHA-256 of the exact image text the
        // server returns.
        string Hash(string image) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(image)));
        using var server = new LocalHttpStandIn(new Dictionary<string, string>
        {
            ["/catalog.json"] = $$"""{"schema":1,"covers":[{"id":"{{Hash(redImage)}}","file":"{{Hash(redImage)}}.webp","name":"Red Racer","game_ids":["{{redId}}"]},{"id":"{{Hash(blueImage)}}","file":"{{Hash(blueImage)}}.webp","name":"Blue Racer"}]}""",
            ["/images/" + Hash(redImage) + ".webp"] = redImage,
            ["/images/" + Hash(blueImage) + ".webp"] = blueImage,
        });
        string catalog = new Uri(server.Uri, "catalog.json").AbsoluteUri;

        var download = Json("covers", "download", "--folder", library, "--catalog", catalog, "--cache", cache, "--json");
        // Both discs match a cover, and both images are downloaded into the cache.
        Assert.Equal((2, 2), (download.GetProperty("matched").GetInt32(), download.GetProperty("downloaded").GetInt32()));
        var verify = Json("covers", "verify", "--catalog", catalog, "--cache", cache, "--json");
        // verify checks the cache against the same catalog and finds both images present and
        // intact.
        Assert.Equal((2, 0, 0), (verify.GetProperty("valid").GetInt32(), verify.GetProperty("missing").GetInt32(), verify.GetProperty("corrupt").GetInt32()));
    }

    [Fact]
    public void MetadataMediaAddKeepsTheRecordThatLookupWrote()
    {
        string disc = PathOf("red.iso"), metadata = PathOf("metadata.json"), manual = PathOf("manual.pdf");
        // An all-zero 4096-byte disc, identified only through the game ID computed from it.
        File.WriteAllBytes(disc, new byte[4096]);
        string gameId;
        using (var source = DiscImageFactory.Open(disc))
            gameId = GameId.Compute(source);
        // The server returns one catalog record keyed by the first eight characters of the game
        // ID, whatever path is requested.
        using var server = new LocalHttpStandIn(reply: $$"""{"Version":1,"Records":[{"GameId":"{{gameId[..8]}}","Title":"Red Racer","Developer":"Studio Red"}]}""");

        // lookup finds the record by title, caches the catalog in the test folder, and writes the
        // record to metadata.json.
        Json("metadata", "lookup", "Red Racer", "--url", server.Uri.AbsoluteUri, "--cache", PathOf("catalog.json"), "--write", metadata, "--json");
        Json("metadata", "media", disc, "--add", manual, "--metadata", metadata, "--json");
        var list = Json("metadata", "media", disc, "--list", "--metadata", metadata, "--json");
        // Listing after the add returns exactly the one manual path.
        Assert.Equal(new[] { manual }, list.GetProperty("media").EnumerateArray().Select(item => item.GetString()));

        var record = Assert.Single(JsonDocument.Parse(File.ReadAllText(metadata)).RootElement.GetProperty("Records").EnumerateArray());
        // Adding media leaves a single record in the file, and that record still holds the title
        // and developer that lookup wrote.
        Assert.Equal(("Red Racer", "Studio Red"), (record.GetProperty("Title").GetString(), record.GetProperty("Developer").GetString()));
    }
}
