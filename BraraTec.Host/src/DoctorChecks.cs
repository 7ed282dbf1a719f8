namespace BraraTec.Host;

#if false // rival of DoctorStatus in DiagnosticsModels.cs, which is built
/// <summary>Outcome of a `--doctor` posture check.</summary>
public enum DoctorStatus
{
    /// <summary>The check passed.</summary>
    Pass,

    /// <summary>A non-fatal posture problem was found.</summary>
    Warn,

    /// <summary>A fatal posture problem was found.</summary>
    Fail
}
#endif

/// <summary>One `--doctor` posture-check result.</summary>
public sealed record DoctorCheck(string Name, DoctorStatus Status, string Detail);
