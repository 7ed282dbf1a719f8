using System.Collections.Immutable;

namespace BraraTec.Core;

// High nibble is the DRAM size in MiB, low nibble the VRAM size in MiB.
public enum MemoryConfiguration
{
    /// <summary>
    /// For example, 0xE2 means 14 MiB DRAM and 2 MiB VRAM; 0xF1 means 15 MiB DRAM and 1 MiB VRAM.
    /// </summary>
    Dram2MbVram1Mb = 0x21,
    Dram4MbVram1Mb = 0x41,
    Dram8MbVram1Mb = 0x81,
    Dram15MbVram1Mb = 0xF1,
    Dram14MbVram2Mb = 0xE2,
    Dram2MbVram2Mb = 0x22,
    Dram4MbVram2Mb = 0x42,
    Dram8MbVram2Mb = 0x82,
}

public enum CdSpeed
{
    X1 = 1,
    X2 = 2,
    X4 = 4,
    X8 = 8,
    X16 = 16,
    X24 = 24,
    X32 = 32,
    /// <summary>
    /// Zero means no speed limit, so this value cannot be used as a multiplier.
    /// </summary>
    Unbounded = 0,
}

public enum MachineOptionKind
{
    Enum,
    Number,
    Boolean,
    Flags,
    Seed,
}
