namespace BraraTec.Audio
{
    using System;
    using System.IO;
    using BraraTec.Core;

    /// <summary>
    /// Writes original interleaved stereo s16 PCM to a PCM-WAV file.
    /// </summary>
    /// <remarks>Pass a sink to a replay commit, render once, then dispose it before comparing or
    /// playing the file. Sampling is fixed at 44.1 kHz and no format conversion or filtering is
    /// applied. The optional limit truncates further samples without changing simulated-time
    /// accounting. This class is not synchronized.</remarks>
    public sealed class WavAudioSink : IAudioSink, IDisposable
    {
        private readonly Pcm16WavWriter _writer;
        private readonly long _maxSamples;
        private long _sampleCount;
        private readonly AudioStatistics _statistics = new AudioStatistics();

        /// <summary>
        /// Creates a sink that writes the first requested stereo frames into one WAV stream.
        /// </summary>
        /// <param name="path">Output path.</param>
        /// <param name="maxSamples">Optional maximum number of stereo frames; zero disables the limit.</param>
        /// <exception cref="ArgumentException">The path is null, empty, or all whitespace.</exception>
        /// <exception cref="IOException">The file cannot be created.</exception>
        public WavAudioSink(string path, long maxSamples = 0)
        {
            _writer = new Pcm16WavWriter(path, OpenAlAudioOutput.OutputSampleRate);
            // Zero or a negative limit becomes long.MaxValue, so one comparison in PushSample
            // covers both cases.
            _maxSamples = maxSamples > 0 ? maxSamples : long.MaxValue;
        }

        /// <summary>Number of stereo frames accepted and written by this sink. This is not a monotonically reset physical sample index.</summary>
        public long SampleCount => _sampleCount;
        /// <summary>Number of PCM data bytes written before the WAV header is finalized.</summary>
        public long DataBytes => _writer.DataBytes;
        /// <summary>
        /// Aggregate peak/clipping statistics for the accepted, finite stereo frames.
        /// </summary>
        public AudioStatistics Statistics => _statistics;

        /// <summary>
        /// Writes one packed stereo frame unless the configured maximum has been reached.
        /// Packing is little-endian: low bits hold left, high bits hold right.
        /// </summary>
        public void PushSample(uint packedSample)
        {
            // Frames past the limit are dropped silently; they are neither written, counted, nor
            // included in statistics.
            if (_sampleCount >= _maxSamples) return;
            var sample = AudioSample.FromPacked(packedSample);
            _writer.WriteSample(sample.Left, sample.Right);
            // Incremented only after the write, so a throwing write leaves the count matching the
            // frames stored.
            _sampleCount++;
            // Statistics see only frames that were written, keeping them consistent with
            // SampleCount.
            _statistics.Add(sample.Left, sample.Right);
        }

        /// <summary>
        /// Retains the existing file and current count. Call once before a replay/render pass.
        /// This sink is not a live capture device.
        /// </summary>
        public void Reset()
        {
            // Callers should create a new sink for each replay commit; keep the current file and count here.
        }

        /// <summary>
        /// Finalizes the WAV header and closes the file. Dispose exactly once after the final pass.
        /// </summary>
        public void Dispose()
        {
            // The header is finalized here; until this runs the file's recorded sizes cannot be
            // relied on.
            _writer.Dispose();
        }
    }
}
