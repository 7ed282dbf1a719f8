/*
 * Defines an immutable report with value equality for one probe run. It records success and error
 * text, the detected backend and API version, vsync state, source and output sizes, frame counts,
 * timing, and allocation totals.
 */
namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Parity, Present and Gpu are nullable, so readers must handle their absence. FilterFallback is
/// the only parameter with a default, so callers may omit it, and it must stay last.
/// </summary>
public sealed record GlProbeReport(
    bool Ok,
    string Error,
    string RequestedBackend,
    string Backend,
    string Vendor,
    string Renderer,
    string Api,
    int MajorVersion,
    int MinorVersion,
    int MaxTextureSize,
    bool SupportsIntegerTextures,
    bool SupportsVsync,
    bool VsyncRequested,
    bool VsyncActive,
    string VsyncBackend,
    int SourceWidth,
    int SourceHeight,
    int OutputWidth,
    int OutputHeight,
    string Filter,
    bool Offscreen,
    string CapturePath,
    GlProbeParity? Parity,
    int Frames,
    int WarmupFrames,
    double ElapsedSeconds,
    double Fps,
    long AllocatedBytes,
    long AllocatedBytesPerFrame,
    long RendererAllocatedBytes,
    long RendererAllocatedBytesPerFrame,
    long RendererOnlyAllocatedBytes,
    long RendererOnlyAllocatedBytesPerFrame,
    bool RendererMeasureAllocations,
    long RendererPresentAllocatedBytes,
    long UploadAllocatedBytes,
    long PaletteAllocatedBytes,
    long ScaleAllocatedBytes,
    GlProbeTiming? Present,
    GlProbeTiming? Gpu,
    bool FilterFallback = false);
