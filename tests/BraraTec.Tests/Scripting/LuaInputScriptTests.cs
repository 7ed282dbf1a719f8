/*
 * Checks that LuaInputScript compiles a Lua chunk into entries that drive the pad of the
 * SpinMachine from the input tests. It also checks that bad button names and Lua syntax errors
 * both surface as FormatException naming the chunk.
 */
using BraraTec.Input;
using BraraTec.Scripting;
using BraraTec.Tests.Input;
using Xunit;

namespace BraraTec.Tests.Scripting;

public sealed class LuaInputScriptTests
{
    [Fact]
    public void LuaScriptDrivesThePbusInputTheMachineReads()
    {
        // input.press(1, 'B,Down', 2) holds the buttons for frames 1 and 2 and releases them at
        // frame 3, as the expected list shows.
        var entries = LuaInputScript.Compile("frame(0, 'None')\ninput.press(1, 'B,Down', 2)");
        var machine = SpinMachine.Create();
        machine.PbusSource = new ScriptedPbusSource(entries);
        var seen = new List<ControllerState>();
        for (int frame = 0; frame < 4; frame++)
        {
            machine.RunFrame();
            seen.Add(SpinMachine.Pad(machine));
        }

        var bDown = new ControllerState(ControllerButton.B | ControllerButton.Down);
        Assert.Equal([ControllerState.Empty, bDown, bDown, ControllerState.Empty], seen);
    }

    [Fact]
    public void BadButtonsAndBadLuaAreFormatErrorsNamingTheChunk()
    {
        Assert.Contains("pad.lua", Assert.Throws<FormatException>(() => LuaInputScript.Compile("frame(1, 'Start')", "pad.lua")).Message);
        Assert.Contains("pad.lua", Assert.Throws<FormatException>(() => LuaInputScript.Compile("frame(", "pad.lua")).Message);
    }
}
