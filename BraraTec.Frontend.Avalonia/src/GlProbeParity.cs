/*
 * Immutable value bundling one comparison's outcome, differing-pixel count, two hashes and flip
 * flag.
 */
namespace BraraTec.Frontend.Avalonia;

public readonly record struct GlProbeParity(
    bool Compared,
    bool Matches,
    int DifferentPixels,
    uint CpuHash,
    uint GpuHash,
    bool VerticalFlip);
