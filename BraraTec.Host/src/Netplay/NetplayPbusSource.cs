/*
 * Feeds controller states into the PBUS polling interface. NetplayPbusSource fills two controller
 * slots and forwards GetPbusData to an inner PbusSource. NetplaySessionPbusSource steps a
 * LockstepSession on Advance and remembers whether that step worked. On each poll it maps the
 * session's local and remote inputs to player slots by LocalPlayerIndex. Advance must run before
 * GetPbusData, since until a step succeeds every poll reports empty controllers.
 */
using BraraTec.Core;
using BraraTec.Input;

namespace BraraTec.Host.Netplay;

public sealed class NetplayPbusSource : IPbusSource
{
    readonly PbusSource _inner = new();

    /// <summary>
    /// Sets slot 0 to player 1 and slot 1 to player 2 on every call, overwriting both.
    /// </summary>
    public void SetControllers(ControllerState player1, ControllerState player2)
    {
        _inner[0] = player1;
        _inner[1] = player2;
    }

    public int GetPbusData(Span<byte> destination)
        => _inner.GetPbusData(destination);
}

/// <summary>
/// Lockstep adapter between the PBUS polling boundary and netplay inputs,
/// retaining the last stepped controller frame between advances.
/// </summary>
public sealed class NetplaySessionPbusSource : IPbusSource
{
    readonly NetplayPbusSource _pbus = new();

    public NetplaySessionPbusSource(LockstepSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        Session = session;
    }

    public LockstepSession Session { get; }
    /// <summary>
    /// Starts false, so polls made before the first Advance get empty controllers.
    /// </summary>
    public bool LastStepSucceeded { get; private set; }

    public bool Advance()
    {
        LastStepSucceeded = Session.Step();
        return LastStepSucceeded;
    }

    public int GetPbusData(Span<byte> destination)
    {
        // After a failed step both players read as ControllerState.Empty, not the inputs from the
        // last good step.
        if (!LastStepSucceeded)
        {
            _pbus.SetControllers(ControllerState.Empty, ControllerState.Empty);
            return _pbus.GetPbusData(destination);
        }

        ControllerState player1;
        ControllerState player2;
        // A local index of 0 puts local input in player 1's slot; any other index puts it in
        // player 2's.
        if (Session.LocalPlayerIndex == 0)
        {
            player1 = Session.LocalInput;
            player2 = Session.RemoteInput;
        }
        else
        {
            player1 = Session.RemoteInput;
            player2 = Session.LocalInput;
        }
        _pbus.SetControllers(player1, player2);
        return _pbus.GetPbusData(destination);
    }
}
