/*
 * Keeps the HLSL sources of a Direct3D 11 video output path as C# string constants, and prefixes
 * each stage with one shared constant-buffer block so every shader reads the same b0 layout. A
 * single vertex shader builds its geometry from vertex IDs alone and places it with Rect and
 * OutputSize. The pixel shaders decode palette-indexed source pixels into colours, scale an
 * expanded frame with plain, CRT-like or edge-adaptive filters, sharpen the result of another
 * pass, or paint the area around the picture with a pattern. The All table pairs each source with
 * a name and a shader-model 5.0 profile for compilation.
 */
namespace BraraTec.Video.Direct3D;

/// <summary>
/// Each stage is a compile-time constant string made of Common, a newline and the stage body, so an
/// edit to Common changes every compiled shader at once. Direct3D matches constant buffers by byte
/// offset. Any data uploaded to b0 must therefore follow Common's field order and 16-byte register
/// packing exactly. A mismatch shifts every later field without causing a compile error.
/// </summary>
internal static class Direct3D11Shaders
{
    /// <summary>
    /// Packed into 16-byte registers: Rect at offset 0 and Params at 16. OutputSize and SourceSize
    /// share offset 32, while FilterMode, Pad0 and Pad1 fill 48. VoidColor starts at 64 and
    /// VoidAccent at 80, and Pattern, PatternScale, PatternTile and Pad2 fill 96, for 112 bytes in
    /// all. Rect is an origin and size in output pixels. Params.x sets scanline and mask strength,
    /// Params.y glow amount, Params.z glow threshold and Params.w sharpening stops. Hqx reads
    /// FilterMode as its scale factor. PSInput carries only SV_POSITION, so every pixel shader
    /// works from the pixel centre's position.
    /// </summary>
    internal const string Common = """
        cbuffer Constants : register(b0)
        {
            float4 Rect;
            float4 Params;
            float2 OutputSize;
            int2 SourceSize;
            int FilterMode;
            int Pad0;
            float2 Pad1;
            float4 VoidColor;
            float4 VoidAccent;
            int Pattern;
            float PatternScale;
            float PatternTile;
            float Pad2;
        };

        struct PSInput
        {
            float4 position : SV_POSITION;
        };
        """;

    /// <summary>
    /// Vertex IDs 0, 1 and 2 give corners (0,0), (2,0) and (0,2). Together they form one triangle
    /// twice the rect's size, whose long edge passes through the rect's far corner, so these three
    /// IDs cover the whole rect. The pixel position then goes into clip space with y flipped. With
    /// OutputSize 640x480 and Rect (0,0,640,480), ID 0 lands at (-1,1) and ID 1 at pixel (1280,0),
    /// clip x 3, which the rasteriser clips. Triangle parts inside the viewport but outside a
    /// smaller rect still run the pixel shader. Scale therefore tests its uv against 0 to 1.
    /// </summary>
    internal const string Vertex = Common + "\n" + """
        PSInput VSMain(uint id : SV_VertexID)
        {
            float2 corner = float2((id << 1) & 2, id & 2);
            float2 pixel = Rect.xy + (corner * Rect.zw);
            float2 ndc = float2(
                ((pixel.x / OutputSize.x) * 2.0) - 1.0,
                1.0 - ((pixel.y / OutputSize.y) * 2.0));
            PSInput output;
            output.position = float4(ndc, 0.0, 1.0);
            return output;
        }
        """;

    /// <summary>
    /// Each output pixel reads the source texel at its own integer position, clamped to SourceSize,
    /// so the mapping is one to one only when output and source sizes match. LineParams holds one
    /// texel per row: x is a 0xRRGGBB background used wherever the pixel value is 0, and y is a
    /// control word. When bit 0x02000000 of that word and bit 0x8000 of the pixel are both set, the
    /// three 5-bit fields become colours directly. Expand5 spreads each field to 8 bits, so 31
    /// becomes 255 and 16 becomes 132. Otherwise each field indexes columns 0 to 31 of that row's
    /// Clut, and red, green and blue come from three separate entries.
    /// </summary>
    internal const string Palette = Common + "\n" + """
        Texture2D<uint> Pixels : register(t0);
        Texture2D<float4> Clut : register(t1);
        Texture2D<uint2> LineParams : register(t2);

        uint Expand5(uint value)
        {
            return (value << 3u) | (value >> 2u);
        }

        float3 FixedClut(uint pixel)
        {
            uint r = (pixel >> 10u) & 0x1fu;
            uint g = (pixel >> 5u) & 0x1fu;
            uint b = pixel & 0x1fu;
            return float3(float(Expand5(r)), float(Expand5(g)), float(Expand5(b))) / 255.0;
        }

        float3 BackgroundColor(uint background)
        {
            float r = float((background >> 16u) & 0xffu) / 255.0;
            float g = float((background >> 8u) & 0xffu) / 255.0;
            float b = float(background & 0xffu) / 255.0;
            return float3(r, g, b);
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            int2 coordinate = clamp(int2(input.position.xy), int2(0, 0), SourceSize - 1);
            uint pixel = Pixels.Load(int3(coordinate, 0)).r;
            uint2 parameters = LineParams.Load(int3(0, coordinate.y, 0));
            uint background = parameters.x;
            uint outcontrol = parameters.y;

            float3 color;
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
                color = float3(
                    Clut.Load(int3(int(indexR), coordinate.y, 0)).r,
                    Clut.Load(int3(int(indexG), coordinate.y, 0)).g,
                    Clut.Load(int3(int(indexB), coordinate.y, 0)).b);
            }

            return float4(color, 1.0);
        }
        """;

