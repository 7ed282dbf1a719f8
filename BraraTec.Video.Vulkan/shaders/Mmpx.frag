#version 450
// Vulkan port of the Mmpx pass of Direct3D11Shaders (026). Compiled to SPIR-V by compile.sh,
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

uvec3 FetchColor(ivec2 p)
{
    vec3 color = texelFetch(Expanded, clamp(p, ivec2(0, 0), SourceSize - 1), 0).rgb;
    return uvec3(round(color * 255.0));
}

bool AllEq2(uvec3 b, uvec3 a0, uvec3 a1)
{
    return b == a0 && b == a1;
}

bool AllEq3(uvec3 b, uvec3 a0, uvec3 a1, uvec3 a2)
{
    return b == a0 && b == a1 && b == a2;
}

bool AllEq4(uvec3 b, uvec3 a0, uvec3 a1, uvec3 a2, uvec3 a3)
{
    return b == a0 && b == a1 && b == a2 && b == a3;
}

bool AnyEq3(uvec3 b, uvec3 a0, uvec3 a1, uvec3 a2)
{
    return all(equal(b, a0)) || all(equal(b, a1)) || all(equal(b, a2));
}

bool NoneEq2(uvec3 b, uvec3 a0, uvec3 a1)
{
    return !all(equal(b, a0)) && !all(equal(b, a1));
}

bool NoneEq4(uvec3 b, uvec3 a0, uvec3 a1, uvec3 a2, uvec3 a3)
{
    return !all(equal(b, a0)) && !all(equal(b, a1)) && !all(equal(b, a2)) && !all(equal(b, a3));
}

int Luma(uvec3 c)
{
    // VDL frames are opaque (alpha 255), so the reference luma term
    // (r + g + b + 1) * (256 - alpha) is r + g + b + 1.
    return int(c.r + c.g + c.b) + 1;
}

