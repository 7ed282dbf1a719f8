using System.Web;
using BraraTec.Achievements;
using BraraTec.Achievements.Models;
using BraraTec.Tests.Diagnostics;
using Xunit;

namespace BraraTec.Tests.Achievements;

public sealed class RetroAchievementsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts with its own empty directory
    /// and no pending file.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("braratec-ra-").FullName;
    private readonly byte[] _memory = new byte[16];

    public void Dispose() => Directory.Delete(_directory, true);

    private sealed class Memory(byte[] bytes) : IAchievementMemory
    {
        /// <summary>
        /// Returns the one byte at address whatever numBytes asks for; an address past 15 throws.
        /// </summary>
        public uint Peek(uint address, uint numBytes) => bytes[address];
    }

    /// <summary>A stand-in server with one game (id 7, hash "abc123") holding achievement 1: byte 0 = 1.</summary>
    private static LocalHttpStandIn Server(bool acceptUnlocks) => new(body => HttpUtility.ParseQueryString(body)["r"] switch
    {
        "login2" => """{"Success":true,"User":"Player","Token":"tok","Score":10}""",
        "gameid" => """{"Success":true,"GameID":7}""",
        "patch" => """{"Success":true,"PatchData":{"ID":7,"Title":"Test Game","Achievements":[{"ID":1,"Flags":3,"Points":5,"Title":"First","MemAddr":"0xH0000=1"}]}}""",
        "startsession" => """{"Success":true}""",
        "awardachievement" => acceptUnlocks ? """{"Success":true,"Score":15}""" : """{"Success":false,"Error":"Offline"}""",
        _ => """{"Success":false}""",
    });

    /// <summary>
    /// Every service a test starts shares pending.json in that test's directory, which is how a
    /// restarted service finds what an earlier one left.
    /// </summary>
    private RetroAchievementsService Start(LocalHttpStandIn server) => new(
        new Memory(_memory),
        new RetroAchievementsSettings { Enabled = true, Host = server.Uri.ToString() },
        null,
        Path.Combine(_directory, "pending.json"));

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for up to 10 seconds, then asserts once more, so a timeout fails with
        // the condition still false.
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task SignedInGameUnlocksAnAchievementWhenItsMemoryConditionHolds()
    {
        using LocalHttpStandIn server = Server(acceptUnlocks: true);
        using RetroAchievementsService service = Start(server);
        var notifications = new List<AchievementNotification>();
        service.Notification += (_, args) => notifications.Add(args.Notification);

        // A password sign-in stores the token the server returned, "tok", in the settings.
        Assert.True((await service.LoginAsync("player", "secret", isToken: false)).Success);
        Assert.Equal("tok", service.Settings.ApiToken);
        service.BeginGame("abc123", "Test Game");
        WaitFor(() => service.State.GameLoaded);
        // This first tick sees byte 0 still 0, so the condition starts out false, which the unlock
        // needs (see the note in the next test).
        service.Tick();

        _memory[0] = 1;
        // Byte 0 is now 1, so the condition holds. The unlock is counted at once (1 of 1, 5
        // points), while the award request finishes later, which is why the score of 15 is waited
        // for.
        service.Tick();

        Assert.Equal((1, 1, 5u), (service.State.UnlockedAchievements, service.State.TotalAchievements, service.State.UnlockedPoints));
        Assert.Contains(notifications, n => n is { Kind: AchievementNotificationKind.AchievementUnlocked, AchievementId: 1 });
        WaitFor(() => service.State.Score == 15);
        // a=1 carries the achievement's id in the award request.
        Assert.Contains(server.Requests, request => request.Body.Contains("r=awardachievement") && request.Body.Contains("a=1"));
    }

    [Fact]
    public async Task AnUnlockTheServerDoesNotTakeWaitsInThePendingFileUntilTheNextSignIn()
    {
        // Disposing the refusing server and its service at the end of this block leaves only
        // pending.json for the restarted service.
        using (LocalHttpStandIn offline = Server(acceptUnlocks: false))
        using (RetroAchievementsService service = Start(offline))
        {
            await service.LoginAsync("player", "secret", isToken: false);
            service.BeginGame("abc123", "Test Game");
            WaitFor(() => service.State.GameLoaded);
            service.Tick(); // a condition already true on the first frame waits until it has been false
            _memory[0] = 1;
            service.Tick();
            // The server answers Success false, so the unlock is kept as pending; it is polled
            // because the award is sent in the background.
            WaitFor(() => service.State.PendingUnlocks == 1);
        }

        using LocalHttpStandIn online = Server(acceptUnlocks: true);
        using RetroAchievementsService restarted = Start(online);
        // The pending count comes from the file as soon as the service is built, before any
        // sign-in.
        Assert.Equal(1, restarted.State.PendingUnlocks);
        await restarted.LoginAsync("player", "secret", isToken: false);
        // By the time LoginAsync returns, the pending unlock has been sent to the accepting server
        // and removed from the list.
        Assert.Equal(0, restarted.State.PendingUnlocks);
        Assert.Contains(online.Requests, request => request.Body.Contains("r=awardachievement"));
    }
}
