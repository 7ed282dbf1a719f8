namespace BraraTec.Cpu;

/// <summary>
/// ARM60 register file. <see cref="User"/> is the live view of the current mode's R0-R15 and is
/// one stable array for the lifetime of the state, because compiled blocks hold it. A mode switch
/// swaps the banked registers in and out of it: R8-R14 for FIQ, R13-R14 for the other modes, with
/// the user copies parked in <see cref="UserBank"/>.
/// </summary>
public sealed class Arm60State
{
    /// <summary>Live R0-R15 of the current mode; R15 is the program counter.</summary>
    public uint[] User { get; } = new uint[16];

    /// <summary>User R8-R14 while they are banked out (index = register - 8).</summary>
    public uint[] UserBank { get; } = new uint[7];

    public uint[] Svc { get; } = new uint[2];
    public uint[] Abt { get; } = new uint[2];
    public uint[] Fiq { get; } = new uint[7];
    public uint[] Irq { get; } = new uint[2];
    public uint[] Und { get; } = new uint[2];

    /// <summary>Saved program status registers, indexed by <see cref="ArmModes"/> bank slot.</summary>
    public uint[] Spsr { get; } = new uint[6];

    /// <summary>The setter is a raw store without bank switching; use <see cref="SetCpsr"/> for that.</summary>
    public uint Cpsr { get; internal set; }

    public bool FiqPending { get; set; }
    public bool SecondRom { get; set; }
    public bool DataAbortPending { get; set; }

    public uint ProgramCounter { get => User[15]; set => User[15] = value; }

    public uint this[int index] { get => User[index]; set => User[index] = value; }

    /// <summary>The SPSR of the current mode; User and unmapped modes have none and read the CPSR.</summary>
    public uint CurrentSpsr
    {
        get
        {
            byte mode = ArmModes.Table[(int)(Cpsr & 0x1F)];
            return mode != ArmModes.User && mode < Spsr.Length ? Spsr[mode] : Cpsr;
        }
    }

    public void Reset()
    {
        Array.Clear(User);
        Array.Clear(UserBank);
        Array.Clear(Svc);
        Array.Clear(Abt);
        Array.Clear(Fiq);
        Array.Clear(Irq);
        Array.Clear(Und);
        Array.Clear(Spsr);
        // PC 0 in SVC mode with IRQ and FIQ masked.
        Cpsr = 0xD3;
        FiqPending = false;
        SecondRom = false;
        DataAbortPending = false;
    }

    /// <summary>Full CPSR write: swaps the register banks when the mode field changes.</summary>
    public void SetCpsr(uint value)
    {
        byte from = ArmModes.Table[(int)(Cpsr & 0x1F)];
        byte to = ArmModes.Table[(int)(value & 0x1F)];
        if (from != to)
        {
            SwapBank(from, enter: false);
            SwapBank(to, enter: true);
        }
        Cpsr = value;
    }

    public void SetMode(uint mode) => SetCpsr((Cpsr & ~0x1Fu) | (mode & 0x1F));
    public void SetC(uint carry) => Cpsr = (Cpsr & ~0x20000000u) | ((carry & 1) << 29);
    public void SetF(bool value) => Cpsr = value ? Cpsr | 0x40u : Cpsr & ~0x40u;
    public void SetI(bool value) => Cpsr = value ? Cpsr | 0x80u : Cpsr & ~0x80u;

    /// <summary>Writes register n of the current mode.</summary>
    public void Load(int n, uint value) => User[n] = value;

    /// <summary>Writes the user-mode register n, whichever mode is current.</summary>
    internal void LoadUser(int n, uint value)
    {
        int first = FirstBanked();
        if (n >= first && n < 15) UserBank[n - 8] = value;
        else User[n] = value;
    }

    /// <summary>Reads the user-mode register n, whichever mode is current.</summary>
    internal uint ReadUser(int n)
    {
        int first = FirstBanked();
        return n >= first && n < 15 ? UserBank[n - 8] : User[n];
    }

    private int FirstBanked() => ArmModes.Table[(int)(Cpsr & 0x1F)] switch
    {
        ArmModes.Fiq => 8,
        ArmModes.Irq or ArmModes.Svc or ArmModes.Abt or ArmModes.Und => 13,
        _ => 16,
    };

    /// <summary>
    /// Moves a mode's banked registers out of the live view (restoring the user copies from
    /// UserBank) or into it (parking the user copies in UserBank).
    /// </summary>
    private void SwapBank(byte mode, bool enter)
    {
        uint[]? bank = mode switch
        {
            ArmModes.Fiq => Fiq,
            ArmModes.Irq => Irq,
            ArmModes.Svc => Svc,
            ArmModes.Abt => Abt,
            ArmModes.Und => Und,
            _ => null,
        };
        if (bank is null)
            return;
        int first = 15 - bank.Length;
        for (int i = 0; i < bank.Length; i++)
        {
            int r = first + i;
            if (enter)
            {
                UserBank[r - 8] = User[r];
                User[r] = bank[i];
            }
            else
            {
                bank[i] = User[r];
                User[r] = UserBank[r - 8];
            }
        }
    }
}
