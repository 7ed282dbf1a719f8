/*
 * Result records for a WAV analysis; duration is frames divided by sample rate, and zero for a
 * non-positive rate.
 */
namespace BraraTec.Audio;

public sealed record AudioFileInfo(
    string Path,
    int SampleRate,
    int Channels,
    int BitsPerSample,
    long Frames,
    long DataBytes)
{
    public double DurationSeconds => SampleRate <= 0 ? 0 : (double)Frames / SampleRate;
}

public sealed record AudioAnalysis(AudioFileInfo File, AudioStatistics Statistics);
