/*
 * Maps each OutputResolution value to a fixed width and height in presentation pixels, and reports
 * false for any other value.
 */
namespace BraraTec.Video;

/// <summary>
/// Output size in presentation pixels for the selectable display targets.
/// </summary>
public static class OutputResolutionSizes
{
    public static bool TryGetSize(OutputResolution resolution, out int width, out int height)
    {
        switch (resolution)
        {
            // Native through Scale4X are 320 × 240 times 1 to 4; Hd720 and above are fixed 16:9
            // sizes not derived from Native.
            case OutputResolution.Native:
                width = 320;
                height = 240;
                return true;
            case OutputResolution.Scale2X:
                width = 640;
                height = 480;
                return true;
            case OutputResolution.Scale3X:
                width = 960;
                height = 720;
                return true;
            case OutputResolution.Scale4X:
                width = 1280;
                height = 960;
                return true;
            case OutputResolution.Hd720:
                width = 1280;
                height = 720;
                return true;
            case OutputResolution.FullHd1080:
                width = 1920;
                height = 1080;
                return true;
            case OutputResolution.Qhd1440:
                width = 2560;
                height = 1440;
                return true;
            case OutputResolution.Uhd2160:
                width = 3840;
                height = 2160;
                return true;
            // Values outside these cases, such as an integer cast to the enum, return false with 0
            // × 0, so callers must check the result.
            default:
                width = 0;
                height = 0;
                return false;
        }
    }
}
