#version 450
// Vulkan port of the VoidPattern pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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

vec3 Piecewise3(float t, vec3 a, vec3 b, vec3 c, float split)
{
    return t < split ? mix(a, b, t / split) : mix(b, c, (t - split) / (1.0 - split));
}

vec3 VoidPatternColor(vec2 pixel)
{
    vec2 logical = pixel / max(PatternScale, 0.001);
    vec2 p = mod(logical, max(PatternTile, 1.0));
    vec3 color = VoidColor.rgb;

    if (Pattern == 1)
    {
        float cell = mod(floor(p.x / 8.0) + floor(p.y / 8.0), 2.0);
        if (cell >= 1.0)
        {
            color = VoidAccent.rgb;
        }
    }
    else if (Pattern == 2)
    {
        if (p.x < 1.0 || p.y < 1.0)
        {
            color = VoidAccent.rgb;
        }
    }
    else if (Pattern == 3)
    {
        if (mod(floor(p.y), 4.0) < 1.0)
        {
            color = VoidAccent.rgb;
        }
    }
    else if (Pattern == 4)
    {
        float t = clamp((p.x + p.y) / (2.0 * PatternTile), 0.0, 1.0);
        vec3 gradient = Piecewise3(
            t,
            vec3(0.0, 0.0, 0.0),
            vec3(0.227, 0.431, 0.647),
            vec3(0.106, 0.227, 0.361),
            0.55);
        float alpha = t < 0.55
            ? mix(0.0, 96.0 / 255.0, t / 0.55)
            : mix(96.0 / 255.0, 160.0 / 255.0, (t - 0.55) / 0.45);
        color = mix(color, gradient, alpha);
    }
    else if (Pattern == 5)
    {
        bool inside = false;
        if (distance(p, vec2(4.0, 4.0)) <= 3.0) { inside = true; }
        if (distance(p, vec2(12.0, 4.0)) <= 3.0) { inside = true; }
        if (distance(p, vec2(4.0, 12.0)) <= 3.0) { inside = true; }
        if (distance(p, vec2(12.0, 12.0)) <= 3.0) { inside = true; }
        if (inside)
        {
            float t = clamp((p.x + p.y) / (2.0 * PatternTile), 0.0, 1.0);
            float alpha = t < 0.5
                ? mix(90.0 / 255.0, 24.0 / 255.0, t * 2.0)
                : mix(24.0 / 255.0, 0.0, (t - 0.5) * 2.0);
            color = mix(color, vec3(1.0, 1.0, 1.0), alpha);
        }
    }
    else if (Pattern == 6)
    {
        if (mod(floor(p.y), 2.0) < 1.0)
        {
            float t = clamp(p.y / PatternTile, 0.0, 1.0);
            vec3 streak;
            float alpha;
            if (t < 0.35)
            {
                streak = vec3(1.0, 1.0, 1.0);
                alpha = mix(70.0 / 255.0, 12.0 / 255.0, t / 0.35);
            }
            else if (t < 0.7)
            {
                float k = (t - 0.35) / 0.35;
                streak = mix(vec3(1.0, 1.0, 1.0), vec3(0.0, 0.0, 0.0), k);
                alpha = mix(12.0 / 255.0, 40.0 / 255.0, k);
            }
            else
            {
                streak = vec3(0.0, 0.0, 0.0);
                alpha = mix(40.0 / 255.0, 0.0, (t - 0.7) / 0.3);
            }

            color = mix(color, streak, alpha);
        }
    }

    return color;
}

void main()
{
    FragColor = vec4(VoidPatternColor(PixelPosition()), 1.0);
}
