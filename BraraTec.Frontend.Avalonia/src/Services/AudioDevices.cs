namespace BraraTec.Frontend.Avalonia;

/// <summary>Audio output defaults shared by the window and the settings.</summary>
internal static class AudioDevices
{
    /// <summary>The output buffer before settings load; the same 100 ms the settings default to.</summary>
    public const int DefaultBufferMilliseconds = 100;
}
