namespace BraraTec.Audio;

/// <summary>
/// C1 soft limiter for the final audio output.
/// Linear identity below <see cref="Threshold"/>; a tanh knee rising to <see cref="Ceiling"/> above it.
/// </summary>
public static class AudioSoftLimiter
{
    public const float Threshold = 0.8f;
    public const float Ceiling = 0.9f;

    public static float Limit(float value)
    {
        float magnitude = MathF.Abs(value);
        if (magnitude <= Threshold)
        {
            return value;
        }

        float width = Ceiling - Threshold;
        // Tanh of the excess over the 0.1 knee width approaches Ceiling; 0.85 maps to roughly
        // 0.846 and large inputs never exceed 0.9.
        float limited = Threshold + (MathF.Tanh((magnitude - Threshold) / width) * width);
        return value < 0f ? -limited : limited;
    }
}
