#version 450
// Vulkan port of the Vertex pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
// which regenerates ../src/VulkanShaders.cs. The push-constant block mirrors
// VulkanOffscreenRenderer.PushConstants (112 bytes, std430 offsets).

layout(push_constant) uniform PushConstants
{
    vec4 rect;
    vec2 outputSize;
    int sourceWidth;
    int sourceHeight;
    int filterMode;
    float scanline;
    float bloom;
    float bloomThreshold;
    float sharpness;
    int pad2;
    int pad3;
    int pad4;
    vec4 voidColor;
    vec4 voidAccent;
    int pattern;
    float patternScale;
    float patternTile;
    int pad5;
} pc;

void main()
{
    // Vertex ids 0 to 2 give corners (0,0), (2,0) and (0,2) in units of rect's size: one triangle
    // that covers rect. Vulkan clip-space Y grows downward like pixel rows, so Y is not flipped.
    uint id = uint(gl_VertexIndex);
    vec2 corner = vec2(float((id << 1u) & 2u), float(id & 2u));
    vec2 pixel = pc.rect.xy + (corner * pc.rect.zw);
    gl_Position = vec4(
        ((pixel.x / pc.outputSize.x) * 2.0) - 1.0,
        ((pixel.y / pc.outputSize.y) * 2.0) - 1.0,
        0.0,
        1.0);
}
