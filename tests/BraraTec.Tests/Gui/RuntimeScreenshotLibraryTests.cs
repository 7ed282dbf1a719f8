/*
 * Tests ScreenshotLibrary on a temporary folder that Dispose removes. Screenshot files are named
 * as game, time stamp and f-prefixed frame number, with an optional suffix. List reads those
 * fields from the names, filters by game text and start time, and orders the newest first. Delete
 * removes both the image and its metadata side file.
 */
using BraraTec.Host;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class RuntimeScreenshotLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("brara-shots-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string Shot(string name)
    {
        var path = Path.Combine(_directory, name);
        // The test only checks what List reads from the file names.
        File.WriteAllBytes(path, [0x89, 0x50, 0x4E, 0x47]);
        return path;
    }

    [Fact]
    public void List_ReadsGameTimeAndFrameFromTheName_FiltersAndSortsNewestFirst_DeleteTakesTheSideFile()
    {
        var first = Shot("Road-Game-20240101-120000-f001234.png");
        var second = Shot("Other-20240102-090000-f000010-native.png");
        // Only the first shot gets a side file, so Delete has one to remove.
        File.WriteAllText(ScreenshotMetadata.GetPath(first), "{}");

        var all = ScreenshotLibrary.List(_directory, null, null, null);
        Assert.Equal([second, first], all.Select(entry => entry.Path));
        Assert.Equal("Road-Game", all[1].Game);
        // "f000010" appears as "frame 10", with its leading zeros dropped.
        Assert.Contains("frame 10", all[0].Caption);

        // The filter "road" matches "Road-Game", so matching ignores case.
        Assert.Equal([first], ScreenshotLibrary.List(_directory, "road", null, null).Select(entry => entry.Path));
        var from = new DateTimeOffset(new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Local));
        // The boundary falls between the two shots' stamps, so only the later shot passes the
        // start filter.
        Assert.Equal([second], ScreenshotLibrary.List(_directory, null, from, null).Select(entry => entry.Path));

        ScreenshotLibrary.Delete(first);
        Assert.False(File.Exists(first));
        Assert.False(File.Exists(ScreenshotMetadata.GetPath(first)));
    }
}
