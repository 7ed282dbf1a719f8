namespace BraraTec.Audio
{
    using BraraTec.Core;

    /// <summary>
    /// Forwards stereo samples to two audio sinks in order.
    /// </summary>
    /// <remarks>Supply the playback sink as the first argument and an archival sink such as
    /// <see cref="WavAudioSink"/> as the second. Use one tee per replay commit. This class is not
    /// synchronized and does not own either sink.</remarks>
    public sealed class TeeAudioSink : IAudioSink
    {
        private readonly IAudioSink _first;
        private readonly IAudioSink _second;

        /// <summary>
        /// Creates a tee from two existing sinks. Either sink may be null.
        /// </summary>
        /// <param name="first">Playback sink or null.</param>
        /// <param name="second">Recording/analysis sink or null.</param>
        public TeeAudioSink(IAudioSink? first, IAudioSink? second)
        {
            // Null is stored as given; every call below uses ?. so a missing sink is skipped.
            _first = first!;
            _second = second!;
        }

        /// <summary>
        /// Forwards one packed stereo frame to both non-null sinks.
        /// </summary>
        public void PushSample(uint packedSample)
        {
            // The first sink always receives a frame before the second, so playback is fed ahead
            // of recording.
            _first?.PushSample(packedSample);
            _second?.PushSample(packedSample);
        }

        /// <summary>
        /// Resets both non-null sinks.
        /// </summary>
        public void Reset()
        {
            // Reset follows the same order as PushSample and never disposes either sink.
            _first?.Reset();
            _second?.Reset();
        }
    }
}