void main()
{
    ivec2 outCoord = ivec2(PixelPosition());
    ivec2 sourceCoord = outCoord / 2;
    int subpixel = ((outCoord.y % 2) * 2) + (outCoord.x % 2);

    uvec3 a = FetchColor(sourceCoord + ivec2(-1, -1));
    uvec3 b = FetchColor(sourceCoord + ivec2(0, -1));
    uvec3 c = FetchColor(sourceCoord + ivec2(1, -1));
    uvec3 d = FetchColor(sourceCoord + ivec2(-1, 0));
    uvec3 e = FetchColor(sourceCoord);
    uvec3 f = FetchColor(sourceCoord + ivec2(1, 0));
    uvec3 g = FetchColor(sourceCoord + ivec2(-1, 1));
    uvec3 h = FetchColor(sourceCoord + ivec2(0, 1));
    uvec3 i = FetchColor(sourceCoord + ivec2(1, 1));
    uvec3 p = FetchColor(sourceCoord + ivec2(0, -2));
    uvec3 s = FetchColor(sourceCoord + ivec2(0, 2));
    uvec3 q = FetchColor(sourceCoord + ivec2(-2, 0));
    uvec3 r = FetchColor(sourceCoord + ivec2(2, 0));

    uvec3 j = e;
    uvec3 k = e;
    uvec3 l = e;
    uvec3 m = e;

    if (a != e || b != e || c != e || d != e
        || f != e || g != e || h != e || i != e)
    {
        int bl = Luma(b);
        int dl = Luma(d);
        int el = Luma(e);
        int fl = Luma(f);
        int hl = Luma(h);

        // 1:1 slope rules.
        if (d == b && d != h && d != f
            && (el >= dl || e == a)
            && AnyEq3(e, a, c, g)
            && (el < dl || a != d || e != p || e != q))
        {
            j = d;
        }

        if (b == f && b != d && b != h
            && (el >= bl || e == c)
            && AnyEq3(e, a, c, i)
            && (el < bl || c != b || e != p || e != r))
        {
            k = b;
        }

        if (h == d && h != f && h != b
            && (el >= hl || e == g)
            && AnyEq3(e, a, g, i)
            && (el < hl || g != h || e != s || e != q))
        {
            l = h;
        }

        if (f == h && f != b && f != d
            && (el >= fl || e == i)
            && AnyEq3(e, c, g, i)
            && (el < fl || i != h || e != r || e != s))
        {
            m = f;
        }

        // Intersection rules.
        if (e != f && AllEq4(e, c, i, d, q) && AllEq2(f, b, h)
            && f != FetchColor(sourceCoord + ivec2(3, 0)))
        {
            k = f;
            m = f;
        }

        if (e != d && AllEq4(e, a, g, f, r) && AllEq2(d, b, h)
            && d != FetchColor(sourceCoord + ivec2(-3, 0)))
        {
            j = d;
            l = d;
        }

        if (e != h && AllEq4(e, g, i, b, p) && AllEq2(h, d, f)
            && h != FetchColor(sourceCoord + ivec2(0, 3)))
        {
            l = h;
            m = h;
        }

        if (e != b && AllEq4(e, a, c, h, s) && AllEq2(b, d, f)
            && b != FetchColor(sourceCoord + ivec2(0, -3)))
        {
            j = b;
            k = b;
        }

        if (bl < el && AllEq4(e, g, h, i, s) && NoneEq4(e, a, d, c, f))
        {
            j = b;
            k = b;
        }

        if (hl < el && AllEq4(e, a, b, c, p) && NoneEq4(e, d, g, i, f))
        {
            l = h;
            m = h;
        }

        if (fl < el && AllEq4(e, a, d, g, q) && NoneEq4(e, b, c, i, h))
        {
            k = f;
            m = f;
        }

        if (dl < el && AllEq4(e, c, f, i, r) && NoneEq4(e, b, a, g, h))
        {
            j = d;
            l = d;
        }

        // 2:1 slope rules.
        if (h != b)
        {
            if (h != a && h != e && h != c)
            {
                if (AllEq3(h, g, f, r)
                    && NoneEq2(h, d, FetchColor(sourceCoord + ivec2(2, -1))))
                {
                    l = m;
                }

                if (AllEq3(h, i, d, q)
                    && NoneEq2(h, f, FetchColor(sourceCoord + ivec2(-2, -1))))
                {
                    m = l;
                }
            }

            if (b != i && b != g && b != e)
            {
                if (AllEq3(b, a, f, r)
                    && NoneEq2(b, d, FetchColor(sourceCoord + ivec2(2, 1))))
                {
                    j = k;
                }

                if (AllEq3(b, c, d, q)
                    && NoneEq2(b, f, FetchColor(sourceCoord + ivec2(-2, 1))))
                {
                    k = j;
                }
            }
        }

        if (f != d)
        {
            if (d != i && d != e && d != c)
            {
                if (AllEq3(d, a, h, s)
                    && NoneEq2(d, b, FetchColor(sourceCoord + ivec2(1, 2))))
                {
                    j = l;
                }

                if (AllEq3(d, g, b, p)
                    && NoneEq2(d, h, FetchColor(sourceCoord + ivec2(1, -2))))
                {
                    l = j;
                }
            }

            if (f != e && f != a && f != g)
            {
                if (AllEq3(f, c, h, s)
                    && NoneEq2(f, b, FetchColor(sourceCoord + ivec2(-1, 2))))
                {
                    k = m;
                }

                if (AllEq3(f, i, b, p)
                    && NoneEq2(f, h, FetchColor(sourceCoord + ivec2(-1, -2))))
                {
                    m = k;
                }
            }
        }
    }

    uvec3 result = subpixel == 0 ? j : (subpixel == 1 ? k : (subpixel == 2 ? l : m));
    FragColor = vec4(vec3(result) / 255.0, 1.0);
}
