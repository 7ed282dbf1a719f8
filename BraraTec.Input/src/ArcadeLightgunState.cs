/*
 * Value records for arcade light gun and Orbatak trackball and button input. InputDeviceSet.Encode
 * normalizes or clamps them before writing.
 */
using System.Runtime.InteropServices;

namespace BraraTec.Input;

public readonly record struct ArcadeLightgunState(
    int X,
    int Y,
    bool Trigger,
    bool Service,
    bool Coins,
    bool Start,
    bool Holster,
    bool OffScreen)
{
    public static ArcadeLightgunState Empty => default;
    /// <summary>
    /// When off screen, a pulled trigger becomes a holster press, e.g. OffScreen with Trigger true
    /// gives Trigger false and Holster true.
    /// </summary>
    public ArcadeLightgunState Normalized()
    {
        if (!OffScreen)
        {
            return this;
        }
        return this with { Trigger = false, Holster = Holster || Trigger };
    }
}

[StructLayout(LayoutKind.Auto)]
public readonly record struct OrbatakTrackballState(int DeltaX, int DeltaY)
{
    public static OrbatakTrackballState Empty => default;
    /// <summary>
    /// Each delta is clamped to -24..24, e.g. (40, -5) becomes (24, -5).
    /// </summary>
    public OrbatakTrackballState Clamped()
        => new(Math.Clamp(DeltaX, -24, 24), Math.Clamp(DeltaY, -24, 24));
}

public readonly record struct OrbatakButtonsState(
    bool StartP1,
    bool StartP2,
    bool CoinP1,
    bool CoinP2,
    bool Service)
{
    public static OrbatakButtonsState Empty => default;
}
