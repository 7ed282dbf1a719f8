using System;
using System.Collections.Generic;
using System.IO;
using BraraTec.Lobby.Protocol;
using BraraTec.Machine;
using BraraTec.Video;

namespace BraraTec.Host.Netplay;

/// <summary>Creates and validates byte-exact machine states for MSG_SYNC_GAME.</summary>
public static class NetplayStateTransfer
{
    /// <param name="machine">Host machine already advanced to the negotiated frame.</param>
    /// <param name="discHash">
    /// Canonical hash of the mounted disc image bytes, used as the saved-state game identity.
    /// </param>
    public static NetplayStateMessage Capture(BraraTecMachine machine, string discHash)
    {
        ArgumentNullException.ThrowIfNull(machine);
        using var stream = new MemoryStream();
        machine.SaveState(stream, discHash);
        return new NetplayStateMessage(machine.FramesExecuted, FrameHasher.Hash(machine.Frame),
            stream.ToArray());
    }

    /// <param name="discHash">Client's verified disc hash used as the state identity.</param>
    public static bool TryApply(BraraTecMachine machine, NetplayStateMessage message, string discHash,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(message);
        error = null;
        try { machine.LoadState(message.Data, discHash); }
        catch (Exception ex) when (ex is InvalidDataException or IOException
            or ArgumentException or InvalidOperationException)
        {
            error = $"The transferred state could not be loaded: {ex.Message}";
            return false;
        }
        if (machine.FramesExecuted != message.StartFrame)
        {
            error = $"The transferred state starts at frame {machine.FramesExecuted}, "
                    + $"but the host announced {message.StartFrame}.";
            return false;
        }
        uint frameHash = FrameHasher.Hash(machine.Frame);
        if (frameHash != message.FrameHash)
        {
            error = $"The transferred state frame hash is 0x{frameHash:X8}, "
                    + $"but the host announced 0x{message.FrameHash:X8}.";
            return false;
        }
        if (machine.StateWarnings.Count > 0)
        {
            // LoadState deliberately has forward-compatible unknown-section behavior.
            // Netplay must still be totally synchronized, so any section skipped by this
            // binary is a hard error instead of a silently weaker equivalence claim.
            var warnings = new List<string>(machine.StateWarnings);
            error = $"The transferred state reported warnings: {string.Join("; ", warnings)}";
            return false;
        }
        return true;
    }
}
