/*
 * Turns a stream of alternating-parity video fields into output frames according to a
 * DeinterlaceMode. Bob passes fields through, Weave interleaves each field with the stored
 * previous one, Blend averages the two, and Auto weaves only after its detector has judged the
 * stream interlaced. Process is the single entry point; outside Bob mode it stores the incoming
 * field into _previousField after composing, so the next call pairs with it. Weave and blend
 * output goes into one reused _composite frame, which a later weave or blend overwrites. Detection
 * state persists across calls with hysteresis counters and is cleared by Reset or a mode change.
 */
using BraraTec.Core;

namespace BraraTec.Video;

/// <summary>
/// Combines successive fields from interlaced modes into full frames. The decoder exposes
/// fields, so frame combining happens at this layer.
/// </summary>
public sealed class InterlaceProcessor
{
    /// <summary>
    /// Pixel differences below are sums of absolute R, G and B differences, so they range from 0 to
    /// 765, and these thresholds apply to that sum. The two confirmation counts give hysteresis: 12
    /// interlaced votes in a row to switch on, 30 progressive votes in a row to switch off.
    /// </summary>
    private const double MinimumVerticalDifference = 6.0;
    private const double MinimumTemporalDifference = 6.0;
    private const double InterlaceRatioPercent = 45.0;
    private const double ProgressiveTemporalLimit = 2.0;
    private const int MinimumInformativeSamples = 8;
    private const int InterlacedConfirmationFields = 12;
    private const int ProgressiveConfirmationFields = 30;

    /// <summary>
    /// Filled by CopyFrom at the end of each non-Bob Process call; its content is only used while
    /// _hasPrevious is true.
    /// </summary>
    private readonly VdlFrame _previousField = new();
    /// <summary>
    /// Output frame for weave and blend, reused and returned by reference on each such call.
    /// </summary>
    private readonly VdlFrame _composite = new();

    private DeinterlaceMode _mode = DeinterlaceMode.Auto;
    private bool _hasPrevious;
    private bool _previousSecondField;
    private bool _interlaced;
    private int _interlacedFields;
    private int _progressiveFields;
    private double _detectionFraction;

