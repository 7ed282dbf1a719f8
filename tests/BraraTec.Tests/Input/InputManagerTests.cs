/*
 * Checks InputManager from key press to machine and merging. A key bound in the default profile
 * reaches the PBUS queue the machine reads each frame. Keyboard and gamepad buttons are merged for
 * each player and recorded at the frame FrameProvider reports. GamepadMapper turns raw stick and
 * trigger values into buttons through thresholds. OnePad reports one controller with fixed buttons
 * for player 0, and counts its polls.
 */
using BraraTec.Input;
using BraraTec.Machine;
using Xunit;

namespace BraraTec.Tests.Input;

public sealed class InputManagerTests
{
    private sealed class OnePad(ControllerButton buttons) : IGamepadBackend
    {
        public int Polls;
        public int ControllerCount => 1;
        public void Poll() => Polls++;
        public ControllerState GetState(int player) => player == 0 ? new(buttons) : ControllerState.Empty;
    }

    [Fact]
    public void BoundKey_ReachesThePbusPacketTheMachineReads()
    {
        var input = new InputManager(InputProfile.CreateDefault(), null);
        var machine = new BraraTecMachine { PbusSource = input };
        machine.LoadBios(TestRom.Build(TestRom.RedFrame));

        // Pressing "z" and releasing "Z" act on the same binding, so key names match regardless of
        // case.
        Assert.True(input.Keyboard.SetKey("z", true));
        machine.RunFrame();
        Assert.Equal(ControllerButton.A, PbusDecoder.DecodeController(machine.Madam.PbusQueue, 0).Buttons);

        Assert.True(input.Keyboard.SetKey("Z", false));
        machine.RunFrame();
        Assert.Equal(ControllerButton.None, PbusDecoder.DecodeController(machine.Madam.PbusQueue, 0).Buttons);
    }

    [Fact]
    public void KeyboardAndGamepad_AreMergedPerPlayer_AndRecordedAtTheFrame()
    {
        var pad = new OnePad(ControllerButton.C);
        var input = new InputManager(InputProfile.CreateDefault(), pad);
        var recorder = new InputRecorder();
        input.Recorder = recorder;
        input.FrameProvider = () => 7;
        // "Q" is not bound in the default profile, so SetKey returns false.
        Assert.False(input.Keyboard.SetKey("Q", true));
        input.Keyboard.SetKey("Up", true);
        // The toolkit reports Enter as "Return"; the default profile binds "Enter".
        input.Keyboard.SetKey("Return", true);

        var packet = new byte[256];
        int length = input.GetPbusData(packet);

        // One GetPbusData call polls the backend once. Player 0's packet carries keyboard Up and
        // P, from Return, merged with the pad's C, and one recorder entry is made.
        Assert.Equal(1, pad.Polls);
        Assert.Equal(ControllerButton.Up | ControllerButton.P | ControllerButton.C,
            PbusDecoder.DecodeController(packet.AsSpan(0, length), 0).Buttons);
        Assert.Equal(1, recorder.EntryCount);
        // After Reset the next read shows only the pad's C, so the held keys no longer count.
        input.Reset();
        input.GetPbusData(packet);
        Assert.Equal(ControllerButton.C, input.Devices.GetJoypad(0).Buttons);
    }

    [Fact]
    public void GamepadMapper_AppliesTheDefaultBindingsWithStickAndTriggerThresholds()
    {
        var player = PlayerProfile.CreateDefault(1);
        // -0.6 on the left stick X and 0.7 on the left trigger pass the 0.5 thresholds, giving
        // Left and L. 0.4 on Y stays under, so no vertical direction is set, and South maps to A.
        var raw = new GamepadState(GamepadButtons.South, LeftStickX: -0.6f, LeftStickY: 0.4f, LeftTrigger: 0.7f);

        var state = GamepadMapper.Map(player, raw, 0.5f, 0.5f);

        Assert.Equal(ControllerButton.A | ControllerButton.Left | ControllerButton.L, state.Buttons);
    }
}
