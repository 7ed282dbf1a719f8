namespace BraraTec.Cpu;

/// <summary>Instruction classes of <see cref="ArmDecoder.Classify"/>; the values index telemetry arrays.</summary>
public enum ArmInstructionClass
{
    DataProcessing,
    Multiply,
    Swap,
    SingleDataTransfer,
    BlockTransfer,
    Branch,
    SoftwareInterrupt,
    Coprocessor,
    Undefined,
}

/// <summary>Instructions and cycles counted for one instruction class.</summary>
public sealed record ArmCycleClassUsage(ArmInstructionClass InstructionClass, long Instructions, long Cycles)
{
    public double CyclesPerInstruction => Instructions == 0 ? 0 : (double)Cycles / Instructions;
}

/// <summary>How often one SWI comment field was executed.</summary>
public sealed record ArmSwiCommentUsage(uint Comment, long Count);