    /// <summary>
    /// uv is the pixel's place inside Rect, and pixels outside it return VoidColor. FilterMode 0 is
    /// nearest, 1 sharp bilinear and 3 a 4x4 cubic read through Load. Modes 2 and 4 warp uv with a
    /// barrel curve of 0.055 or 0.10 and test for void again after warping. Any other value falls
    /// through to a plain linear sample. In mode 1 with an integer scale of 3, regionRange is 1/3,
    /// so a texel fraction of 0.6 snaps to the centre 0.5 while 0.9 becomes 0.7. Blending thus
    /// happens only near texel edges. At fraction 0 the cubic weights are (0,1,0,0), returning the
    /// texel unchanged.
    /// </summary>
    internal const string Scale = Common + "\n" + """
        Texture2D<float4> Expanded : register(t0);
        SamplerState LinearSampler : register(s0);

        float PickWeight(float4 weights, int index)
        {
            if (index == 0) { return weights.x; }
            if (index == 1) { return weights.y; }
            if (index == 2) { return weights.z; }
            return weights.w;
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            float2 uv = (input.position.xy - Rect.xy) / Rect.zw;
            if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
            {
                return float4(VoidColor.rgb, 1.0);
            }

            if (FilterMode == 3)
            {
                float2 coord = (uv * (float2)SourceSize) - 0.5;
                float2 base = floor(coord);
                float2 fraction = coord - base;
                float f2x = fraction.x * fraction.x;
                float f3x = f2x * fraction.x;
                float f2y = fraction.y * fraction.y;
                float f3y = f2y * fraction.y;
                float4 wx = float4(
                    (-0.5 * f3x) + f2x - (0.5 * fraction.x),
                    (1.5 * f3x) - (2.5 * f2x) + 1.0,
                    (-1.5 * f3x) + (2.0 * f2x) + (0.5 * fraction.x),
                    (0.5 * f3x) - (0.5 * f2x));
                float4 wy = float4(
                    (-0.5 * f3y) + f2y - (0.5 * fraction.y),
                    (1.5 * f3y) - (2.5 * f2y) + 1.0,
                    (-1.5 * f3y) + (2.0 * f2y) + (0.5 * fraction.y),
                    (0.5 * f3y) - (0.5 * f2y));
                float3 sum = float3(0.0, 0.0, 0.0);
                [unroll]
                for (int y = -1; y <= 2; y++)
                {
                    [unroll]
                    for (int x = -1; x <= 2; x++)
                    {
                        int2 tap = clamp(
                            (int2)base + int2(x, y),
                            int2(0, 0),
                            SourceSize - 1);
                        float weight = PickWeight(wx, x + 1) * PickWeight(wy, y + 1);
                        sum += Expanded.Load(int3(tap, 0)).rgb * weight;
                    }
                }

                return float4(saturate(sum), 1.0);
            }

            if (FilterMode == 0)
            {
                int2 source = clamp(
                    int2(floor(uv * (float2)SourceSize)),
                    int2(0, 0),
                    SourceSize - 1);
                return float4(Expanded.Load(int3(source, 0)).rgb, 1.0);
            }

            if (FilterMode == 1)
            {
                float2 texel = uv * (float2)SourceSize;
                float2 texelFloored = floor(texel);
                float2 texelFraction = frac(texel);
                float2 scale = max(floor(Rect.zw / (float2)SourceSize), float2(1.0, 1.0));
                float2 regionRange = float2(0.5, 0.5) - (float2(0.5, 0.5) / scale);
                float2 centerDistance = texelFraction - float2(0.5, 0.5);
                float2 blended = (centerDistance - clamp(centerDistance, -regionRange, regionRange))
                    * scale + float2(0.5, 0.5);
                uv = (texelFloored + blended) / (float2)SourceSize;
            }

            if (FilterMode == 2 || FilterMode == 4)
            {
                float2 centered = (uv * 2.0) - 1.0;
                float curve = FilterMode == 4 ? 0.10 : 0.055;
                centered *= 1.0 + (curve * dot(centered, centered));
                uv = (centered * 0.5) + 0.5;
                if (uv.x < 0.0 || uv.x > 1.0 || uv.y < 0.0 || uv.y > 1.0)
                {
                    return float4(VoidColor.rgb, 1.0);
                }
            }

            float3 color = Expanded.Sample(LinearSampler, saturate(uv)).rgb;
            if (FilterMode == 2)
            {
                float scanline = fmod(floor(input.position.y), 2.0);
                float aperture = fmod(floor(input.position.x), 3.0);
                float3 mask = aperture < 1.0
                    ? float3(1.0, 0.82, 0.82)
                    : aperture < 2.0
                        ? float3(0.82, 1.0, 0.82)
                        : float3(0.82, 0.82, 1.0);
                color *= lerp(float3(1.0, 1.0, 1.0), mask, Params.x * 0.5);
                color *= 1.0 - (Params.x * scanline);
                float2 centered = (uv * 2.0) - 1.0;
                color *= clamp(1.0 - (0.12 * dot(centered, centered)), 0.0, 1.0);

                if (Params.y > 0.0)
                {
                    float2 texel = 2.0 / (float2)SourceSize;
                    float3 bloomColor = float3(0.0, 0.0, 0.0);
                    float weightSum = 0.0;
                    [unroll]
                    for (int y = -1; y <= 1; y++)
                    {
                        [unroll]
                        for (int x = -1; x <= 1; x++)
                        {
                            float weight = (x == 0 ? 2.0 : 1.0) * (y == 0 ? 2.0 : 1.0);
                            float2 offset = float2(float(x), float(y)) * texel;
                            float3 sampleColor = Expanded.Sample(
                                LinearSampler,
                                saturate(uv + offset)).rgb;
                            bloomColor += max(sampleColor - float3(Params.z, Params.z, Params.z), 0.0) * weight;
                            weightSum += weight;
                        }
                    }

                    color += (bloomColor / weightSum) * Params.y;
                }
            }
            else if (FilterMode == 4)
            {
                float scanStrength = min(Params.x * 1.7, 0.85);
                float outputLine = fmod(floor(input.position.y), 2.0);
                float nativeLine = 0.5 + (0.5 * cos(uv.y * (float)SourceSize.y * 6.2831853));
                color *= 1.0 - (scanStrength * (0.35 + (0.65 * outputLine))
                    * (0.70 + (0.30 * (1.0 - nativeLine))));

                float aperture = fmod(floor(input.position.x), 3.0);
                float3 mask = aperture < 1.0
                    ? float3(1.0, 0.72, 0.72)
                    : aperture < 2.0
                        ? float3(0.72, 1.0, 0.72)
                        : float3(0.72, 0.72, 1.0);
                color *= lerp(float3(1.0, 1.0, 1.0), mask, min(Params.x * 1.5, 0.85));

                float2 texel = 1.0 / (float2)SourceSize;
                float3 fringed;
                fringed.r = Expanded.Sample(LinearSampler, saturate(uv + float2(texel.x * 0.35, 0.0))).r;
                fringed.g = Expanded.Sample(LinearSampler, saturate(uv)).g;
                fringed.b = Expanded.Sample(LinearSampler, saturate(uv - float2(texel.x * 0.35, 0.0))).b;
                color = lerp(color, fringed, 0.20);

                if (Params.y > 0.0)
                {
                    float2 glowTexel = 2.0 / (float2)SourceSize;
                    float3 halation = float3(0.0, 0.0, 0.0);
                    float weightSum = 0.0;
                    [unroll]
                    for (int y = -2; y <= 2; y++)
                    {
                        [unroll]
                        for (int x = -2; x <= 2; x++)
                        {
                            float weight = (3.0 - abs((float)x)) * (3.0 - abs((float)y));
                            float2 offset = float2((float)x, (float)y) * glowTexel;
                            float3 sampleColor = Expanded.Sample(
                                LinearSampler,
                                saturate(uv + offset)).rgb;
                            halation += max(sampleColor - float3(Params.z, Params.z, Params.z), 0.0) * weight;
                            weightSum += weight;
                        }
                    }

                    color += (halation / weightSum) * Params.y * float3(1.05, 0.95, 0.82);
                }

                float2 centered = (uv * 2.0) - 1.0;
                color *= clamp(1.0 - (0.26 * dot(centered, centered)), 0.0, 1.0);
            }

            return float4(color, 1.0);
        }
        """;

