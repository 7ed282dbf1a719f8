using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Machine;
using BraraTec.Scripting;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using Serilog;
using Serilog.Events;
using System.Threading;

namespace BraraTec.Cli;

internal static partial class Program
{
    // Repeat of the BiosLoadResult in Program.Options.cs, which is built.
#if false
    private sealed record BiosLoadResult(
        BiosImage Image,
        string PrimaryPath,
        string SecondaryPath,
        BiosSelection Selection,
        string Source);
#endif

    private sealed class TraceStopException : Exception
    {
        public TraceStopException()
        {
        }

        public TraceStopException(string message)
            : base(message)
        {
        }

        public TraceStopException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    private sealed class TraceLimitReachedException : Exception
    {
        public TraceLimitReachedException()
        {
        }

        public TraceLimitReachedException(string message)
            : base(message)
        {
        }

        public TraceLimitReachedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    private sealed record NvramSelection(
        string Path,
        string Mode,
        int NvramVersion,
        IReadOnlyList<string> Fallbacks);

    private sealed class AudioOutput : IDisposable
    {
        private readonly WavAudioSink? _wav;
        private readonly OpenAlAudioOutput? _openAl;
        private readonly IAudioSink? _live;
        private readonly HashingAudioSink? _hashing;

        internal AudioOutput(
            WavAudioSink? wav,
            OpenAlAudioOutput? openAl,
            bool hashAudio = false,
            bool swapChannels = false)
        {
            _wav = wav;
            _openAl = openAl;
            if (openAl is not null)
            {
                _live = swapChannels ? new ChannelSwapAudioSink(openAl) : openAl;
            }

            if (hashAudio)
            {
                // Hashing wraps the WAV sink when one exists, otherwise the live sink; with
                // neither present, upstream is null.
                IAudioSink upstream = _wav is IAudioSink wavUpstream
                    ? wavUpstream
                    : _live!;
                _hashing = new HashingAudioSink(upstream);
            }
        }

        /// <summary>
        /// Precedence matches the constructor: hashing first, then WAV, then live output, so audio
        /// reaches only one of WAV or live when both are given.
        /// </summary>
        internal IAudioSink Sink => _hashing ?? (_wav is IAudioSink wavSink ? wavSink : _live!);

        internal uint? Hash => _hashing?.Hash;

        /// <summary>
        /// Without hashing or WAV, the count includes dropped samples so it reflects everything
        /// produced rather than only what was played.
        /// </summary>
        internal long SampleCount =>
            _hashing?.SampleCount ??
            _wav?.SampleCount ??
            (_openAl?.SamplesPushed ?? 0L) + (_openAl?.SamplesDropped ?? 0L);

        internal AudioStatistics? Statistics => _wav?.Statistics;

        internal OpenAlAudioOutput? OpenAl => _openAl;

        /// <summary>
        /// The channel-swap and hashing wrappers are not disposed; only the underlying WAV and
        /// OpenAL outputs own resources here.
        /// </summary>
        public void Dispose()
        {
            _wav?.Dispose();
            _openAl?.Dispose();
        }
    }

    private static class RealtimeTimer
    {
        private static int _depth;

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);

        internal static void Begin()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            // The depth counter lets nested Begin/End pairs share one 1 ms period request; only
            // the first Begin and the last End call winmm, so every Begin needs a matching End.
            if (Interlocked.Increment(ref _depth) == 1)
            {
                timeBeginPeriod(1);
            }
        }

