/*
 * Declares recording quality and renderer choices, with Low and OpenGl as the zero defaults.
 */
namespace BraraTec.Host;

public enum VideoRecordingQuality
{
    Low,
    Medium,
    High,
}

public enum VideoRendererKind
{
    OpenGl,
    Vulkan,
    Software,
    Direct3D11,
}
