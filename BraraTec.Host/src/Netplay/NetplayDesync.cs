using System.Runtime.InteropServices;

namespace BraraTec.Host.Netplay;

/// <summary>A frame-state or audio mismatch between the local and remote peer at one frame.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct NetplayDesync(
    long Frame,
    uint LocalFrameHash,
    uint RemoteFrameHash,
    uint LocalAudioHash,
    uint RemoteAudioHash,
    long LocalAudioSamples,
    long RemoteAudioSamples);
