namespace BraraTec.Host;

/// <summary>Thin backend over the OS “keep screen on” mechanism.</summary>
public interface IDisplaySleepBackend
{
    /// <summary>
    /// Check IsSupported before Acquire; backends without an OS mechanism report false here.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Request display-required + system-required. Returns false if the OS refused.</summary>
    bool Acquire();

    /// <summary>Clear our keep-awake; safe when nothing was acquired.</summary>
    void Release();
}