    public DeinterlaceMode Mode
    {
        get => _mode;
        set
        {
            // Enum.IsDefined rejects values cast from integers outside the enum.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown deinterlace mode.");
            }

            // Setting the current mode again keeps detection state and the stored field; only a
            // real change calls Reset.
            if (_mode == value)
            {
                return;
            }

            _mode = value;
            Reset();
        }
    }

    public bool IsInterlaced => _interlaced;

    public double DetectionFraction => _detectionFraction;

    /// <summary>
    /// Clears history and detection but not the frame buffers; with _hasPrevious false, the stale
    /// _previousField is ignored until the next field replaces it.
    /// </summary>
    public void Reset()
    {
        _hasPrevious = false;
        _previousSecondField = false;
        _interlaced = false;
        _interlacedFields = 0;
        _progressiveFields = 0;
        _detectionFraction = 0;
    }

    public VdlFrame Process(VdlFrame field, bool secondField)
    {
        ArgumentNullException.ThrowIfNull(field);

        if (_mode == DeinterlaceMode.Bob)
        {
            // Bob neither pairs nor stores fields; clearing _hasPrevious keeps the stale
            // _previousField from being paired later.
            _hasPrevious = false;
            return field;
        }

        // Fields pair only with the opposite parity and equal height, so two first fields in a
        // row, a height change or a zero width returns the field unchanged for this call.
        bool compatible = _hasPrevious
            && _previousSecondField != secondField
            && _previousField.SourceHeight == field.SourceHeight
            && _previousField.SourceWidth > 0
            && field.SourceWidth > 0;
        // The woven frame needs twice the field's lines; a 240-line field needs 480 composite
        // lines. Taller fields skip both detection and composing.
        bool smallEnoughToDetect = field.SourceHeight * 2 <= VdlFrame.MaxLines;

        if (_mode == DeinterlaceMode.Auto && compatible && smallEnoughToDetect)
        {
            UpdateDetection(_previousField, field);
        }
        else if (_mode == DeinterlaceMode.Auto && !smallEnoughToDetect)
        {
            // In Auto, a field too tall to weave drops any interlaced verdict and restarts both
            // vote counts; _detectionFraction keeps its last value.
            _interlaced = false;
            _interlacedFields = 0;
            _progressiveFields = 0;
        }

        // When no composing applies (incompatible pair, Auto judged progressive, or a field too
        // tall), the input field itself is returned.
        VdlFrame result = field;
        if (compatible && smallEnoughToDetect)
        {
            if (_mode == DeinterlaceMode.Weave
                || (_mode == DeinterlaceMode.Auto && _interlaced))
            {
                result = ComposeWeave(field, secondField);
            }
            else if (_mode == DeinterlaceMode.Blend)
            {
                result = ComposeBlend(field);
            }
        }

        // Stored only after composing, because ComposeWeave and ComposeBlend read _previousField
        // as the earlier field. An incompatible field still becomes the next partner.
        _previousField.CopyFrom(field);
        _hasPrevious = true;
        _previousSecondField = secondField;
        return result;
    }

    /// <summary>
    /// Compares, at each sample point, the previous field's row with the current field's same row
    /// (vertical) and the current row with the current field's next row (temporal). It only changes
    /// state when enough points qualify; otherwise the call leaves everything as it was.
    /// </summary>
    private void UpdateDetection(VdlFrame previous, VdlFrame current)
    {
        int height = Math.Min(previous.SourceHeight, current.SourceHeight);
        if (height < MinimumInformativeSamples)
        {
            return;
        }

        // Samples about 48 rows and 64 columns: a 240-line, 320-pixel field gives rowStep 5 and
        // columnStep 5, for up to 48 × 64 = 3072 points.
        int rowStep = Math.Max(1, height / 48);
        int informative = 0;
        int interlaced = 0;
        int progressive = 0;

        for (int row = 0; row + 1 < height; row += rowStep)
        {
            VdlLine previousLine = previous[row];
            VdlLine currentLine = current[row];
            VdlLine nextLine = current[row + 1];
            int width = Math.Min(Math.Min(previousLine.Width, currentLine.Width), nextLine.Width);
            if (width <= 0)
            {
                continue;
            }

            int columnStep = Math.Max(1, width / 64);
            for (int column = 0; column < width; column += columnStep)
            {
                FrameAssembler.ExpandPixel(previousLine, previousLine.PixelBuffer[column], out byte pr, out byte pg, out byte pb);
                FrameAssembler.ExpandPixel(currentLine, currentLine.PixelBuffer[column], out byte cr, out byte cg, out byte cb);
                FrameAssembler.ExpandPixel(nextLine, nextLine.PixelBuffer[column], out byte nr, out byte ng, out byte nb);

                double vertical = Math.Abs(pr - cr) + Math.Abs(pg - cg) + Math.Abs(pb - cb);
                double temporal = Math.Abs(cr - nr) + Math.Abs(cg - ng) + Math.Abs(cb - nb);
                // Points where the current field barely changes between neighbouring rows carry no
                // comb information and are not counted as informative.
                if (temporal < MinimumTemporalDifference)
                {
                    continue;
                }

                informative++;
                // A point counts as interlaced when vertical is at least 6 and at least 45% of
                // temporal, so temporal 40 needs vertical of at least 18. It counts as progressive
                // when vertical is at most 2; points between are informative but unclassified.
                if (vertical >= MinimumVerticalDifference && vertical * 100.0 >= temporal * InterlaceRatioPercent)
                {
                    interlaced++;
                }
                else if (vertical <= ProgressiveTemporalLimit)
                {
                    progressive++;
                }
            }
        }

        // Too few informative or classified points leaves the counters, verdict and fraction
        // untouched, so flat or static fields cast no vote.
        if (informative < MinimumInformativeSamples)
        {
            return;
        }

        int classified = interlaced + progressive;
        if (classified < MinimumInformativeSamples)
        {
            return;
        }

        _detectionFraction = (double)interlaced / informative;
        // A field votes interlaced only with at least 8 interlaced points and at least three times
        // the progressive count: 20 against 6 votes interlaced, 20 against 7 votes progressive.
        // Each vote resets the opposite counter, so a switch needs an unbroken run, though skipped
        // fields do not break it.
        if (interlaced >= MinimumInformativeSamples && interlaced >= progressive * 3)
        {
            _progressiveFields = 0;
            _interlacedFields++;
            if (!_interlaced && _interlacedFields >= InterlacedConfirmationFields)
            {
                _interlaced = true;
            }
        }
        else
        {
            _interlacedFields = 0;
            _progressiveFields++;
            if (_interlaced && _progressiveFields >= ProgressiveConfirmationFields)
            {
                _interlaced = false;
            }
        }
    }

    /// <summary>
    /// Puts the current field into odd composite rows when secondField is true and even rows
    /// otherwise, with the previous field in the other rows. With secondField true, row 3 goes to
    /// row 7 and the previous row 3 to row 6. Process only calls this when field height × 2 fits
    /// VdlFrame.MaxLines, so the row indexes stay in range.
    /// </summary>
    private VdlFrame ComposeWeave(VdlFrame field, bool secondField)
    {
        int pairLimit = 288;
        int pairs = Math.Min(Math.Min(field.SourceHeight, _previousField.SourceHeight), pairLimit);
        // Uses the wider of the two fields, clamped to a line's pixel capacity; each row still
        // keeps its own Width from CopyLine.
        int composedWidth = Math.Clamp(Math.Max(field.SourceWidth, _previousField.SourceWidth), 0, VdlLine.MaxPixels);
        int secondOffset = secondField ? 1 : 0;
        int firstOffset = 1 - secondOffset;

        for (int row = 0; row < pairs; row++)
        {
            CopyLine(field[row], _composite[row * 2 + secondOffset]);
            CopyLine(_previousField[row], _composite[row * 2 + firstOffset]);
        }

        _composite.SourceWidth = composedWidth;
        _composite.SourceHeight = pairs * 2;
        // Set to 0.5 here and to 1.0 for blend, as this composite holds two lines for every field
        // line.
        _composite.PixelAspect = 0.5;
        return _composite;
    }

    /// <summary>
    /// Averages each current-field pixel with the same pixel of the previous field and keeps the
    /// field's height rather than doubling it. Columns past the previous line's width keep the
    /// current colour.
    /// </summary>
    private VdlFrame ComposeBlend(VdlFrame field)
    {
        int height = Math.Min(Math.Min(field.SourceHeight, _previousField.SourceHeight), VdlFrame.MaxLines);
        for (int row = 0; row < height; row++)
        {
            VdlLine current = field[row];
            VdlLine previous = _previousField[row];
            VdlLine destination = _composite[row];
            int width = Math.Clamp(current.Width, 0, VdlLine.MaxPixels);
            for (int column = 0; column < width; column++)
            {
                FrameAssembler.ExpandPixel(current, current.PixelBuffer[column], out byte r, out byte g, out byte b);
                if (column < previous.Width)
                {
                    FrameAssembler.ExpandPixel(previous, previous.PixelBuffer[column], out byte pr, out byte pg, out byte pb);
                    // Rounded average: 100 and 101 give (100 + 101 + 1) >> 1 = 101.
                    r = (byte)((r + pr + 1) >> 1);
                    g = (byte)((g + pg + 1) >> 1);
                    b = (byte)((b + pb + 1) >> 1);
                }

                destination.PixelBuffer[column] = FrameAssembler.PackDirectColor(r, g, b);
            }

            destination.Width = width;
            current.ClutB.CopyTo(destination.ClutB);
            current.ClutG.CopyTo(destination.ClutG);
            current.ClutR.CopyTo(destination.ClutR);
            // Pixels here are rewritten through PackDirectColor, and this line adds
            // FixedClutEnable to the current line's OutControl bits, which CopyLine does not do.
            // CLUTs and other line state come from the current field.
            destination.OutControl = current.OutControl | FrameAssembler.FixedClutEnable;
            destination.ClutDma = current.ClutDma;
            destination.Background = current.Background;
        }

        _composite.SourceWidth = Math.Clamp(field.SourceWidth, 0, VdlLine.MaxPixels);
        _composite.SourceHeight = height;
        _composite.PixelAspect = 1.0;
        return _composite;
    }

    /// <summary>
    /// Copies only the first Width pixels; buffer entries past that keep earlier contents and lie
    /// beyond the new Width.
    /// </summary>
    private static void CopyLine(VdlLine source, VdlLine destination)
    {
        int width = Math.Clamp(source.Width, 0, VdlLine.MaxPixels);
        destination.Width = width;
        source.PixelBuffer.Slice(0, width).CopyTo(destination.PixelBuffer);
        source.ClutB.CopyTo(destination.ClutB);
        source.ClutG.CopyTo(destination.ClutG);
        source.ClutR.CopyTo(destination.ClutR);
        destination.OutControl = source.OutControl;
        destination.ClutDma = source.ClutDma;
        destination.Background = source.Background;
    }
}
