/*
 * Drives the achievement runtime frame by frame over a four-byte array that a peek callback reads.
 * Run writes a counter byte and a reset byte before each DoFrame and records trigger and reset
 * events with the frame they came on. The tests cover rejected definitions, hit counts cleared by
 * a reset, progress saved and loaded into a new runtime, AddHits feeding a condition with no
 * target, and rich presence output read after a frame.
 */
using BraraTec.Achievements.Rcheevos;
using Xunit;

namespace BraraTec.Tests.Achievements;

public class AchievementRuntimeTests
{
    // Byte 0 must be 1; byte 1 must rise over the previous frame on 3 frames; byte 2 = 1 resets the count.
    private const string Definition = "0xH0000=1_0xH0001>d0xH0001.3._R:0xH0002=1";

    /// <summary>
    /// The callback's other two parameters are ignored, so each read returns one byte. An address
    /// past the array end throws IndexOutOfRangeException.
    /// </summary>
    private static uint Peek(byte[] memory, uint address) => memory[address];

    /// <summary>
    /// Byte 0 is never written here and keeps whatever the caller set. Frame numbers start at
    /// firstFrame so that a second run can carry on the count, and events of every other type are
    /// dropped.
    /// </summary>
    private static List<(int Frame, RcRuntimeEventType Type)> Run(RcRuntime runtime, byte[] memory,
        (byte Counter, byte Reset)[] frames, int firstFrame = 1)
    {
        var events = new List<(int, RcRuntimeEventType)>();
        for (var i = 0; i < frames.Length; i++)
        {
            memory[1] = frames[i].Counter;
            memory[2] = frames[i].Reset;
            // Copied into a local on each pass so the callback records the frame being run.
            var frame = firstFrame + i;
            runtime.DoFrame((address, _, _) => Peek(memory, address), null, e =>
            {
                if (e.Type is RcRuntimeEventType.AchievementTriggered or RcRuntimeEventType.AchievementReset)
                    events.Add((frame, e.Type));
            });
        }
        return events;
    }

    [Fact]
    public void TriggerFiresOnlyWhenItsHitCountIsReachedSinceTheLastReset()
    {
        var runtime = new RcRuntime();
        Assert.Equal(RcError.Ok, runtime.ActivateAchievement(7, Definition));
        // A condition with no comparison fails with InvalidOperator, and GetAchievement then
        // returns null, so the failed achievement is not kept.
        Assert.Equal(RcError.InvalidOperator, runtime.ActivateAchievement(8, "0xH0000=1_0xH0001"));
        Assert.Null(runtime.GetAchievement(8));
        var memory = new byte[4];
        memory[0] = 1;

        // Rises on frames 2 and 3, a reset on 4 drops those hits, then rises on 5, 6 (pause at 7) and 8.
        var events = Run(runtime, memory, [(0, 0), (1, 0), (2, 0), (3, 1), (4, 0), (5, 0), (5, 0), (6, 0), (7, 0)]);

        // Counter rises on frames 2 and 3 give two hits. The reset on frame 4 clears them and
        // raises AchievementReset. Rises on 5, 6 and 8 then reach three hits and trigger on frame
        // 8, and no further event follows on frame 9.
        Assert.Equal([(4, RcRuntimeEventType.AchievementReset), (8, RcRuntimeEventType.AchievementTriggered)], events);
    }

    [Fact]
    public void SavedProgressCarriesHitCountsIntoAFreshRuntime()
    {
        var memory = new byte[4];
        memory[0] = 1;
        var first = new RcRuntime();
        first.ActivateAchievement(7, Definition);
        // Counter values 0, 1 and 2 give two rises, one short of the three hits needed.
        Run(first, memory, [(0, 0), (1, 0), (2, 0)]);
        var saved = RcProgressCodec.Serialize("abc123", first);

        var restored = new RcRuntime();
        restored.ActivateAchievement(7, Definition);
        // A different hash is refused. The next line shows that the comparison ignores case.
        Assert.False(RcProgressCodec.TryDeserialize(saved, "other", restored));
        Assert.True(RcProgressCodec.TryDeserialize(saved, "ABC123", restored));

        // Two hits were saved, so the third rise fires at once.
        var events = Run(restored, memory, [(3, 0)], firstFrame: 4);
        // One more rise is enough, which shows the two saved hits came through the serialized
        // text.
        Assert.Equal([(4, RcRuntimeEventType.AchievementTriggered)], events);
    }

    [Fact]
    public void AddHitsSumIsNotCarriedPastAConditionWithoutATarget()
    {
        // Byte 0 adds hits to a ResetIf with no target; byte 1 must then be 1 on 3 frames of its own.
        var runtime = new RcRuntime();
        Assert.Equal(RcError.Ok, runtime.ActivateAchievement(7, "C:0xH0000=1_R:0xH0002=1_0xH0001=1.3."));
        var memory = new byte[4];
        memory[0] = 1;

        // Byte 1 is 1 on frames 2, 3 and 4. If byte 0's hits also counted toward that condition,
        // the total would reach 3 on frame 2, not on frame 4.
        var events = Run(runtime, memory, [(0, 0), (1, 0), (1, 0), (1, 0)]);

        Assert.Equal([(4, RcRuntimeEventType.AchievementTriggered)], events);
    }

    [Fact]
    public void RichPresenceSkipsCommentLinesInLookupsAndDisplay()
    {
        var runtime = new RcRuntime();
        // The lines starting with // must be skipped both in the lookup table and in the display
        // text.
        Assert.Equal(RcError.Ok, runtime.ActivateRichPresence(
            "Lookup:Stage\n0=Intro\n// bosses\n1=Castle\n\nDisplay:\n// stage name\nIn @Stage(0xH0001)"));
        var memory = new byte[4];

        // One frame with counter 1 puts 1 at address 1, which the lookup maps to Castle.
        Run(runtime, memory, [(1, 0)]);

        Assert.Equal("In Castle", runtime.GetRichPresence((address, _, _) => Peek(memory, address), null));
    }

    [Fact]
    public void ConditionValueTakesTheLargestOfEverySet()
    {
        var runtime = new RcRuntime();
        Assert.Equal(RcError.Ok, runtime.ActivateRichPresence("Display:\n@Number(M:0xH0001$M:0xH0002$M:0xH0003)"));
        // Each $ set measures one byte: 4, 5 and 9. The largest, 9, is expected.
        byte[] memory = [0, 4, 5, 9];

        runtime.DoFrame((address, _, _) => Peek(memory, address), null, _ => { });

        Assert.Equal("9", runtime.GetRichPresence((address, _, _) => Peek(memory, address), null));
    }
}