        internal static void End()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            if (Interlocked.Decrement(ref _depth) == 0)
            {
                timeEndPeriod(1);
            }
        }
    }

    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;

        public InlineProgress(Action<T> report)
        {
            _report = report;
        }

        public void Report(T value)
        {
            _report(value);
        }
    }

    private sealed class ParsedOptions
    {
        internal Dictionary<string, string?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        internal static readonly HashSet<string> BooleanOptions = new(StringComparer.OrdinalIgnoreCase)
        {
            "--all", "--allow-patched", "--allow-unsigned-discs", "--audio-hash",
            "--audio-swap", "--cheat-auto", "--clio-timer-stats",
            "--cycle-classes", "--disabled", "--dry-run", "--fix", "--force", "--high-res",
            "--include-known", "--json", "--latency", "--list", "--list-locales", "--movie-no-state",
            "--movie-verify", "--mute-cd", "--no-game-fixes", "--no-recursive",
            "--no-update-check", "--opera-dipir", "--opera-soft-reset", "--overwrite",
            "--prefer-anvil", "--prefetch", "--realtime", "--recursive",
            "--require-kanji", "--state-hash", "--stop-invalid", "--swi-comments",
            "--swi-hle", "--true-2x"
        };

        internal bool Json { get; set; }
        internal string? Positional { get; set; }

        internal string? Get(string name) => Values.TryGetValue(name, out var value) ? value : null;

        internal int GetInt(string name, int fallback)
        {
            var value = Get(name);
            if (value is null)
            {
                return fallback;
            }
            // A 0x prefix is parsed as unsigned hex and cast, so 0xFFFFFFFF yields -1; without the
            // prefix, decimal is used.
            return value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? (int)uint.Parse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(value, CultureInfo.InvariantCulture);
        }

        internal uint? GetUInt32(string name, uint? fallback)
        {
            var value = Get(name);
            // Like GetInt, a 0x prefix is read as hex; without it, decimal is used.
            return value is null
                ? fallback
                : value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? uint.Parse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : uint.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}

internal static class Arm
{
    /// <summary>
    /// Condition field 14 means the instruction always executes.
    /// </summary>
    private const uint Al = 14;

    internal static uint Mov(int rd, uint value) => DpImmediate(opcode: 0b1101, rd, rn: 0, value);
    internal static uint Mvn(int rd, uint value) => DpImmediate(opcode: 0b1111, rd, rn: 0, value);
    internal static uint AddImmediate(int rd, int rn, uint value) =>
        DpImmediate(opcode: 0b0100, rd, rn, value);

    /// <summary>
    /// Encodes a pre-indexed word store with the add bit set, so only positive offsets up to 0xFFF
    /// are expressible; higher bits are dropped by the mask.
    /// </summary>
    internal static uint StrImmediate(int rd, int rn, int offset) =>
        (Al << 28) | (uint)(0b0101_1000 << 20 | rn << 16 | rd << 12 | offset & 0xfff);

    internal static uint Branch(uint target, uint pc)
    {
        // ARM branch offsets are relative to the instruction address plus 8 and count words,
        // keeping 24 bits. Example: pc 0x1000, target 0x2000 gives (0x2000-0x1008)>>2 = 0x3FE.
        uint offset = ((target - (pc + 8)) >> 2) & 0x00ff_ffff;
        return (Al << 28) | 0b101u << 25 | offset;
    }

    private static uint DpImmediate(int opcode, int rd, int rn, uint immediate) =>
        (Al << 28) | (uint)(0b001 << 25 | opcode << 21 | rn << 16 | rd << 12) | EncodeImmediate(immediate);

    /// <summary>
    /// Finds an even rotation that brings the value into 8 bits. The encoded field stores rotate in
    /// bits 8-11 and the byte in bits 0-7; the processor rotates right by twice the field. Example:
    /// 0xFF000000 rotated left by 8 gives 0xFF with rotate 4.
    /// </summary>
    private static uint EncodeImmediate(uint value)
    {
        for (int rotate = 0; rotate < 16; rotate++)
        {
            uint candidate = RotateLeft(value, rotate * 2);
            if ((candidate & 0xffff_ff00) == 0)
            {
                return (uint)(rotate << 8) | candidate;
            }
        }

        // Values such as 0x101 have set bits spanning more than 8 positions under every even
        // rotation, so they cannot be encoded; callers must split them or use another instruction.
        throw new ArgumentException($"The value 0x{value:x8} cannot be encoded as an ARM immediate.", nameof(value));
    }

    private static uint RotateLeft(uint value, int count)
    {
        // Masking keeps the shift count in 0..31, and zero is handled separately because shifting
        // a uint right by 32 is masked to 0 in C# and would return value | value.
        count &= 31;
        return count == 0 ? value : (value << count) | (value >> (32 - count));
    }
}
