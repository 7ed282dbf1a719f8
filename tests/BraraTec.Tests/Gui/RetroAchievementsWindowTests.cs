/*
 * Tests the achievements window against a real RetroAchievementsService that talks to a
 * LocalHttpStandIn answering by the request's r field. The test logs in, begins a game and waits
 * until the service reports it loaded. Only then does it open the window and read every text block
 * in the first achievement row. This class sits outside the "MainWindow" collection.
 */
using System.Web;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using BraraTec.Achievements;
using BraraTec.Achievements.Models;
using BraraTec.Frontend.Avalonia.Views;
using BraraTec.Host;
using BraraTec.Tests.Diagnostics;
using Xunit;

namespace BraraTec.Tests.Gui;

public sealed class RetroAchievementsWindowTests
{
    [Fact]
    public async Task ListsTheLoadedGamesAchievementWithItsProgressAndStatus()
    {
        // One game holding one measured achievement: byte 0 must reach 5.
        using var server = new LocalHttpStandIn(body => HttpUtility.ParseQueryString(body)["r"] switch
        {
            "login2" => """{"Success":true,"User":"Player","Token":"tok","Score":10}""",
            "gameid" => """{"Success":true,"GameID":7}""",
            "patch" => """{"Success":true,"PatchData":{"ID":7,"Title":"Test Game","Achievements":[{"ID":1,"Flags":3,"Points":5,"Title":"Five","MemAddr":"M:0xH0000>=5"}]}}""",
            "startsession" => """{"Success":true}""",
            _ => """{"Success":false}""",
        });
        // Host points at the local server, so every request the service makes is answered by the
        // switch above.
        var settings = new RetroAchievementsSettings { Enabled = true, Host = server.Uri.ToString() };
        // The pending file sits in a fresh temporary folder, which the test removes at its end.
        var pending = Path.Combine(Directory.CreateTempSubdirectory("brara-ra-").FullName, "pending.json");
        using var service = new RetroAchievementsService(new ZeroAchievementMemory(), settings, null, pending);
        // Logs in with a password, since isToken is false; the server answers "login2" with
        // success.
        Assert.True((await service.LoginAsync("player", "secret", isToken: false)).Success);
        service.BeginGame("abc123", "Test Game");
        // BeginGame returns before loading has finished, so this polls GameLoaded for up to 1000
        // tries of 10 ms.
        for (var tries = 0; tries < 1000 && !service.State.GameLoaded; tries++)
            await Task.Delay(10);

        var row = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(RetroAchievementsWindowTests).Assembly).Dispatch(() =>
        {
            var window = new RetroAchievementsWindow(service, settings, _ => { });
            window.Show();
            // Forces a layout pass so that the list has created its item container and
            // ContainerFromIndex(0) returns the row instead of null.
            window.UpdateLayout();
            var texts = window.FindControl<ListBox>("AchievementsList")!.ContainerFromIndex(0)!
                .GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
            window.Close();
            return texts;
        }, CancellationToken.None).GetAwaiter().GetResult();
        // The row's text blocks in visual order: the title, an empty block, the 5 points, progress
        // "0/5" and the status "Locked".
        Assert.Equal(["Five", "", "5", "0/5", "Locked"], row);
        Directory.Delete(Path.GetDirectoryName(pending)!, recursive: true);
    }
}
