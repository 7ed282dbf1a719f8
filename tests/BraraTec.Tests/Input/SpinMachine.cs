using BraraTec.Input;
using BraraTec.Machine;

namespace BraraTec.Tests.Input;

/// <summary>A machine whose ROM only spins in ROM space, so RAM and the PBUS packet are all that change.</summary>
internal static class SpinMachine
{
    public static BraraTecMachine Create()
    {
        var machine = new BraraTecMachine();
        machine.LoadBios(TestRom.Build(0xE3A0F403)); // MOV pc,#0x03000000: runs on from ROM, then loops there
        return machine;
    }

    /// <summary>Player 1 as MADAM holds it: the packet the machine read last.</summary>
    public static ControllerState Pad(BraraTecMachine machine) => PbusDecoder.DecodeController(machine.Madam.PbusQueue, 0);
}