    /// <summary>
    /// FilterMode is the scale factor, and rowOffset places the rule rows for scale 2, 3 and any
    /// other value (taken as 4) at 0, 4 and 13. With scale 3, output (5,7) maps to source (1,2) and
    /// subpixel 5, so the shader reads Rules row 9 at column pattern. A pattern bit is set only
    /// when a neighbour's colour differs and its Y, U or V differs by more than 48, 7 or 6. Bits 27
    /// to 29 pick one of four cross tests, with 7 meaning none, and a passing test swaps in the
    /// texel's second rule. The weighted sum of up to three neighbours is shifted right, so weights
    /// 3 and 1 with shift 2 keep full brightness.
    /// </summary>
    internal const string Hqx = Common + "\n" + """
        Texture2D<float4> Expanded : register(t0);
        Texture2D<uint2> Rules : register(t1);

        uint3 FetchColor(int2 p)
        {
            float3 color = Expanded.Load(
                int3(clamp(p, int2(0, 0), SourceSize - 1), 0)).rgb;
            return (uint3)round(color * 255.0);
        }

        int3 ToYuv(uint3 color)
        {
            int r = (int)color.r;
            int g = (int)color.g;
            int b = (int)color.b;
            int y = (int)trunc((0.299 * (float)r) + (0.587 * (float)g) + (0.114 * (float)b));
            int u = ((int)trunc((-0.169 * (float)r) - (0.331 * (float)g) + (0.5 * (float)b)) + 128) & 255;
            int v = ((int)trunc((0.5 * (float)r) - (0.419 * (float)g) - (0.081 * (float)b)) + 128) & 255;
            return int3(y, u, v);
        }

        bool YuvDiff(int3 a, int3 b)
        {
            return abs(a.x - b.x) > 48
                || abs(a.y - b.y) > 7
                || abs(a.z - b.z) > 6;
        }

        uint3 PickColor(
            uint3 c0, uint3 c1, uint3 c2,
            uint3 c3, uint3 c4, uint3 c5,
            uint3 c6, uint3 c7, uint3 c8,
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

        float4 PSMain(PSInput input) : SV_TARGET
        {
            int2 outCoord = int2(input.position.xy);
            int scale = FilterMode;
            int2 sourceCoord = outCoord / scale;
            int subpixel = ((outCoord.y % scale) * scale) + (outCoord.x % scale);

            uint3 c0 = FetchColor(sourceCoord + int2(-1, -1));
            uint3 c1 = FetchColor(sourceCoord + int2(0, -1));
            uint3 c2 = FetchColor(sourceCoord + int2(1, -1));
            uint3 c3 = FetchColor(sourceCoord + int2(-1, 0));
            uint3 c4 = FetchColor(sourceCoord);
            uint3 c5 = FetchColor(sourceCoord + int2(1, 0));
            uint3 c6 = FetchColor(sourceCoord + int2(-1, 1));
            uint3 c7 = FetchColor(sourceCoord + int2(0, 1));
            uint3 c8 = FetchColor(sourceCoord + int2(1, 1));

            int3 y0 = ToYuv(c0);
            int3 y1 = ToYuv(c1);
            int3 y2 = ToYuv(c2);
            int3 y3 = ToYuv(c3);
            int3 y4 = ToYuv(c4);
            int3 y5 = ToYuv(c5);
            int3 y6 = ToYuv(c6);
            int3 y7 = ToYuv(c7);
            int3 y8 = ToYuv(c8);

            uint pattern = 0u;
            if (any(c0 != c4) && YuvDiff(y0, y4)) { pattern |= 1u; }
            if (any(c1 != c4) && YuvDiff(y1, y4)) { pattern |= 2u; }
            if (any(c2 != c4) && YuvDiff(y2, y4)) { pattern |= 4u; }
            if (any(c3 != c4) && YuvDiff(y3, y4)) { pattern |= 8u; }
            if (any(c5 != c4) && YuvDiff(y5, y4)) { pattern |= 16u; }
            if (any(c6 != c4) && YuvDiff(y6, y4)) { pattern |= 32u; }
            if (any(c7 != c4) && YuvDiff(y7, y4)) { pattern |= 64u; }
            if (any(c8 != c4) && YuvDiff(y8, y4)) { pattern |= 128u; }

            bool condition0 = YuvDiff(y1, y3);
            bool condition1 = YuvDiff(y1, y5);
            bool condition2 = YuvDiff(y3, y7);
            bool condition3 = YuvDiff(y5, y7);

            int rowOffset = scale == 2 ? 0 : (scale == 3 ? 4 : 13);
            uint2 pair = Rules.Load(int3((int)pattern, rowOffset + subpixel, 0));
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

            uint3 sum = PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, (int)index0) * weight0
                + PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, (int)index1) * weight1
                + PickColor(c0, c1, c2, c3, c4, c5, c6, c7, c8, (int)index2) * weight2;
            uint3 rgb = sum >> shift;
            return float4((float3)rgb / 255.0, 1.0);
        }
        """;

