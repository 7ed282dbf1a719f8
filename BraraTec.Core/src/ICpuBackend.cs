/*
 * Abstracts a CPU backend so callers can reset it, step it, access registers and save or load its
 * state.
 */
namespace BraraTec.Core;

public interface ICpuBackend
{
    uint ProgramCounter { get; set; }
    uint Cpsr { get; set; }
    long InstructionsExecuted { get; }
    void Reset();
    int Step();
    uint ReadRegister(int index);
    void WriteRegister(int index, uint value);
    void SaveState(IStateWriter writer);
    void LoadState(IStateReader reader);
}
