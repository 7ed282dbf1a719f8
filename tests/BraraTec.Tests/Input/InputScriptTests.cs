/*
 * Exercises the input path from script to machine: a text script loaded by InputScript feeds a
 * ScriptedPbusSource that the running machine reads each frame. It also checks that PBUS packets
 * survive encoding and decoding, that button names parse back from their formatted form, and that
 * InputRecorder output reloads as a script. Tests that use files write a unique temp file and
 * delete it in a finally block.
 */
using BraraTec.Input;
using Xunit;

namespace BraraTec.Tests.Input;

public sealed class InputScriptTests
{
    [Fact]
    public void TextScriptDrivesThePbusInputTheMachineReads()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        // Entries sit at frames 0, 2 and 4, with a comment line, lowercase names, spaces after the
        // comma and a trailing comment. The pad holds a+up through frames 2 and 3 and clears at
        // frame 4.
        File.WriteAllText(path, "# test\n0 None\n2 a, up   # pressed\n4 None\n");
        try
        {
            var machine = SpinMachine.Create();
            machine.PbusSource = new ScriptedPbusSource(InputScript.Load(path));
            var seen = new List<ControllerState>();
            for (int frame = 0; frame < 5; frame++)
            {
                machine.RunFrame();
                // The pad is read after RunFrame, so it shows the packet the machine took during
                // that frame.
                seen.Add(SpinMachine.Pad(machine));
            }

            var aUp = new ControllerState(ControllerButton.A | ControllerButton.Up);
            Assert.Equal([ControllerState.Empty, ControllerState.Empty, aUp, aUp, ControllerState.Empty], seen);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void PbusEncodersAndDecoderRoundTripControllers()
    {
        ControllerState[] pads =
        [
            new(ControllerButton.A | ControllerButton.P | ControllerButton.Down),
            new(ControllerButton.B | ControllerButton.C | ControllerButton.X | ControllerButton.L | ControllerButton.R),
            new(ControllerButton.Up | ControllerButton.Left | ControllerButton.Right),
        ];
        var fixedPacket = new byte[PbusEncoder.PacketSize];
        PbusEncoder.Encode(pads, fixedPacket);
        var chainPacket = new byte[PbusChainEncoder.MaxPacketSize];
        // The chain encoder returns the length it used, and only that span is decoded below.
        int chainLength = PbusChainEncoder.Encode(pads, chainPacket);

        Assert.Equal(pads, PbusDecoder.Decode(fixedPacket)[..3]);
        Assert.Equal(pads, PbusDecoder.Decode(chainPacket.AsSpan(0, chainLength))[..3]);
        // Only three pads were encoded, so the fourth decoded slot of the fixed packet must come
        // back empty.
        Assert.Equal(ControllerState.Empty, PbusDecoder.Decode(fixedPacket)[3]);
    }

    [Fact]
    public void ParseButtonsReadsWhatFormatButtonsWritesAndRejectsUnknownNames()
    {
        var state = new ControllerState(ControllerButton.A | ControllerButton.P | ControllerButton.Right);
        Assert.Equal(state, InputScript.ParseButtons(PbusDecoder.FormatButtons(state)));
        Assert.Equal(ControllerState.Empty, InputScript.ParseButtons("none"));
        // Start is not a known button name, and an empty string is not read as no buttons; only
        // "none" means that.
        Assert.Throws<ArgumentException>(() => InputScript.ParseButtons("A,Start"));
        Assert.Throws<ArgumentException>(() => InputScript.ParseButtons(""));
    }

    [Fact]
    public void LoadRejectsFramesThatDoNotRiseAndOffsetMovesEntries()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        try
        {
            File.WriteAllText(path, "5 A\n5 B\n");
            // Frame numbers must rise strictly: a repeated frame 5 fails, and the message names
            // the offending line.
            Assert.Contains("Line 2", Assert.Throws<FormatException>(() => InputScript.Load(path)).Message);

            File.WriteAllText(path, "0 A\n7 None\n");
            // Offset shifts every entry by the same amount, so 0 and 7 become 10 and 17.
            Assert.Equal([10, 17], InputScript.Offset(InputScript.Load(path), 10).Select(entry => entry.Frame));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RecorderKeepsChangesAndDropsInputAfterAResetTimeline()
    {
        var recorder = new InputRecorder();
        recorder.Record(10, ControllerState.Empty);
        recorder.Record(11, new ControllerState(ControllerButton.A));
        // Frame 12 repeats the state of frame 11, so it is not kept as a change.
        recorder.Record(12, new ControllerState(ControllerButton.A));
        recorder.Record(13, new ControllerState(ControllerButton.B));
        // Rewinding to frame 12 drops the B recorded at frame 13, and the C recorded next takes
        // its place.
        recorder.ResetTimeline(12);
        recorder.Record(12, new ControllerState(ControllerButton.C));
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        try
        {
            recorder.Save(path);
            var entries = InputScript.Load(path);
            Assert.Equal([(10, "None"), (11, "A"), (12, "C")], entries.Select(entry => (entry.Frame, PbusDecoder.FormatButtons(entry.State))));
            Assert.Equal(3, recorder.Frames);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
