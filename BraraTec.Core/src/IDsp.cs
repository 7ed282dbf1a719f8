/*
 * Declares DSP control: reset, run state, data and instruction memory access, semaphore exchange,
 * and the value-returning Loop and FastRandom calls.
 */
namespace BraraTec.Core;

public interface IDsp
{
    void Reset();
    void SetRunning(bool running);

    void WriteMemory(int address, ushort value);

    void WriteInstructionMemory(int address, ushort value);
    ushort ReadInstructionMemory(int address);

    void ArmWriteSemaphore(uint value);
    uint ArmReadSemaphore();
    uint Loop();
    uint FastRandom();
}
