namespace BraraTec.Host;

/// <summary>
/// Members run from Ok up to Fail; reordering changes their underlying values.
/// </summary>
public enum DoctorStatus
{
    Ok,
    Info,
    Warn,
    Fail
}

#if false // rival of EmulationHealthState in EmulationHealth.cs, which is built
public enum EmulationHealthState
{
    Idle,
    Good,
    Warning,
    Critical
}
#endif

public enum FrameSkipMode
{
    Off,
    Auto,
    OneInTwo,
    OneInThree,
    OneInFour,
    OneInFive
}

public enum NativeRuntimePlatform
{
    Windows,
    Linux,
    MacOS
}
