#version 450
// Vulkan port of the FsrEasu pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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

vec3 Tap(ivec2 p)
{
    return texelFetch(Expanded, clamp(p, ivec2(0, 0), SourceSize - 1), 0).rgb;
}

float Luminance(vec3 c)
{
    return (c.r * 0.5) + c.g + (c.b * 0.5);
}

void AccumulateTap(
    inout vec3 color,
    inout float weight,
    vec2 offset,
    vec2 direction,
    vec2 scale,
    float lobe,
    float clipValue,
    vec3 tapColor)
{
    vec2 v = vec2(
        (offset.x * direction.x) + (offset.y * direction.y),
        (offset.x * (-direction.y)) + (offset.y * direction.x));
    v *= scale;
    float d2 = min(dot(v, v), clipValue);
    float wB = (2.0 / 5.0) * d2 - 1.0;
    float wA = lobe * d2 - 1.0;
    wB *= wB;
    wA *= wA;
    wB = (25.0 / 16.0) * wB - ((25.0 / 16.0) - 1.0);
    float w = wB * wA;
    color += tapColor * w;
    weight += w;
}

void AccumulateDirection(
    inout vec2 direction,
    inout float len,
    vec2 pp,
    float w,
    float lA,
    float lB,
    float lC,
    float lD,
    float lE)
{
    float dc = lD - lC;
    float cb = lC - lB;
    float lenX = max(abs(dc), abs(cb));
    lenX = 1.0 / max(lenX, 1e-6);
    float dirX = lD - lB;
    direction.x += dirX * w;
    lenX = clamp(abs(dirX) * lenX, 0.0, 1.0);
    lenX *= lenX;
    len += lenX * w;

    float ec = lE - lC;
    float ca = lC - lA;
    float lenY = max(abs(ec), abs(ca));
    lenY = 1.0 / max(lenY, 1e-6);
    float dirY = lE - lA;
    direction.y += dirY * w;
    lenY = clamp(abs(dirY) * lenY, 0.0, 1.0);
    lenY *= lenY;
    len += lenY * w;
}

void main()
{
    ivec2 ip = ivec2(PixelPosition());
    vec2 pp = (vec2(ip) * vec2(SourceSize) / OutputSize)
        + ((vec2(0.5, 0.5) * vec2(SourceSize) / OutputSize) - vec2(0.5, 0.5));
    vec2 fp = floor(pp);
    pp -= fp;
    ivec2 f = ivec2(fp);

    vec3 b = Tap(f + ivec2(0, -1));
    vec3 c = Tap(f + ivec2(1, -1));
    vec3 e = Tap(f + ivec2(-1, 0));
    vec3 f0 = Tap(f + ivec2(0, 0));
    vec3 g = Tap(f + ivec2(1, 0));
    vec3 h = Tap(f + ivec2(2, 0));
    vec3 i = Tap(f + ivec2(-1, 1));
    vec3 j = Tap(f + ivec2(0, 1));
    vec3 k = Tap(f + ivec2(1, 1));
    vec3 l = Tap(f + ivec2(2, 1));
    vec3 n = Tap(f + ivec2(0, 2));
    vec3 o = Tap(f + ivec2(1, 2));

    float bL = Luminance(b);
    float cL = Luminance(c);
    float eL = Luminance(e);
    float fL = Luminance(f0);
    float gL = Luminance(g);
    float hL = Luminance(h);
    float iL = Luminance(i);
    float jL = Luminance(j);
    float kL = Luminance(k);
    float lL = Luminance(l);
    float nL = Luminance(n);
    float oL = Luminance(o);

    vec2 direction = vec2(0.0, 0.0);
    float len = 0.0;
    AccumulateDirection(direction, len, pp, (1.0 - pp.x) * (1.0 - pp.y), bL, eL, fL, gL, jL);
    AccumulateDirection(direction, len, pp, pp.x * (1.0 - pp.y), cL, fL, gL, hL, kL);
    AccumulateDirection(direction, len, pp, (1.0 - pp.x) * pp.y, fL, iL, jL, kL, nL);
    AccumulateDirection(direction, len, pp, pp.x * pp.y, gL, jL, kL, lL, oL);

    vec2 dir2 = direction * direction;
    float dirR = dir2.x + dir2.y;
    if (dirR < (1.0 / 32768.0))
    {
        direction = vec2(1.0, 0.0);
    }
    else
    {
        direction *= inversesqrt(dirR);
    }

    len *= 0.5;
    len *= len;
    float stretch = dot(direction, direction) / max(abs(direction.x), abs(direction.y));
    vec2 length2 = vec2(1.0 + (stretch - 1.0) * len, 1.0 - 0.5 * len);
    float lobe = 0.5 + (((1.0 / 4.0) - 0.04) - 0.5) * len;
    float clipValue = 1.0 / max(lobe, 1e-6);

    vec3 min4 = min(min(f0, k), min(j, g));
    vec3 max4 = max(max(f0, k), max(j, g));

    vec3 color = vec3(0.0, 0.0, 0.0);
    float weight = 0.0;
    AccumulateTap(color, weight, vec2(0.0, -1.0) - pp, direction, length2, lobe, clipValue, b);
    AccumulateTap(color, weight, vec2(1.0, -1.0) - pp, direction, length2, lobe, clipValue, c);
    AccumulateTap(color, weight, vec2(-1.0, 1.0) - pp, direction, length2, lobe, clipValue, i);
    AccumulateTap(color, weight, vec2(0.0, 1.0) - pp, direction, length2, lobe, clipValue, j);
    AccumulateTap(color, weight, vec2(0.0, 0.0) - pp, direction, length2, lobe, clipValue, f0);
    AccumulateTap(color, weight, vec2(-1.0, 0.0) - pp, direction, length2, lobe, clipValue, e);
    AccumulateTap(color, weight, vec2(1.0, 1.0) - pp, direction, length2, lobe, clipValue, k);
    AccumulateTap(color, weight, vec2(2.0, 1.0) - pp, direction, length2, lobe, clipValue, l);
    AccumulateTap(color, weight, vec2(2.0, 0.0) - pp, direction, length2, lobe, clipValue, h);
    AccumulateTap(color, weight, vec2(1.0, 0.0) - pp, direction, length2, lobe, clipValue, g);
    AccumulateTap(color, weight, vec2(1.0, 2.0) - pp, direction, length2, lobe, clipValue, o);
    AccumulateTap(color, weight, vec2(0.0, 2.0) - pp, direction, length2, lobe, clipValue, n);

    FragColor = vec4(min(max4, max(min4, color / max(weight, 1e-6))), 1.0);
}