    /// <summary>
    /// Fixed 2x pixel-art scaler. j, k, l and m are the top-left, top-right, bottom-left and
    /// bottom-right output pixels for source pixel e, and the output pixel picks one by its
    /// position within the 2x2 block. Neighbours a to i form the 3x3 block in row order; p and s
    /// are two rows up and down, q and r two columns left and right, and a few rules fetch pixels
    /// three away. When all eight direct neighbours equal e, no rule runs and the block stays e.
    /// The rules run in sequence and later ones overwrite earlier choices, so reordering them
    /// changes output. The 2:1 slope rules copy an already chosen corner, such as l = m, so they
    /// must stay after the 1:1 and intersection rules. AnyEq3 and NoneEq compare whole colours, so
    /// every channel must match for a colour to count as equal. Colours are compared as
    /// 8-bit integers after rounding, which keeps equality exact for 8-bit sources.
    /// </summary>
    internal const string Mmpx = Common + "\n" + """

        Texture2D<float4> Expanded : register(t0);

        uint3 FetchColor(int2 p)
        {
            float3 color = Expanded.Load(
                int3(clamp(p, int2(0, 0), SourceSize - 1), 0)).rgb;
            return (uint3)round(color * 255.0);
        }

        bool AllEq2(uint3 b, uint3 a0, uint3 a1)
        {
            return all(b == a0) && all(b == a1);
        }

        bool AllEq3(uint3 b, uint3 a0, uint3 a1, uint3 a2)
        {
            return all(b == a0) && all(b == a1) && all(b == a2);
        }

        bool AllEq4(uint3 b, uint3 a0, uint3 a1, uint3 a2, uint3 a3)
        {
            return all(b == a0) && all(b == a1) && all(b == a2) && all(b == a3);
        }

        bool AnyEq3(uint3 b, uint3 a0, uint3 a1, uint3 a2)
        {
            return all(b == a0) || all(b == a1) || all(b == a2);
        }

        bool NoneEq2(uint3 b, uint3 a0, uint3 a1)
        {
            return !all(b == a0) && !all(b == a1);
        }

        bool NoneEq4(uint3 b, uint3 a0, uint3 a1, uint3 a2, uint3 a3)
        {
            return !all(b == a0) && !all(b == a1) && !all(b == a2) && !all(b == a3);
        }

        int Luma(uint3 c)
        {
            // VDL frames are opaque (alpha 255), so the reference luma term
            // (r + g + b + 1) * (256 - alpha) is r + g + b + 1.
            return (int)(c.r + c.g + c.b) + 1;
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            int2 outCoord = int2(input.position.xy);
            int2 sourceCoord = outCoord / 2;
            int subpixel = ((outCoord.y % 2) * 2) + (outCoord.x % 2);

            uint3 a = FetchColor(sourceCoord + int2(-1, -1));
            uint3 b = FetchColor(sourceCoord + int2(0, -1));
            uint3 c = FetchColor(sourceCoord + int2(1, -1));
            uint3 d = FetchColor(sourceCoord + int2(-1, 0));
            uint3 e = FetchColor(sourceCoord);
            uint3 f = FetchColor(sourceCoord + int2(1, 0));
            uint3 g = FetchColor(sourceCoord + int2(-1, 1));
            uint3 h = FetchColor(sourceCoord + int2(0, 1));
            uint3 i = FetchColor(sourceCoord + int2(1, 1));
            uint3 p = FetchColor(sourceCoord + int2(0, -2));
            uint3 s = FetchColor(sourceCoord + int2(0, 2));
            uint3 q = FetchColor(sourceCoord + int2(-2, 0));
            uint3 r = FetchColor(sourceCoord + int2(2, 0));

            uint3 j = e;
            uint3 k = e;
            uint3 l = e;
            uint3 m = e;

            if (any(a != e) || any(b != e) || any(c != e) || any(d != e)
                || any(f != e) || any(g != e) || any(h != e) || any(i != e))
            {
                int bl = Luma(b);
                int dl = Luma(d);
                int el = Luma(e);
                int fl = Luma(f);
                int hl = Luma(h);

                // 1:1 slope rules.
                if (all(d == b) && any(d != h) && any(d != f)
                    && (el >= dl || all(e == a))
                    && AnyEq3(e, a, c, g)
                    && (el < dl || any(a != d) || any(e != p) || any(e != q)))
                {
                    j = d;
                }

                if (all(b == f) && any(b != d) && any(b != h)
                    && (el >= bl || all(e == c))
                    && AnyEq3(e, a, c, i)
                    && (el < bl || any(c != b) || any(e != p) || any(e != r)))
                {
                    k = b;
                }

                if (all(h == d) && any(h != f) && any(h != b)
                    && (el >= hl || all(e == g))
                    && AnyEq3(e, a, g, i)
                    && (el < hl || any(g != h) || any(e != s) || any(e != q)))
                {
                    l = h;
                }

                if (all(f == h) && any(f != b) && any(f != d)
                    && (el >= fl || all(e == i))
                    && AnyEq3(e, c, g, i)
                    && (el < fl || any(i != h) || any(e != r) || any(e != s)))
                {
                    m = f;
                }

                // Intersection rules.
                if (any(e != f) && AllEq4(e, c, i, d, q) && AllEq2(f, b, h)
                    && any(f != FetchColor(sourceCoord + int2(3, 0))))
                {
                    k = f;
                    m = f;
                }

                if (any(e != d) && AllEq4(e, a, g, f, r) && AllEq2(d, b, h)
                    && any(d != FetchColor(sourceCoord + int2(-3, 0))))
                {
                    j = d;
                    l = d;
                }

                if (any(e != h) && AllEq4(e, g, i, b, p) && AllEq2(h, d, f)
                    && any(h != FetchColor(sourceCoord + int2(0, 3))))
                {
                    l = h;
                    m = h;
                }

                if (any(e != b) && AllEq4(e, a, c, h, s) && AllEq2(b, d, f)
                    && any(b != FetchColor(sourceCoord + int2(0, -3))))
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
                if (any(h != b))
                {
                    if (any(h != a) && any(h != e) && any(h != c))
                    {
                        if (AllEq3(h, g, f, r)
                            && NoneEq2(h, d, FetchColor(sourceCoord + int2(2, -1))))
                        {
                            l = m;
                        }

                        if (AllEq3(h, i, d, q)
                            && NoneEq2(h, f, FetchColor(sourceCoord + int2(-2, -1))))
                        {
                            m = l;
                        }
                    }

                    if (any(b != i) && any(b != g) && any(b != e))
                    {
                        if (AllEq3(b, a, f, r)
                            && NoneEq2(b, d, FetchColor(sourceCoord + int2(2, 1))))
                        {
                            j = k;
                        }

                        if (AllEq3(b, c, d, q)
                            && NoneEq2(b, f, FetchColor(sourceCoord + int2(-2, 1))))
                        {
                            k = j;
                        }
                    }
                }

                if (any(f != d))
                {
                    if (any(d != i) && any(d != e) && any(d != c))
                    {
                        if (AllEq3(d, a, h, s)
                            && NoneEq2(d, b, FetchColor(sourceCoord + int2(1, 2))))
                        {
                            j = l;
                        }

                        if (AllEq3(d, g, b, p)
                            && NoneEq2(d, h, FetchColor(sourceCoord + int2(1, -2))))
                        {
                            l = j;
                        }
                    }

                    if (any(f != e) && any(f != a) && any(f != g))
                    {
                        if (AllEq3(f, c, h, s)
                            && NoneEq2(f, b, FetchColor(sourceCoord + int2(-1, 2))))
                        {
                            k = m;
                        }

                        if (AllEq3(f, i, b, p)
                            && NoneEq2(f, h, FetchColor(sourceCoord + int2(-1, -2))))
                        {
                            m = k;
                        }
                    }
                }
            }

            uint3 result = subpixel == 0 ? j : (subpixel == 1 ? k : (subpixel == 2 ? l : m));
            return float4((float3)result / 255.0, 1.0);
        }
        """;

