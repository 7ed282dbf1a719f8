#version 450
// Vulkan port of the Palette pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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
layout(set = 0, binding = 0) uniform usampler2D Pixels;
layout(set = 0, binding = 1) uniform sampler2D Clut;
layout(set = 0, binding = 2) uniform usampler2D LineParams;
#define Rect pc.rect
#define OutputSize pc.outputSize
#define SourceSize ivec2(pc.sourceWidth, pc.sourceHeight)
#define FilterMode pc.filterMode
#define Params vec4(pc.scanline, pc.bloom, pc.bloomThreshold, pc.sharpness)
#define VoidColor pc.voidColor
#define VoidAccent pc.voidAccent
#define Pattern pc.pattern
#define PatternScale pc.patternScale
#define PatternTile pc.patternTile

layout(location = 0) out vec4 FragColor;

vec2 PixelPosition() { return gl_FragCoord.xy; }

uint Expand5(uint value)
{
    return (value << 3u) | (value >> 2u);
}

vec3 FixedClut(uint pixel)
{
    uint r = (pixel >> 10u) & 0x1fu;
    uint g = (pixel >> 5u) & 0x1fu;
    uint b = pixel & 0x1fu;
    return vec3(float(Expand5(r)), float(Expand5(g)), float(Expand5(b))) / 255.0;
}

vec3 BackgroundColor(uint background)
{
    float r = float((background >> 16u) & 0xffu) / 255.0;
    float g = float((background >> 8u) & 0xffu) / 255.0;
    float b = float(background & 0xffu) / 255.0;
    return vec3(r, g, b);
}

void main()
{
    ivec2 coordinate = clamp(ivec2(PixelPosition()), ivec2(0, 0), SourceSize - 1);
    uint pixel = texelFetch(Pixels, coordinate, 0).r;
    uvec2 parameters = texelFetch(LineParams, ivec2(0, coordinate.y), 0).rg;
    uint background = parameters.x;
    uint outcontrol = parameters.y;

    vec3 color;
    if (pixel == 0u)
    {
        color = BackgroundColor(background);
    }
    else if ((outcontrol & 0x02000000u) != 0u && (pixel & 0x8000u) != 0u)
    {
        color = FixedClut(pixel);
    }
    else
    {
        uint indexR = (pixel >> 10u) & 0x1fu;
        uint indexG = (pixel >> 5u) & 0x1fu;
        uint indexB = pixel & 0x1fu;
        color = vec3(
            texelFetch(Clut, ivec2(int(indexR), coordinate.y), 0).r,
            texelFetch(Clut, ivec2(int(indexG), coordinate.y), 0).g,
            texelFetch(Clut, ivec2(int(indexB), coordinate.y), 0).b);
    }

    FragColor = vec4(color, 1.0);
}
