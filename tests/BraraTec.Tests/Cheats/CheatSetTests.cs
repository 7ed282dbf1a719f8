/*
 * Checks CheatSet on a SpinMachine. Enabled codes write memory from BeforeFrame, and button and
 * memory conditions gate writes. Add and Update refuse bad codes, clashing names and unknown
 * names, while a loaded document keeps its broken entries. CheatStore saves a game's cheats to a
 * JSON file named from the game id and reads them back.
 */
using BraraTec.Cheats;
using BraraTec.Input;
using BraraTec.Tests.Input;
using Xunit;

namespace BraraTec.Tests.Cheats;

public sealed class CheatSetTests
{
    [Fact]
    public void EnabledCheatsWriteRamBeforeEachFrameAndAButtonGatesOne()
    {
        var machine = SpinMachine.Create();
        // The script delivers P from frame 1; the start-button condition below reacts to it.
        machine.PbusSource = new ScriptedPbusSource([new InputScriptEntry(1, new ControllerState(ControllerButton.P))]);
        var cheats = new CheatSet();
        // Addresses and values are hex: this writes the byte 0x5A at 0x1000.
        cheats.Add("Lives", "", "write8 1000 = 5A", true);
        cheats.Add("Pause bonus", "", "if button start then write 2000 = 1234", true);
        // A disabled cheat never writes, so 0x3000 stays 0.
        cheats.Add("Off", "", "3000 = 77", false);
        // Apply runs before every frame, so each enabled write repeats on every frame.
        machine.BeforeFrame = () => cheats.Apply(machine);

        machine.RunFrame(); // the pad is empty so far
        Assert.Equal(0x5A, machine.Memory.Read8(0x1000));
        Assert.Equal(0, machine.Memory.Read8(0x2000));

        machine.RunFrames(2); // frame 1 delivers P, frame 2 sees it
        Assert.Equal([0x12, 0x34], new[] { machine.Memory.Read8(0x2000), machine.Memory.Read8(0x2001) });
        Assert.Equal(0, machine.Memory.Read8(0x3000));
        // 4 writes: Lives on each of the three frames, plus the pause bonus once on frame 2.
        Assert.Equal(4, cheats.Writes);
        // Only the two enabled cheats count; the disabled one does not.
        Assert.Equal(2, cheats.ActiveCount);
    }

    [Fact]
    public void MemoryConditionsReadWhatTypedWritesStore()
    {
        var machine = SpinMachine.Create();
        var cheats = new CheatSet();
        cheats.Add("Set", "", "write16 100 = 1234", true);
        cheats.Add("Check", "", "if word 100 == 1234 and not byte 100 > 34 then write8 200 = 1", true);
        cheats.Add("Miss", "", "if word 100 < 1234 or byte 101 != 12 then write8 201 = 1", true);
        // One Apply is enough, so the write16 from Set is already visible to the later cheats'
        // conditions in the same pass.
        cheats.Apply(machine);
        Assert.Equal(1, machine.Memory.Read8(0x200));
        Assert.Equal(0, machine.Memory.Read8(0x201));
    }

    [Fact]
    public void AddRejectsBadCodesAndTakenNamesWhileLoadedBrokenEntriesKeepTheirError()
    {
        var cheats = new CheatSet();
        cheats.Add("Lives", "", "1000 = 1", true);
        // 100 is hex 0x100 = 256, which does not fit in the single byte that write8 stores.
        Assert.Throws<FormatException>(() => cheats.Add("Other", "", "write8 1000 = 100", true));
        // Names clash regardless of case: LIVES is already taken by Lives.
        Assert.Throws<ArgumentException>(() => cheats.Add("LIVES", "", "1000 = 2", true));
        // Updating a name that is not present returns false rather than throwing.
        Assert.False(cheats.Update("Missing", "Missing", "", "1000 = 2", true));

        var document = new CheatDocument { Cheats = { new CheatEntry { Name = "Broken", Code = "if then", Enabled = true } } };
        // A document whose code fails to parse still loads, with the error on its entry, and that
        // entry is not counted as active even though it is enabled.
        var loaded = CheatSet.FromDocument(document);
        Assert.True(loaded.Entries[0].HasError);
        Assert.Equal(0, loaded.ActiveCount);
    }

    [Fact]
    public void StoreSavesAndLoadsAGamesCheatsAndAMissingFileIsEmpty()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            // The game id AB/cd becomes the file name ab_cd.json: lower case, with the slash
            // turned into an underscore.
            string path = CheatStore.ResolvePath(directory, "AB/cd");
            // No file exists yet, so Load returns an empty document.
            Assert.Empty(CheatStore.Load(path, "AB/cd").Cheats);

            var cheats = new CheatSet();
            cheats.Add("Lives", "nine", "1000 = 9", false);
            CheatStore.Save(path, CheatDocument.FromSet("AB/cd", cheats));
            var entry = Assert.Single(CheatSet.FromDocument(CheatStore.Load(path, "AB/cd")).Entries);
            // The description and the disabled flag both survive the round trip.
            Assert.Equal(("Lives", "nine", "1000 = 9", false), (entry.Name, entry.Description, entry.Code, entry.Enabled));
            Assert.Equal("ab_cd.json", Path.GetFileName(path));
        }
        finally
        {
            // The directory exists only if Save ran, so a failure before that point would leave
            // nothing to delete.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }
}
