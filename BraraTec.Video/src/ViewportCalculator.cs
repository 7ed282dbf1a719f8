/*
 * Places the emulated image inside the output area. Stretch fills the whole output; other modes
 * fit the largest rectangle of the target ratio, may shrink it to a whole-number multiple of the
 * source, and centre it.
 */
namespace BraraTec.Video;

public static class ViewportCalculator
{
    public static ViewportRect Compute(int sourceWidth, int sourceHeight, int outputWidth,
        int outputHeight, RendererSettings settings, double pixelAspect = 1.0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeight, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputWidth, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(outputHeight, 1);
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        if (!double.IsFinite(pixelAspect) || pixelAspect<=0)pixelAspect=1.0;
        // Source height after applying the pixel aspect: 240 lines at 2.0 present as 480. Invalid
        // or non-positive aspects count as 1.0.
        int presentedHeight=Math.Max(1,(int)Math.Round(sourceHeight*pixelAspect));

        if (settings.Aspect == AspectMode.Stretch)
            return new ViewportRect(0, 0, outputWidth, outputHeight);

        double target = settings.Aspect switch
        {
            AspectMode.FourThree => 4.0 / 3.0,
            AspectMode.FiveFour => 5.0 / 4.0,
            AspectMode.SixteenNine => 16.0 / 9.0,
            AspectMode.SixteenTen => 16.0 / 10.0,
            AspectMode.TwentyOneNine => 21.0 / 9.0,
            AspectMode.Custom => settings.CustomAspect,
            _ => sourceWidth / (double)presentedHeight
        };

        // Fit within the output area.
        int w = outputWidth, h = (int)Math.Round(outputWidth / target);
        // When the output is too wide for the ratio, the height is fitted first. At 1920x1080 with
        // 4:3, h would be 1440, so h becomes 1080 and w 1440.
        if (h > outputHeight) { h = outputHeight; w = (int)Math.Round(outputHeight * target); }
        w = Math.Max(1, w); h = Math.Max(1, h);
        // Snaps to the largest whole zoom that fits: a 320x240 source in 1440x1080 has scales of
        // 4.5, so zoom 4 gives 1280x960. Zoom is at least 1, so this snap is skipped when even 1x
        // would overflow.
        if (settings.Aspect == AspectMode.Integer || (settings.IntegerScale && settings.Aspect == AspectMode.FourThree))
        {
            double xScale = w/(double)sourceWidth,yScale=h/(double)presentedHeight;
            int zoom=Math.Max(1,(int)Math.Floor(Math.Min(xScale,yScale)));
            int integerWidth=sourceWidth*zoom,integerHeight=presentedHeight*zoom;
            if(integerWidth<=w&&integerHeight<=h){w=integerWidth;h=integerHeight;}
        }

        // Centres the rectangle: (1920-1280)/2 = 320 and (1080-960)/2 = 60.
        int left = (outputWidth - w) / 2, top = (outputHeight - h) / 2;
        return new ViewportRect(left, top, w, h);
    }
}
