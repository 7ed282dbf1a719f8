#version 450
// Vulkan port of the Hqx pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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
layout(set = 0, binding = 0) uniform sampler2D Expanded;
layout(set = 0, binding = 1) uniform usampler2D Rules;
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

uvec3 FetchColor(ivec2 p)
{
    vec3 color = texelFetch(Expanded, clamp(p, ivec2(0, 0), SourceSize - 1), 0).rgb;
    return uvec3(round(color * 255.0));
}

ivec3 ToYuv(uvec3 color)
{
    int r = int(color.r);
    int g = int(color.g);
    int b = int(color.b);
    int y = int(trunc((0.299 * float(r)) + (0.587 * float(g)) + (0.114 * float(b))));
    int u = (int(trunc((-0.169 * float(r)) - (0.331 * float(g)) + (0.5 * float(b)))) + 128) & 255;
    int v = (int(trunc((0.5 * float(r)) - (0.419 * float(g)) - (0.081 * float(b)))) + 128) & 255;
    return ivec3(y, u, v);
}

bool YuvDiff(ivec3 a, ivec3 b)
{
    return abs(a.x - b.x) > 48
        || abs(a.y - b.y) > 7
        || abs(a.z - b.z) > 6;
}

uvec3 PickColor(
    uvec3 c0, uvec3 c1, uvec3 c2,
    uvec3 c3, uvec3 c4, uvec3 c5,
    uvec3 c6, uvec3 c7, uvec3 c8,
    int index)
{
    if (index == 0) { return c0; }
    if (index == 1) { return c1; }
    if (index == 2) { return c2; }
    if (index == 3) { return c3; }
    if (index == 4) { return c4; }
    if (index == 5) { return c5; }
    if (index == 6) { return c6; }
    if (index == 7) { return c7; }
    return c8;
}

void main()
{
    ivec2 outCoord = ivec2(PixelPosition());
    int scale = FilterMode;
    ivec2 sourceCoord = outCoord / scale;
    int subpixel = ((outCoord.y % scale) * scale) + (outCoord.x % scale);

    uvec3 c0 = FetchColor(sourceCoord + ivec2(-1, -1));
    uvec3 c1 = FetchColor(sourceCoord + ivec2(0, -1));
    uvec3 c2 = FetchColor(sourceCoord + ivec2(1, -1));
    uvec3 c3 = FetchColor(sourceCoord + ivec2(-1, 0));
    uvec3 c4 = FetchColor(sourceCoord);
    uvec3 c5 = FetchColor(sourceCoord + ivec2(1, 0));
    uvec3 c6 = FetchColor(sourceCoord + ivec2(-1, 1));
    uvec3 c7 = FetchColor(sourceCoord + ivec2(0, 1));
    uvec3 c8 = FetchColor(sourceCoord + ivec2(1, 1));

    ivec3 y0 = ToYuv(c0);
    ivec3 y1 = ToYuv(c1);
    ivec3 y2 = ToYuv(c2);
    ivec3 y3 = ToYuv(c3);
    ivec3 y4 = ToYuv(c4);
    ivec3 y5 = ToYuv(c5);
    ivec3 y6 = ToYuv(c6);
    ivec3 y7 = ToYuv(c7);
    ivec3 y8 = ToYuv(c8);

    uint pattern = 0u;
    if (c0 != c4 && YuvDiff(y0, y4)) { pattern |= 1u; }
    if (c1 != c4 && YuvDiff(y1, y4)) { pattern |= 2u; }
    if (c2 != c4 && YuvDiff(y2, y4)) { pattern |= 4u; }
    if (c3 != c4 && YuvDiff(y3, y4)) { pattern |= 8u; }
    if (c5 != c4 && YuvDiff(y5, y4)) { pattern |= 16u; }
    if (c6 != c4 && YuvDiff(y6, y4)) { pattern |= 32u; }
    if (c7 != c4 && YuvDiff(y7, y4)) { pattern |= 64u; }
    if (c8 != c4 && YuvDiff(y8, y4)) { pattern |= 128u; }

    bool condition0 = YuvDiff(y1, y3);
    bool condition1 = YuvDiff(y1, y5);
    bool condition2 = YuvDiff(y3, y7);
    bool condition3 = YuvDiff(y5, y7);

    int rowOffset = scale == 2 ? 0 : (scale == 3 ? 4 : 13);
    uvec2 pair = texelFetch(Rules, ivec2(int(pattern), rowOffset + subpixel), 0).rg;
    uint rule = pair.x;
    uint condition = (rule >> 27u) & 7u;
    if (condition != 7u)
    {
        bool selected = condition == 0u
            ? condition0
            : (condition == 1u ? condition1 : (condition == 2u ? condition2 : condition3));
        if (selected)
        {
            rule = pair.y;
        }
    }

    uint weight0 = rule & 15u;
    uint index0 = (rule >> 4u) & 15u;
    uint weight1 = (rule >> 8u) & 15u;
    uint index1 = (rule >> 12u) & 15u;
    uint weight2 = (rule >> 16u) & 15u;
    uint index2 = (rule >> 20u) & 15u;
    uint shift = (rule >> 24u) & 7u;

    uvec3 sum = PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, int(index0)) * weight0
        + PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, int(index1)) * weight1
        + PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, int(index2)) * weight2;
    uvec3 rgb = sum >> shift;
    FragColor = vec4(vec3(rgb) / 255.0, 1.0);
}