    /// <summary>
    /// Reads a 5x5 neighbourhood without its corners by nearest texel and reduces each pixel to a
    /// luma through rgbw. The rgbw weights sum to 48, so white is 48, eq treats lumas within 15 as
    /// equal and diff flags any change. Every float4 holds four rotations of the neighbourhood: b
    /// is (B, D, H, F), and d, f and h are its swizzles, so each formula tests all four corners at
    /// once. fp is the fraction inside the source texel. fx45, fx30 and fx60 ramp coverage across
    /// 45, 30 and 60 degree edge lines, gated by the edge tests. res1 blends along components x and
    /// z, res2 along y and w, and the result keeps whichever lies farther from E, res2 on a tie.
    /// </summary>
    internal const string Xbr = Common + "\n" + """
        Texture2D<float4> Expanded : register(t0);

        static const float3 rgbw = float3(14.352, 28.176, 5.472);
        static const float eqThreshold = 15.0;
        static const float lv2Coefficient = 2.0;
        static const float4 Ao = float4(1.0, -1.0, -1.0, 1.0);
        static const float4 Bo = float4(1.0, 1.0, -1.0, -1.0);
        static const float4 Co = float4(1.5, 0.5, -0.5, 0.5);
        static const float4 Ax = float4(1.0, -1.0, -1.0, 1.0);
        static const float4 Bx = float4(0.5, 2.0, -0.5, -2.0);
        static const float4 Cx = float4(1.0, 1.0, -0.5, 0.0);
        static const float4 Ay = float4(1.0, -1.0, -1.0, 1.0);
        static const float4 By = float4(2.0, 0.5, -2.0, -0.5);
        static const float4 Cy = float4(2.0, 0.0, -1.0, 0.5);
        static const float4 Ci = float4(0.25, 0.25, 0.25, 0.25);
        static const float4 delta = float4(0.25, 0.25, 0.25, 0.25);
        static const float4 deltaL = float4(0.125, 0.25, 0.125, 0.25);
        static const float4 deltaU = float4(0.25, 0.125, 0.25, 0.125);

        float4 df(float4 a, float4 b) { return abs(a - b); }
        float4 diff(float4 a, float4 b) { return float4(1.0, 1.0, 1.0, 1.0) - step(df(a, b), float4(0.0, 0.0, 0.0, 0.0)); }
        float4 eq(float4 a, float4 b) { return step(df(a, b), float4(eqThreshold, eqThreshold, eqThreshold, eqThreshold)); }
        float4 neq(float4 a, float4 b) { return float4(1.0, 1.0, 1.0, 1.0) - eq(a, b); }

        float4 WeightedDistance(float4 a, float4 b, float4 c, float4 d, float4 e, float4 f, float4 g, float4 h)
        {
            return df(a, b) + df(a, c) + df(d, e) + df(d, f) + 4.0 * df(g, h);
        }

        float ColorDistance(float3 a, float3 b)
        {
            float3 d = abs(a - b);
            return d.r + d.g + d.b;
        }

        float3 SampleFrame(float2 uv)
        {
            int2 coordinate = int2(floor(uv * (float2)SourceSize));
            return Expanded.Load(int3(clamp(coordinate, int2(0, 0), SourceSize - 1), 0)).rgb;
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            float2 texCoord = input.position.xy / OutputSize;
            float2 ps = float2(1.0, 1.0) / (float2)SourceSize;
            float2 fp = frac(texCoord * (float2)SourceSize);

            float3 A1 = SampleFrame(texCoord + float2(-ps.x, -2.0 * ps.y));
            float3 B1 = SampleFrame(texCoord + float2(0.0, -2.0 * ps.y));
            float3 C1 = SampleFrame(texCoord + float2(ps.x, -2.0 * ps.y));
            float3 A = SampleFrame(texCoord + float2(-ps.x, -ps.y));
            float3 B = SampleFrame(texCoord + float2(0.0, -ps.y));
            float3 C = SampleFrame(texCoord + float2(ps.x, -ps.y));
            float3 D = SampleFrame(texCoord + float2(-ps.x, 0.0));
            float3 E = SampleFrame(texCoord);
            float3 F = SampleFrame(texCoord + float2(ps.x, 0.0));
            float3 G = SampleFrame(texCoord + float2(-ps.x, ps.y));
            float3 H = SampleFrame(texCoord + float2(0.0, ps.y));
            float3 I = SampleFrame(texCoord + float2(ps.x, ps.y));
            float3 G5 = SampleFrame(texCoord + float2(-ps.x, 2.0 * ps.y));
            float3 H5 = SampleFrame(texCoord + float2(0.0, 2.0 * ps.y));
            float3 I5 = SampleFrame(texCoord + float2(ps.x, 2.0 * ps.y));
            float3 A0 = SampleFrame(texCoord + float2(-2.0 * ps.x, -ps.y));
            float3 D0 = SampleFrame(texCoord + float2(-2.0 * ps.x, 0.0));
            float3 G0 = SampleFrame(texCoord + float2(-2.0 * ps.x, ps.y));
            float3 C4 = SampleFrame(texCoord + float2(2.0 * ps.x, -ps.y));
            float3 F4 = SampleFrame(texCoord + float2(2.0 * ps.x, 0.0));
            float3 I4 = SampleFrame(texCoord + float2(2.0 * ps.x, ps.y));

            float4 b = float4(dot(B, rgbw), dot(D, rgbw), dot(H, rgbw), dot(F, rgbw));
            float4 c = float4(dot(C, rgbw), dot(A, rgbw), dot(G, rgbw), dot(I, rgbw));
            float4 d = b.yzwx;
            float4 e = float4(dot(E, rgbw), dot(E, rgbw), dot(E, rgbw), dot(E, rgbw));
            float4 f = b.wxyz;
            float4 g = c.zwxy;
            float4 h = b.zwxy;
            float4 i = c.wxyz;
            float4 i4 = float4(dot(I4, rgbw), dot(C1, rgbw), dot(A0, rgbw), dot(G5, rgbw));
            float4 i5 = float4(dot(I5, rgbw), dot(C4, rgbw), dot(A1, rgbw), dot(G0, rgbw));
            float4 h5 = float4(dot(H5, rgbw), dot(F4, rgbw), dot(B1, rgbw), dot(D0, rgbw));
            float4 f4 = h5.yzwx;

            float4 fx = (Ao * fp.y) + (Bo * fp.x);
            float4 fxL = (Ax * fp.y) + (Bx * fp.x);
            float4 fxU = (Ay * fp.y) + (By * fp.x);

            float4 irlv0 = diff(e, f) * diff(e, h);
            float4 irlv1 = irlv0 * (
                neq(f, b) * neq(f, c)
                + neq(h, d) * neq(h, g)
                + eq(e, i) * (neq(f, f4) * neq(f, i4) + neq(h, h5) * neq(h, i5))
                + eq(e, g)
                + eq(e, c));
            float4 irlv2l = diff(e, g) * diff(d, g);
            float4 irlv2u = diff(e, c) * diff(b, c);

            float4 fx45i = clamp((fx + delta - Co - Ci) / (2.0 * delta), 0.0, 1.0);
            float4 fx45 = clamp((fx + delta - Co) / (2.0 * delta), 0.0, 1.0);
            float4 fx30 = clamp((fxL + deltaL - Cx) / (2.0 * deltaL), 0.0, 1.0);
            float4 fx60 = clamp((fxU + deltaU - Cy) / (2.0 * deltaU), 0.0, 1.0);

            float4 wd1 = WeightedDistance(e, c, g, i, h5, f4, h, f);
            float4 wd2 = WeightedDistance(h, d, i5, f, i4, b, e, i);

            float4 edri = step(wd1, wd2) * irlv0;
            float4 edr = step(wd1 + float4(0.1, 0.1, 0.1, 0.1), wd2) * step(float4(0.5, 0.5, 0.5, 0.5), irlv1);
            float4 edrL = step(lv2Coefficient * df(f, g), df(h, c)) * irlv2l * edr;
            float4 edrU = step(lv2Coefficient * df(h, c), df(f, g)) * irlv2u * edr;

            fx45 = edr * fx45;
            fx30 = edrL * fx30;
            fx60 = edrU * fx60;
            fx45i = edri * fx45i;

            float4 px = step(df(e, f), df(e, h));
            float4 maximos = max(max(fx30, fx60), max(fx45, fx45i));

            float3 res1 = E;
            res1 = lerp(res1, lerp(H, F, px.x), maximos.x);
            res1 = lerp(res1, lerp(B, D, px.z), maximos.z);

            float3 res2 = E;
            res2 = lerp(res2, lerp(F, B, px.y), maximos.y);
            res2 = lerp(res2, lerp(D, H, px.w), maximos.w);

            float3 result = lerp(res1, res2, step(ColorDistance(E, res1), ColorDistance(E, res2)));
            return float4(result, 1.0);
        }
        """;

