using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace BraraTec.Cli;

/// <summary>
/// Result of a structural and analytical inspection of a RIFF/WAVE PCM file.
/// </summary>
internal sealed record CliAudioResult(
    bool Ok,
    string? Path,
    int SampleRate,
    int Channels,
    int BitsPerSample,
    long Frames,
    double DurationSeconds,
    long DataBytes,
    int Peak,
    double Rms,
    long ClippedFrames,
    long SilentFrames,
    double DcOffsetLeft,
    double DcOffsetRight);

/// <summary>
/// Lists audio device names alongside a success flag.
/// </summary>
internal sealed record CliAudioDevicesResult(bool Ok, IReadOnlyList<string> Devices);
