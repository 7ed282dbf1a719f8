#version 450
// Vulkan port of the Scale pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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

float PickWeight(vec4 weights, int index)
{
    if (index == 0) { return weights.x; }
    if (index == 1) { return weights.y; }
    if (index == 2) { return weights.z; }
    return weights.w;
}

void main()
{
    vec2 position = PixelPosition();
    vec2 uv = (position - Rect.xy) / Rect.zw;
    if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
    {
        FragColor = vec4(VoidColor.rgb, 1.0);
        return;
    }

    if (FilterMode == 3)
    {
        vec2 coord = (uv * vec2(SourceSize)) - 0.5;
        vec2 base = floor(coord);
        vec2 fraction = coord - base;
        float f2x = fraction.x * fraction.x;
        float f3x = f2x * fraction.x;
        float f2y = fraction.y * fraction.y;
        float f3y = f2y * fraction.y;
        vec4 wx = vec4(
            (-0.5 * f3x) + f2x - (0.5 * fraction.x),
            (1.5 * f3x) - (2.5 * f2x) + 1.0,
            (-1.5 * f3x) + (2.0 * f2x) + (0.5 * fraction.x),
            (0.5 * f3x) - (0.5 * f2x));
        vec4 wy = vec4(
            (-0.5 * f3y) + f2y - (0.5 * fraction.y),
            (1.5 * f3y) - (2.5 * f2y) + 1.0,
            (-1.5 * f3y) + (2.0 * f2y) + (0.5 * fraction.y),
            (0.5 * f3y) - (0.5 * f2y));
        vec3 sum = vec3(0.0, 0.0, 0.0);
        for (int y = -1; y <= 2; y++)
        {
            for (int x = -1; x <= 2; x++)
            {
                ivec2 tap = clamp(
                    ivec2(base) + ivec2(x, y),
                    ivec2(0, 0),
                    SourceSize - 1);
                float weight = PickWeight(wx, x + 1) * PickWeight(wy, y + 1);
                sum += texelFetch(Expanded, tap, 0).rgb * weight;
            }
        }

        FragColor = vec4(clamp(sum, 0.0, 1.0), 1.0);
        return;
    }

    if (FilterMode == 0)
    {
        ivec2 source = clamp(
            ivec2(floor(uv * vec2(SourceSize))),
            ivec2(0, 0),
            SourceSize - 1);
        FragColor = vec4(texelFetch(Expanded, source, 0).rgb, 1.0);
        return;
    }

    if (FilterMode == 1)
    {
        vec2 texel = uv * vec2(SourceSize);
        vec2 texelFloored = floor(texel);
        vec2 texelFraction = fract(texel);
        vec2 scale = max(floor(Rect.zw / vec2(SourceSize)), vec2(1.0, 1.0));
        vec2 regionRange = vec2(0.5, 0.5) - (vec2(0.5, 0.5) / scale);
        vec2 centerDistance = texelFraction - vec2(0.5, 0.5);
        vec2 blended = (centerDistance - clamp(centerDistance, -regionRange, regionRange))
            * scale + vec2(0.5, 0.5);
        uv = (texelFloored + blended) / vec2(SourceSize);
    }

    if (FilterMode == 2 || FilterMode == 4)
    {
        vec2 centered = (uv * 2.0) - 1.0;
        float curve = FilterMode == 4 ? 0.10 : 0.055;
        centered *= 1.0 + (curve * dot(centered, centered));
        uv = (centered * 0.5) + 0.5;
        if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
        {
            FragColor = vec4(VoidColor.rgb, 1.0);
            return;
        }
    }

    vec3 color = texture(Expanded, clamp(uv, 0.0, 1.0)).rgb;
    if (FilterMode == 2)
    {
        float scanline = mod(floor(position.y), 2.0);
        float aperture = mod(floor(position.x), 3.0);
        vec3 mask = aperture < 1.0
            ? vec3(1.0, 0.82, 0.82)
            : aperture < 2.0
                ? vec3(0.82, 1.0, 0.82)
                : vec3(0.82, 0.82, 1.0);
        color *= mix(vec3(1.0, 1.0, 1.0), mask, Params.x * 0.5);
        color *= 1.0 - (Params.x * scanline);
        vec2 centered = (uv * 2.0) - 1.0;
        color *= clamp(1.0 - (0.12 * dot(centered, centered)), 0.0, 1.0);

        if (Params.y > 0.0)
        {
            vec2 texel = 2.0 / vec2(SourceSize);
            vec3 bloomColor = vec3(0.0, 0.0, 0.0);
            float weightSum = 0.0;
            for (int y = -1; y <= 1; y++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    float weight = (x == 0 ? 2.0 : 1.0) * (y == 0 ? 2.0 : 1.0);
                    vec2 offset = vec2(float(x), float(y)) * texel;
                    vec3 sampleColor = texture(Expanded, clamp(uv + offset, 0.0, 1.0)).rgb;
                    bloomColor += max(sampleColor - vec3(Params.z, Params.z, Params.z), 0.0) * weight;
                    weightSum += weight;
                }
            }

            color += (bloomColor / weightSum) * Params.y;
        }
    }
    else if (FilterMode == 4)
    {
        float scanStrength = min(Params.x * 1.7, 0.85);
        float outputLine = mod(floor(position.y), 2.0);
        float nativeLine = 0.5 + (0.5 * cos(uv.y * float(SourceSize.y) * 6.2831853));
        color *= 1.0 - (scanStrength * (0.35 + (0.65 * outputLine))
            * (0.70 + (0.30 * (1.0 - nativeLine))));

        float aperture = mod(floor(position.x), 3.0);
        vec3 mask = aperture < 1.0
            ? vec3(1.0, 0.72, 0.72)
            : aperture < 2.0
                ? vec3(0.72, 1.0, 0.72)
                : vec3(0.72, 0.72, 1.0);
        color *= mix(vec3(1.0, 1.0, 1.0), mask, min(Params.x * 1.5, 0.85));

        vec2 texel = 1.0 / vec2(SourceSize);
        vec3 fringed;
        fringed.r = texture(Expanded, clamp(uv + vec2(texel.x * 0.35, 0.0), 0.0, 1.0)).r;
        fringed.g = texture(Expanded, clamp(uv, 0.0, 1.0)).g;
        fringed.b = texture(Expanded, clamp(uv - vec2(texel.x * 0.35, 0.0), 0.0, 1.0)).b;
        color = mix(color, fringed, 0.20);

        if (Params.y > 0.0)
        {
            vec2 glowTexel = 2.0 / vec2(SourceSize);
            vec3 halation = vec3(0.0, 0.0, 0.0);
            float weightSum = 0.0;
            for (int y = -2; y <= 2; y++)
            {
                for (int x = -2; x <= 2; x++)
                {
                    float weight = (3.0 - abs(float(x))) * (3.0 - abs(float(y)));
                    vec2 offset = vec2(float(x), float(y)) * glowTexel;
                    vec3 sampleColor = texture(Expanded, clamp(uv + offset, 0.0, 1.0)).rgb;
                    halation += max(sampleColor - vec3(Params.z, Params.z, Params.z), 0.0) * weight;
                    weightSum += weight;
                }
            }

            color += (halation / weightSum) * Params.y * vec3(1.05, 0.95, 0.82);
        }

        vec2 centered = (uv * 2.0) - 1.0;
        color *= clamp(1.0 - (0.26 * dot(centered, centered)), 0.0, 1.0);
    }

    FragColor = vec4(color, 1.0);
}