    /// <summary>
    /// Maps the output pixel centre into source space. With source 320 and output 640, pixel 3
    /// gives 1.5 + 0.25 - 0.5 = 1.25, so f is 1 and pp is 0.25. Twelve taps around the 2x2 quad f0,
    /// g, j, k feed lumas, with red and blue at half weight, into four bilinearly weighted
    /// direction estimates. A near-zero direction falls back to (1,0). len, once squared, stretches
    /// the kernel along the edge and narrows lobe from 0.5 to 0.21. Each tap's weight is 1 at
    /// distance 0 and depends on its squared distance. The normalised sum is clamped to the quad's
    /// per-channel min and max, which keeps the result within the quad's range.
    /// </summary>
    internal const string FsrEasu = Common + "\n" + """
        Texture2D<float4> Expanded : register(t0);

        float3 Tap(int2 p)
        {
            return Expanded.Load(int3(clamp(p, int2(0, 0), SourceSize - 1), 0)).rgb;
        }

        float Luminance(float3 c)
        {
            return (c.r * 0.5) + c.g + (c.b * 0.5);
        }

        void AccumulateTap(
            inout float3 color,
            inout float weight,
            float2 offset,
            float2 direction,
            float2 scale,
            float lobe,
            float clipValue,
            float3 tapColor)
        {
            float2 v = float2(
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
            inout float2 direction,
            inout float len,
            float2 pp,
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

        float4 PSMain(PSInput input) : SV_TARGET
        {
            int2 ip = int2(input.position.xy);
            float2 pp = ((float2)ip * (float2)SourceSize / OutputSize)
                + ((float2(0.5, 0.5) * (float2)SourceSize / OutputSize) - float2(0.5, 0.5));
            float2 fp = floor(pp);
            pp -= fp;
            int2 f = int2(fp);

            float3 b = Tap(f + int2(0, -1));
            float3 c = Tap(f + int2(1, -1));
            float3 e = Tap(f + int2(-1, 0));
            float3 f0 = Tap(f + int2(0, 0));
            float3 g = Tap(f + int2(1, 0));
            float3 h = Tap(f + int2(2, 0));
            float3 i = Tap(f + int2(-1, 1));
            float3 j = Tap(f + int2(0, 1));
            float3 k = Tap(f + int2(1, 1));
            float3 l = Tap(f + int2(2, 1));
            float3 n = Tap(f + int2(0, 2));
            float3 o = Tap(f + int2(1, 2));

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

            float2 direction = float2(0.0, 0.0);
            float len = 0.0;
            AccumulateDirection(direction, len, pp, (1.0 - pp.x) * (1.0 - pp.y), bL, eL, fL, gL, jL);
            AccumulateDirection(direction, len, pp, pp.x * (1.0 - pp.y), cL, fL, gL, hL, kL);
            AccumulateDirection(direction, len, pp, (1.0 - pp.x) * pp.y, fL, iL, jL, kL, nL);
            AccumulateDirection(direction, len, pp, pp.x * pp.y, gL, jL, kL, lL, oL);

            float2 dir2 = direction * direction;
            float dirR = dir2.x + dir2.y;
            if (dirR < (1.0 / 32768.0))
            {
                direction = float2(1.0, 0.0);
            }
            else
            {
                direction *= rsqrt(dirR);
            }

            len *= 0.5;
            len *= len;
            float stretch = dot(direction, direction) / max(abs(direction.x), abs(direction.y));
            float2 length2 = float2(1.0 + (stretch - 1.0) * len, 1.0 - 0.5 * len);
            float lobe = 0.5 + (((1.0 / 4.0) - 0.04) - 0.5) * len;
            float clipValue = 1.0 / max(lobe, 1e-6);

            float3 min4 = min(min(f0, k), min(j, g));
            float3 max4 = max(max(f0, k), max(j, g));

            float3 color = float3(0.0, 0.0, 0.0);
            float weight = 0.0;
            AccumulateTap(color, weight, float2(0.0, -1.0) - pp, direction, length2, lobe, clipValue, b);
            AccumulateTap(color, weight, float2(1.0, -1.0) - pp, direction, length2, lobe, clipValue, c);
            AccumulateTap(color, weight, float2(-1.0, 1.0) - pp, direction, length2, lobe, clipValue, i);
            AccumulateTap(color, weight, float2(0.0, 1.0) - pp, direction, length2, lobe, clipValue, j);
            AccumulateTap(color, weight, float2(0.0, 0.0) - pp, direction, length2, lobe, clipValue, f0);
            AccumulateTap(color, weight, float2(-1.0, 0.0) - pp, direction, length2, lobe, clipValue, e);
            AccumulateTap(color, weight, float2(1.0, 1.0) - pp, direction, length2, lobe, clipValue, k);
            AccumulateTap(color, weight, float2(2.0, 1.0) - pp, direction, length2, lobe, clipValue, l);
            AccumulateTap(color, weight, float2(2.0, 0.0) - pp, direction, length2, lobe, clipValue, h);
            AccumulateTap(color, weight, float2(1.0, 0.0) - pp, direction, length2, lobe, clipValue, g);
            AccumulateTap(color, weight, float2(1.0, 2.0) - pp, direction, length2, lobe, clipValue, o);
            AccumulateTap(color, weight, float2(0.0, 2.0) - pp, direction, length2, lobe, clipValue, n);

            return float4(min(max4, max(min4, color / max(weight, 1e-6))), 1.0);
        }
        """;

