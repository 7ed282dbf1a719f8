namespace BraraTec.Core;

/// <summary>
/// Named configurations of the accuracy-versus-speed trade-offs. A profile changes nothing
/// the data directory decides: BIOS, media slots and drive mounts are left untouched.
/// </summary>
/// <remarks>
/// Setting any profiled field by hand makes a previously fitting configuration
/// unrepresentable, so <see cref="Detect"/> reports <see cref="EmulationProfile.Custom"/>
/// afterwards rather than guessing which profile was intended.
/// </remarks>
public static class EmulationProfiles
{
    /// <summary>
    /// The Performance profile's CPU clock multiplier over the 12.5MHz reference clock.
    /// </summary>
    public const double PerformanceCpuClockMultiplier = 1.5;

    /// <summary>
    /// Returns the tuning realizing <paramref name="profile"/>. Non-profiled
    /// fields of <paramref name="tuning"/> are preserved; <see cref="EmulationProfile.Custom"/>
    /// returns the input unchanged.
    /// </summary>
    public static EmulatorTuning Apply(EmulationProfile profile, EmulatorTuning? tuning = null)
    {
        // Only the six fields set below change; every other field keeps the value from the input
        // or the default.
        EmulatorTuning baseTuning = tuning ?? EmulatorTuning.Default;
        return profile switch
        {
            EmulationProfile.Compatible => baseTuning with
            {
                ArmClock = EmulatorConstants.ArmClock,
                ArmTiming = ArmTimingMode.FreeDoCompatible,
                ClioTimers = ClioTimerMode.FreeDoCompatible,
                CelTiming = CelTimingMode.FreeDoCompatible,
                CdromTiming = CdromTimingMode.FreeDoCompatible,
                CdSpeed = CdSpeed.X2,
            },
            EmulationProfile.Accuracy => baseTuning with
            {
                ArmClock = EmulatorConstants.ArmClock,
                ArmTiming = ArmTimingMode.Arm60Datasheet,
                ClioTimers = ClioTimerMode.OperaScheduler,
                CelTiming = CelTimingMode.OperaBusy,
                CdromTiming = CdromTimingMode.OperaCycleBased,
                CdSpeed = CdSpeed.X2,
            },
            EmulationProfile.Performance => baseTuning with
            {
                ArmClock = (int)System.Math.Round(EmulatorConstants.ArmClock * PerformanceCpuClockMultiplier),
                ArmTiming = ArmTimingMode.FreeDoCompatible,
                ClioTimers = ClioTimerMode.FreeDoCompatible,
                CelTiming = CelTimingMode.FreeDoCompatible,
                CdromTiming = CdromTimingMode.FreeDoCompatible,
                CdSpeed = CdSpeed.X2,
            },
            EmulationProfile.Custom => baseTuning,
            _ => throw new System.ArgumentOutOfRangeException(nameof(profile), profile, "Unknown emulation profile."),
        };
    }

    /// <summary>
    /// Classifies a tuning against the profiles. A tuning equal to more than one
    /// profile, for example the default one matching <see cref="EmulationProfile.Compatible"/>
    /// at the default clock, reports the first in declaration order.
    /// </summary>
    public static EmulationProfile Detect(EmulatorTuning tuning)
    {
        System.ArgumentNullException.ThrowIfNull(tuning);
        // Order matters: Compatible is tested first so a tuning that also fits another profile
        // reports Compatible.
        foreach (EmulationProfile candidate in new[]
        {
            EmulationProfile.Compatible,
            EmulationProfile.Accuracy,
            EmulationProfile.Performance,
        })
        {
            if (Matches(candidate, tuning))
            {
                return candidate;
            }
        }

        return EmulationProfile.Custom;
    }

    /// <summary>Whether <paramref name="tuning"/> carries the profile's profiled values.</summary>
    public static bool Matches(EmulationProfile profile, EmulatorTuning tuning)
    {
        System.ArgumentNullException.ThrowIfNull(tuning);
        if (profile == EmulationProfile.Custom)
        {
            // Custom matches every tuning, which is why Detect leaves it out of the candidates and
            // uses it only as the fallback.
            return true;
        }

        // Applying the profile on top of the tuning itself gives a reference that differs only in
        // the profiled fields, so only those need comparing.
        EmulatorTuning reference = Apply(profile, tuning);
        return tuning.ArmTiming == reference.ArmTiming &&
            tuning.ClioTimers == reference.ClioTimers &&
            tuning.CelTiming == reference.CelTiming &&
            tuning.CdromTiming == reference.CdromTiming &&
            tuning.CdSpeed == reference.CdSpeed &&
            tuning.ArmClock == reference.ArmClock;
    }

    public static void Validate(EmulationProfile profile)
    {
        // Rejects out-of-range values cast to the enum, which a plain type check would let
        // through.
        if (profile is not (EmulationProfile.Compatible or EmulationProfile.Accuracy or
            EmulationProfile.Performance or EmulationProfile.Custom))
        {
            throw new System.ArgumentOutOfRangeException(nameof(profile), profile, "Unknown emulation profile.");
        }
    }
}
