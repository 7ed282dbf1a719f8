using System.Runtime.InteropServices;
using BraraTec.Audio;
using BraraTec.Core;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Video;

namespace BraraTec.Host.Netplay;

/// <summary>Result from one authoritative lockstep machine tick.</summary>
/// <param name="Advanced">Whether the machine advanced to a new logical frame.</param>
/// <param name="Frame">The frame number after the tick attempt.</param>
/// <param name="FrameHash">32-bit hash of the assembled BGRA frame.</param>
/// <param name="AudioHash">32-bit hash of the packed SPU output produced by the tick.</param>
/// <param name="AudioSamples">Number of signed SPU stereo samples included in AudioHash.</param>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetplayFrameResult(
    bool Advanced,
    long Frame,
    uint FrameHash,
    uint AudioHash,
    long AudioSamples);

/// <summary>Runs a real <see cref="BraraTecMachine"/> in a two-player lockstep session.</summary>
public sealed class NetplayMachinePeer : IDisposable
{
    private readonly BraraTecMachine _machine;
    private readonly LockstepSession _session;
    private readonly NetplayPbusSource _pbus = new();
    private readonly NetplayAudioSink _audio;
    private FrameBuffer? _hashBuffer;

    /// <summary>Gets the most recently published logical frame, or -1 before any.</summary>
    public long LastPublishedFrame { get; private set; } = -1;

    /// <summary>Creates a peer-side bridge around an already booted and started machine.</summary>
    /// <param name="machine">Fully configured machine. It must already be booted and started.</param>
    /// <param name="session">Two-player lockstep session providing local and remote controllers.</param>
    /// <param name="audioOutput">Optional live audio output to forward every mixed sample to.</param>
    public NetplayMachinePeer(BraraTecMachine machine, LockstepSession session, IAudioSink? audioOutput = null)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(session);
        _machine = machine;
        _session = session;
        _audio = new NetplayAudioSink(audioOutput);
        // This replaces whatever PBUS source and audio sink the machine had. Dispose clears them
        // only while these same instances are still attached.
        _machine.PbusSource = _pbus;
        _machine.AudioSink = _audio;
    }

    /// <summary>Gets the lockstep session driving this peer.</summary>
    public LockstepSession Session => _session;

    /// <summary>Gets the audio hasher attached to the machine.</summary>
    public NetplayAudioSink Audio => _audio;

    /// <summary>Gets the most recently published frame hash.</summary>
    public uint LastPublishedFrameHash { get; private set; }

    /// <summary>Clears the audio hash before the first boot or after a host resync.</summary>
    public void ResetAudioHash()
    {
        _audio.Reset();
    }

    /// <summary>Attempts one authoritative deterministic machine tick.</summary>
    /// <returns>The tick result including frame number, video hash, and audio hash.</returns>
    public NetplayFrameResult RunFrame()
    {
        // When the step fails, the machine is not run and the frame hash is reported as 0. Callers
        // must check Advanced before comparing hashes.
        if (!_session.Step())
            return new NetplayFrameResult(false, _session.Frame, 0, _audio.Hash, _audio.SampleCount);

        // LockstepSession stores the input applied during the step. The frame number is the
        // zero-based logical frame about to run before Frame increments.
        long frame = _session.Frame - 1;
        // Controllers are ordered by physical player index, not by local and remote. This way both
        // peers feed identical ports, and swapping them on one side would make the machines
        // diverge.
        ControllerState firstPlayer = _session.LocalPlayerIndex == 0 ? _session.LocalInput : _session.RemoteInput;
        ControllerState secondPlayer = _session.LocalPlayerIndex == 0 ? _session.RemoteInput : _session.LocalInput;
        _pbus.SetControllers(firstPlayer, secondPlayer);

        // Controllers must be set before the frame runs, because the frame reads them during
        // emulation.
        _machine.RunFrame();

        // The audio values published with this frame are cumulative totals since the last
        // ResetAudioHash, not the output of this one frame.
        uint frameHash = HashFrame(_machine.Frame);
        _session.PublishHash(frame, frameHash, _audio.Hash, _audio.SampleCount);
        LastPublishedFrame = frame;
        LastPublishedFrameHash = frameHash;
        return new NetplayFrameResult(true, frame, frameHash, _audio.Hash, _audio.SampleCount) ;
    }

    /// <summary>Detaches the bridge from the machine without disposing the machine.</summary>
    public void Dispose()
    {
        // The reference check leaves alone any source or sink that another owner installed after
        // this bridge.
        if (ReferenceEquals(_machine.PbusSource, _pbus))
            _machine.PbusSource = null;
        if (ReferenceEquals(_machine.AudioSink, _audio))
            _machine.AudioSink = null;
    }

    private uint HashFrame(VdlFrame frame)
    {
        int width = frame.SourceWidth;
        int height = frame.SourceHeight;
        // The buffer is reallocated only when the source size changes, so a steady resolution
        // costs no allocation per frame.
        if (_hashBuffer is null || _hashBuffer.Width != width || _hashBuffer.Height != height)
            _hashBuffer = new FrameBuffer(width, height, PixelFormat.Bgra8888);
        // Hashing the assembled BGRA image at source size makes the hash independent of how the
        // host scales or presents the frame.
        FrameAssembler.Assemble(frame, _hashBuffer, width, height);
        return FrameHasher.HashBgra(_hashBuffer.PixelSpan);
    }
}