    /// <summary>
    /// Reads its input in Rect-local coordinates, the position minus Rect.xy, so SourceSize must
    /// describe that input. A per-channel limit keeps the negative cross weight from pushing any
    /// channel outside 0 to 1. The shader takes the largest of the three limits, the weakest
    /// sharpening, clamps it to -0.1875..0 and scales it by exp2(-Params.w). Params.w 0 keeps full
    /// strength, 1 halves it and 2 quarters it. Flat input passes unchanged, because (4 lobe x +
    /// x)/(4 lobe + 1) equals x. With centre 0.6, neighbours 0.5 and Params.w 0, lobe is -0.1875
    /// and the result is (2 x -0.1875 + 0.6)/0.25 = 0.9.
    /// </summary>
    internal const string FsrRcas = Common + "\n" + """
        Texture2D<float4> FsrInput : register(t0);

        float3 LoadTap(int2 p)
        {
            return FsrInput.Load(int3(clamp(p, int2(0, 0), SourceSize - 1), 0)).rgb;
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            int2 ip = int2(input.position.xy) - int2(Rect.xy);
            float3 b = LoadTap(ip + int2(0, -1));
            float3 d = LoadTap(ip + int2(-1, 0));
            float3 e = LoadTap(ip);
            float3 f = LoadTap(ip + int2(1, 0));
            float3 h = LoadTap(ip + int2(0, 1));

            float bL = (b.r * 0.5) + b.g + (b.b * 0.5);
            float dL = (d.r * 0.5) + d.g + (d.b * 0.5);
            float eL = (e.r * 0.5) + e.g + (e.b * 0.5);
            float fL = (f.r * 0.5) + f.g + (f.b * 0.5);
            float hL = (h.r * 0.5) + h.g + (h.b * 0.5);

            float mn4R = min(min(b.r, d.r), min(f.r, h.r));
            float mn4G = min(min(b.g, d.g), min(f.g, h.g));
            float mn4B = min(min(b.b, d.b), min(f.b, h.b));
            float mx4R = max(max(b.r, d.r), max(f.r, h.r));
            float mx4G = max(max(b.g, d.g), max(f.g, h.g));
            float mx4B = max(max(b.b, d.b), max(f.b, h.b));

            float hitMinR = min(mn4R, e.r) / max(4.0 * mx4R, 1e-6);
            float hitMinG = min(mn4G, e.g) / max(4.0 * mx4G, 1e-6);
            float hitMinB = min(mn4B, e.b) / max(4.0 * mx4B, 1e-6);
            float hitMaxR = (1.0 - max(mx4R, e.r)) / min((4.0 * mn4R) - 4.0, -1e-6);
            float hitMaxG = (1.0 - max(mx4G, e.g)) / min((4.0 * mn4G) - 4.0, -1e-6);
            float hitMaxB = (1.0 - max(mx4B, e.b)) / min((4.0 * mn4B) - 4.0, -1e-6);

            float lobeR = max(-hitMinR, hitMaxR);
            float lobeG = max(-hitMinG, hitMaxG);
            float lobeB = max(-hitMinB, hitMaxB);
            float sharpness = exp2(-Params.w);
            float lobe = max(-0.1875, min(max(max(lobeR, lobeG), lobeB), 0.0)) * sharpness;

            float rcpL = 1.0 / max((4.0 * lobe) + 1.0, 1e-6);
            float3 color = ((b + d + f + h) * lobe + e) * rcpL;
            return float4(clamp(color, 0.0, 1.0), 1.0);
        }
        """;

