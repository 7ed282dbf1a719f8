using BraraTec.Core;
using BraraTec.Cpu;
using Xunit;

namespace BraraTec.Tests.Cpu;

public class Arm60Tests
{
    /// <summary>Flat big-endian RAM at address 0 that serves as both the bus and the CPU's RAM.</summary>
    private sealed class TestRam : IAddressBus, IRam
    {
        private const uint Mask = 0x3FFFFF;
        public readonly uint[] Words = new uint[(Mask + 1) / 4];
        public int Size => Words.Length * 4;
        public TestRam(params uint[] program) => program.CopyTo(Words, 0);
        public uint Read32(uint address) => Words[(address & Mask) >> 2];
        public ushort Read16(uint address) => (ushort)(Read32(address) >> (int)(16 - 8 * (address & 2)));
        public byte Read8(uint address) => (byte)(Read32(address) >> (int)(24 - 8 * (address & 3)));
        public void Write32(uint address, uint value) => Words[(address & Mask) >> 2] = value;
        public void Write16(uint address, ushort value) => Merge(address, value, 0xFFFF, (int)(16 - 8 * (address & 2)));
        public void Write8(uint address, byte value) => Merge(address, value, 0xFF, (int)(24 - 8 * (address & 3)));
        private void Merge(uint address, uint value, uint mask, int shift) =>
            Write32(address, (Read32(address) & ~(mask << shift)) | (value << shift));
    }

    private static Arm60 Create(TestRam ram, EmulatorTuning tuning) => new(ram, null, tuning, null, ram);

    // A loop of data processing (shifted operands), MUL, STR/LDR, STM/LDM, a conditional ADD and a
    // counted BNE, run 0x1400 times so the JIT compiles its blocks after 4096 visits.
    private static readonly uint[] LoopProgram =
    [
        0xE3A00A01, // MOV r0,#0x1000
        0xE3A01000, // MOV r1,#0
        0xE3A02C14, // MOV r2,#0x1400
        0xE3A03003, // MOV r3,#3
        0xE3A07801, // MOV r7,#0x10000
        0xE0814002, // loop: ADD r4,r1,r2
        0xE0050394, // MUL r5,r4,r3
        0xE0211085, // EOR r1,r1,r5,LSL #1
        0xE4801004, // STR r1,[r0],#4
        0xE5106004, // LDR r6,[r0,#-4]
        0xE08111A6, // ADD r1,r1,r6,LSR #3
        0xE8870032, // STMIA r7,{r1,r4,r5}
        0xE8970700, // LDMIA r7,{r8,r9,r10}
        0xE081100A, // ADD r1,r1,r10
        0xE3540B02, // CMP r4,#0x800
        0x82811001, // ADDHI r1,r1,#1
        0xE2522001, // SUBS r2,r2,#1
        0x1AFFFFF2, // BNE loop
        0xEAFFFFFE, // B .
    ];
    private const uint LoopEnd = 0x48;

    [Fact]
    public void InterpreterAndJitAgreeOnLoop()
    {
        var interpreted = new TestRam(LoopProgram);
        var cpu = Create(interpreted, EmulatorTuning.Default);
        while (cpu.ProgramCounter != LoopEnd) cpu.Step();

        var compiled = new TestRam(LoopProgram);
        var jit = Create(compiled, EmulatorTuning.Default with { CpuBackend = CpuBackendKind.Jit });
        // Driven as the machine drives it: cycles accumulate into a 16-cycle portion.
        int portion = 0;
        while (jit.ProgramCounter != LoopEnd)
        {
            portion += jit.RunJitBlock(portion);
            if (portion >= 16) portion = 0;
        }

        Assert.True(jit.JitBlocksExecuted > 0);
        Assert.Equal(0u, cpu.ReadRegister(2));
        for (int r = 0; r < 16; r++) Assert.Equal(cpu.ReadRegister(r), jit.ReadRegister(r));
        Assert.Equal(cpu.Cpsr, jit.Cpsr);
        Assert.Equal(0x1000u + 0x1400 * 4, cpu.ReadRegister(0));
        Assert.Equal(interpreted.Words, compiled.Words);
    }

    [Fact]
    public void SwiBanksR13AndMovsPcLrRestoresUserMode()
    {
        var ram = new TestRam(
            0xEA000001, // 0x00: B start
            0xEAFFFFFE, // 0x04: B .
            0xE1B0F00E, // 0x08: MOVS pc,lr
            0xE3A0DC11, // 0x0C: start: MOV r13,#0x1100 (SVC stack)
            0xE3A00010, // MOV r0,#0x10
            0xE129F000, // MSR CPSR,r0 (User mode)
            0xE3A0DC22, // MOV r13,#0x2200 (User stack)
            0xEF000001, // 0x1C: SWI 1
            0xE1A0100D, // MOV r1,r13
            0xEAFFFFFE);
        var cpu = Create(ram, EmulatorTuning.Default);
        Assert.Equal(0xD3u, cpu.Cpsr);
        for (int i = 0; i < 6; i++) cpu.Step();

        Assert.Equal(0x08u, cpu.ProgramCounter);
        Assert.Equal(0x93u, cpu.Cpsr);
        Assert.Equal(0x1100u, cpu.ReadRegister(13));
        Assert.Equal(0x20u, cpu.ReadRegister(14));
        Assert.Equal(0x10u, cpu.State.CurrentSpsr);

        cpu.Step();
        cpu.Step();
        Assert.Equal(0x10u, cpu.Cpsr);
        Assert.Equal(0x2200u, cpu.ReadRegister(1));
        Assert.Equal(0x1100u, cpu.State.Svc[0]);
    }

    [Fact]
    public void SwiHleMultipliesVectorByMatrixAndLeavesOtherCommentsToTheVector()
    {
        const int One = 0x10000;
        var ram = new TestRam(
            0xEAFFFFFE, // 0x00
            0xEAFFFFFE, // 0x04
            0xEAFFFFFE, // 0x08: SWI vector
            0xEF050000, // 0x0C: SWI 0x50000, 3-vector x 3x3 matrix (dest=r0, vec=r1, mat=r2)
            0xEF050003); // 0x10: SWI 0x50003 (object form, not handled on the host)
        // vec = (1, 2, 0.5); mat rows (1,0,2), (0,3,0), (4,0,-1); dest = vec x mat.
        uint[] vec = [One, 2 * One, One / 2];
        uint[] mat = [One, 0, 2 * One, 0, 3 * One, 0, 4 * One, 0, unchecked((uint)-One)];
        vec.CopyTo(ram.Words, 0x1000 / 4);
        mat.CopyTo(ram.Words, 0x1100 / 4);
        var cpu = Create(ram, EmulatorTuning.Default with { SwiHle = true });
        cpu.ProgramCounter = 0x0C;
        cpu.WriteRegister(0, 0x1200);
        cpu.WriteRegister(1, 0x1000);
        cpu.WriteRegister(2, 0x1100);

        cpu.Step();
        Assert.Equal(0x10u, cpu.ProgramCounter);
        Assert.Equal(new uint[] { 3 * One, 6 * One, (uint)(One + One / 2) }, ram.Words[(0x1200 / 4)..(0x1200 / 4 + 3)]);
        Assert.Equal(1, cpu.SwiHleInstructions);

        cpu.Step();
        Assert.Equal(0x08u, cpu.ProgramCounter);
        Assert.Equal(0x13u, cpu.Cpsr & 0x1F);
    }
}