    /// <summary>
    /// Divides the pixel position by PatternScale, at least 0.001, and wraps it into a tile of
    /// PatternTile logical pixels, at least 1, so every pattern is anchored to the output origin.
    /// Pattern 1 is an 8-unit checkerboard, 2 draws one-unit lines on each tile's top and left
    /// edges, and 3 draws one line every fourth row. Pattern 4 blends in a diagonal gradient whose
    /// alpha rises from 0 to 96/255 at t 0.55 and 160/255 at the far corner. Pattern 5 brightens
    /// four dots of radius 3, and 6 adds alternate-row streaks that fade down the tile. Any other
    /// value gives VoidColor. With scale 2 and tile 16, pixel (35,10) maps to p (1.5,5).
    /// </summary>
    internal const string VoidPattern = Common + "\n" + """
        float3 Piecewise3(float t, float3 a, float3 b, float3 c, float split)
        {
            return t < split ? lerp(a, b, t / split) : lerp(b, c, (t - split) / (1.0 - split));
        }

        float3 VoidPatternColor(float2 pixel)
        {
            float2 logical = pixel / max(PatternScale, 0.001);
            float2 p = fmod(logical, max(PatternTile, 1.0));
            float3 color = VoidColor.rgb;

            if (Pattern == 1)
            {
                float cell = fmod(floor(p.x / 8.0) + floor(p.y / 8.0), 2.0);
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
                if (fmod(floor(p.y), 4.0) < 1.0)
                {
                    color = VoidAccent.rgb;
                }
            }
            else if (Pattern == 4)
            {
                float t = saturate((p.x + p.y) / (2.0 * PatternTile));
                float3 gradient = Piecewise3(
                    t,
                    float3(0.0, 0.0, 0.0),
                    float3(0.227, 0.431, 0.647),
                    float3(0.106, 0.227, 0.361),
                    0.55);
                float alpha = t < 0.55
                    ? lerp(0.0, 96.0 / 255.0, t / 0.55)
                    : lerp(96.0 / 255.0, 160.0 / 255.0, (t - 0.55) / 0.45);
                color = lerp(color, gradient, alpha);
            }
            else if (Pattern == 5)
            {
                bool inside = false;
                if (distance(p, float2(4.0, 4.0)) <= 3.0) { inside = true; }
                if (distance(p, float2(12.0, 4.0)) <= 3.0) { inside = true; }
                if (distance(p, float2(4.0, 12.0)) <= 3.0) { inside = true; }
                if (distance(p, float2(12.0, 12.0)) <= 3.0) { inside = true; }
                if (inside)
                {
                    float t = saturate((p.x + p.y) / (2.0 * PatternTile));
                    float alpha = t < 0.5
                        ? lerp(90.0 / 255.0, 24.0 / 255.0, t * 2.0)
                        : lerp(24.0 / 255.0, 0.0, (t - 0.5) * 2.0);
                    color = lerp(color, float3(1.0, 1.0, 1.0), alpha);
                }
            }
            else if (Pattern == 6)
            {
                if (fmod(floor(p.y), 2.0) < 1.0)
                {
                    float t = saturate(p.y / PatternTile);
                    float3 streak;
                    float alpha;
                    if (t < 0.35)
                    {
                        streak = float3(1.0, 1.0, 1.0);
                        alpha = lerp(70.0 / 255.0, 12.0 / 255.0, t / 0.35);
                    }
                    else if (t < 0.7)
                    {
                        float k = (t - 0.35) / 0.35;
                        streak = lerp(float3(1.0, 1.0, 1.0), float3(0.0, 0.0, 0.0), k);
                        alpha = lerp(12.0 / 255.0, 40.0 / 255.0, k);
                    }
                    else
                    {
                        streak = float3(0.0, 0.0, 0.0);
                        alpha = lerp(40.0 / 255.0, 0.0, (t - 0.7) / 0.3);
                    }

                    color = lerp(color, streak, alpha);
                }
            }

            return color;
        }

        float4 PSMain(PSInput input) : SV_TARGET
        {
            return float4(VoidPatternColor(input.position.xy), 1.0);
        }
        """;

    /// <summary>
    /// Each entry gives a name ending in .vert or .frag, the profile to compile against, and the
    /// source. The vertex entry is the only one with a vs_5_0 target, and its entry point is
    /// VSMain. Every pixel shader entry uses PSMain, so the entry point has to be chosen by target.
    /// </summary>
    internal static readonly (string Name, string Target, string Source)[] All =
    [
        ("Frame.vert", "vs_5_0", Vertex),
        ("Palette.frag", "ps_5_0", Palette),
        ("Scale.frag", "ps_5_0", Scale),
        ("Hqx.frag", "ps_5_0", Hqx),
        ("Mmpx.frag", "ps_5_0", Mmpx),
        ("Xbr.frag", "ps_5_0", Xbr),
        ("FsrEasu.frag", "ps_5_0", FsrEasu),
        ("FsrRcas.frag", "ps_5_0", FsrRcas),
        ("VoidPattern.frag", "ps_5_0", VoidPattern)
    ];
}
