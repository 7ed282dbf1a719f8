/*
 * Turns each captured video frame into pad buttons for a racing game. Update measures grey road
 * pixels in fixed screen regions to get a road centre, coverage and three lookahead band
 * fractions. It then runs the upset, stuck and stop trackers, which share deadline fields stored
 * as absolute frame numbers, so it is meant to be called once per frame with rising frame numbers.
 * A priority chain then picks the steering direction and another picks throttle, brake or
 * coasting. Long static, loading or low-coverage stretches trigger a throttle-held restart or,
 * when enabled, a menu-advance tap on A.
 */
using System;
using BraraTec.Core;
using BraraTec.Input;

namespace BraraTec.Host;

public sealed class RoadRashAutopilot
{
    /// <summary>
    /// Screen x that the measured road centre is steered toward; LineX within 8 pixels of it counts
    /// as centred throughout the class.
    /// </summary>
    public const int TargetRoadCenterX = 230;
    /// <summary>
    /// Rows from RoadMeasureTop up to this bound are scanned two at a time, giving rows 190, 192 …
    /// 212 when the frame is tall enough.
    /// </summary>
    private const int LookAheadBottom = 214;
    private const int RoadMeasureTop = 190;
    private const int SteerHoldFrames = 10;
    /// <summary>
    /// Steering is held for SteerHoldFrames and the next normal decision comes after this many
    /// frames, so between decisions the pad is briefly released.
    /// </summary>
    private const int DecisionIntervalFrames = 16;
    public const int StuckTriggerFrames = 150;
    public const int RecoveryFrames = 90;
    public const int RecoveryBrakeFrames = 30;
    public const double RoadJumpThreshold = 12;
    public const int PacingCycleFrames = 60;
    public const int PacingOnFrames = 40;
    public const int MaxCoastFrames = 20;
    // The pad has no throttle or brake button; brake is A, which also confirms menus, throttle is B.
    private const ControllerButton Accelerate = ControllerButton.B;
    private const ControllerButton Brake = ControllerButton.A;
    public const double UpsetJumpThreshold = 25;
    public const int UpsetHoldFrames = 30;
    public const int StoppedTriggerFrames = 40;
    public const int CrashRestartFrames = 180;
    public const int CrashRestartMotionFrames = 10;
    public const int MenuAdvanceStaticFrames = 120;
    public const int MenuAdvanceHoldFrames = 20;
    public const int MenuAdvanceIntervalFrames = 60;
    public const int MenuAdvancePulseFrames = 300;
    private const double StaticSceneThreshold = 2;
    private const double MenuStaticThreshold = 6;
    /// <summary>
    /// Reference scene sample; it is only replaced when the scene changes by more than
    /// StaticSceneThreshold, so slow drift still accumulates toward the static counts.
    /// </summary>
    private int[] _sceneSignature;
    private int[] _speedSignature;
    private int _staticFrames;
    private int _menuStaticFrames;
    private int _speedStaticFrames;
    private int _loadFrames;
    private int _lowCoverageFrames;
    private int _crashRestartMotionFrames;
    private long _crashRestartUntil;
    private long _crashRestartStart;
    /// <summary>
    /// Starts one interval in the past so the first menu-advance tap is not delayed by the interval
    /// check.
    /// </summary>
    private long _lastMenuAdvanceFrame = -MenuAdvanceIntervalFrames;
    private long _menuAdvanceUntil;
    private long _menuModeUntil;
    private bool _urgentObstacle;
    private int _steer;
    private long _steerUntil;
    private long _nextDecision;
    /// <summary>
    /// LineX at the last normal steering decision, used to spot a sudden road-centre jump between
    /// decisions.
    /// </summary>
    private double _decisionLineX = double.NaN;
    private long _upsetUntil;
    private double _previousLineX = double.NaN;
    private int _coastStreak;
    /// <summary>
    /// Reference LineX for stuck detection; NaN means no reference yet.
    /// </summary>
    private double _stableLineX = double.NaN;
    private long _stableSince;
    private long _recoveryUntil;
    private long _recoveryStart;
    private int _recoverySteer;

    public double LineX { get; private set; } = double.NaN;
    public double RoadCoverage { get; private set; } = double.NaN;
    public double LookaheadLeft { get; private set; } = double.NaN;
    public double LookaheadCentre { get; private set; } = double.NaN;
    public double LookaheadRight { get; private set; } = double.NaN;
    public bool EnableMenuAdvance { get; set; }
    public Func<bool>? IsLoadActive { get; set; }
    public ControllerState State { get; private set; }
    public int Steering => _steer;
    public bool RecoveryActive { get; private set; }
    public bool CrashRestart { get; private set; }
    public bool MenuAdvance { get; private set; }
    public int StaticFrames => _staticFrames;
    public int ObstacleSteer { get; private set; }
    public bool EmergencyBrake { get; private set; }
    public bool Caution { get; private set; }
    public bool UrbanPacing { get; private set; }
    public bool DetectorUpset { get; private set; }

    public ControllerState Update(VdlFrame frame, long frameNumber)
    {
        // The measurements must run first: the trackers and the steering and button chains below
        // all read these properties.
        LineX = FindRoadCenter(frame, out double coverage);
        RoadCoverage = coverage;
        var (obstacle, brake, caution, urgent) = FindObstacleState(frame, LineX);
        ObstacleSteer = obstacle;
        EmergencyBrake = brake;
        Caution = caution;
        _urgentObstacle = urgent;
        var (left, centre, right) = FindLookaheadFractions(frame);
        LookaheadLeft = left;
        LookaheadCentre = centre;
        LookaheadRight = right;
        // Example: LineX 230, centre band 0.45, left 0.90, right 0.50 gives pacing on, since 0.45
        // > 0.30 and min(0.90, 0.50) < 0.60.
        UrbanPacing = !double.IsNaN(LineX) && !double.IsNaN(LookaheadCentre) &&
            LookaheadCentre > 0.30 && Math.Min(LookaheadLeft, LookaheadRight) < 0.60;
        // Tracker order matters: UpdateStuckTracking may set RecoveryActive, and
        // UpdateStopTracking reads it in the same frame to block menu taps and crash restarts.
        UpdateUpsetTracking(frameNumber);
        UpdateStuckTracking(frame, frameNumber);
        UpdateStopTracking(frame, frameNumber);

        // Steering priority, highest first: menu mode, crash restart, running recovery, urgent
        // obstacle, detector upset, emergency brake, then the normal decision cycle.
        if (frameNumber < _menuModeUntil)
        {
            RecoveryActive = false;
            _steer = 0;
            _steerUntil = frameNumber;
            _nextDecision = frameNumber + 4;
        }
        else if (CrashRestart)
        {
            RecoveryActive = false;
            _steer = 0;
            _steerUntil = frameNumber + SteerHoldFrames;
            _nextDecision = frameNumber + 4;
        }
        else if (RecoveryActive && frameNumber < _recoveryUntil)
        {
            _steer = _recoverySteer;
            _steerUntil = frameNumber + SteerHoldFrames;
        }
        else if (ObstacleSteer != 0 && _urgentObstacle)
        {
            RecoveryActive = false;
            _steer = ObstacleSteer;
            _steerUntil = frameNumber + SteerHoldFrames;
            _nextDecision = frameNumber + 4;
        }
        else if (DetectorUpset)
        {
            RecoveryActive = false;
            _steer = 0;
            _steerUntil = frameNumber + SteerHoldFrames;
            _nextDecision = Math.Max(_nextDecision, frameNumber + 4);
        }
        else if (EmergencyBrake && ObstacleSteer == 0)
        {
            RecoveryActive = false;
            // Keeps whatever steer was already set and only extends its hold while braking
            // straight.
            _steerUntil = frameNumber + SteerHoldFrames;
            _nextDecision = frameNumber + 4;
        }
        else
        {
            RecoveryActive = false;
            // Example: a decision at frame 100 that steers right sets _steerUntil 110 and
            // _nextDecision 116, so frames 100 to 110 hold Right and frames 111 to 115 are
            // neutral.
            if (frameNumber >= _nextDecision)
            {
                if (ObstacleSteer != 0)
                {
                    _steer = ObstacleSteer;
                    _steerUntil = frameNumber + SteerHoldFrames;
                    _nextDecision = frameNumber + DecisionIntervalFrames;
                }
                else if (double.IsNaN(LineX))
                {
                    _steer = 0;
                    _nextDecision = frameNumber + 4;
                }
                else
                {
                    var error = LineX - TargetRoadCenterX;
                    // Example: LineX 245 gives error 15, so desired is 1 (Right); LineX 225 gives
                    // error -5, so desired is 0.
                    var desired = error > 8 ? 1 : error < -8 ? -1 : 0;
                    var sideSteer = FindSideSteer(frame);
                    // A jump of more than RoadJumpThreshold since the last decision, or
                    // disagreement with the desired direction, lets a clear side-road reading win.
                    if (!double.IsNaN(_decisionLineX) && !double.IsNaN(LineX) &&
                        Math.Abs(LineX - _decisionLineX) > RoadJumpThreshold && sideSteer != 0)
                        _steer = sideSteer;
                    else if (desired != 0 && sideSteer != 0 && sideSteer != desired)
                        _steer = sideSteer;
                    else
                        _steer = desired;
                    _decisionLineX = LineX;
                    _steerUntil = frameNumber + SteerHoldFrames;
                    // When centred with no steer, the next check comes after 4 frames instead of
                    // 16 so drift is caught quickly.
                    _nextDecision = frameNumber + (desired == 0 && _steer == 0 ? 4 : DecisionIntervalFrames);
                }
            }
        }
        // Releases steering once the hold deadline has passed; frame _steerUntil itself still
        // steers.
        if (frameNumber > _steerUntil) _steer = 0;

        ControllerButton buttons;
        // Button priority: A during the menu-advance hold, nothing in the rest of menu mode,
        // throttle during crash restart, brake in the first RecoveryBrakeFrames of recovery, then
        // emergency brake, bend lift, pacing coast, caution, and otherwise throttle.
        if (frameNumber < _menuAdvanceUntil)
        {
            buttons = Brake;
        }
        else if (frameNumber < _menuModeUntil)
        {
            buttons = ControllerButton.None;
        }
        else if (CrashRestart)
        {
            // Keep pressing throttle while waiting for the restart.
            buttons = Accelerate;
        }
        else if (RecoveryActive && frameNumber < _recoveryUntil && frameNumber - _recoveryStart < RecoveryBrakeFrames)
        {
            buttons = Brake;
        }
        else if (EmergencyBrake)
        {
            buttons = Brake;
        }
        else if (IsBendLift())
        {
            buttons = ControllerButton.None;
        }
        else if (IsPacingCoast(frameNumber))
        {
            buttons = ControllerButton.None;
        }
        else if (Caution)
        {
            buttons = ControllerButton.None;
        }
        else
        {
            buttons = Accelerate;
        }

        // Never coast for more than MaxCoastFrames in a row: after that a
        // single frame of throttle is added and the streak starts again.
        // Any frame with throttle or brake resets the streak.
        if (_steer < 0) buttons |= ControllerButton.Left;
        else if (_steer > 0) buttons |= ControllerButton.Right;
        // Example: on the 21st straight frame with neither B nor A, the streak exceeds 20, so B is
        // added and the count restarts at 0.
        if ((buttons & (Accelerate | Brake)) == 0 &&
            !EmergencyBrake && !MenuAdvance)
        {
            _coastStreak++;
            if (_coastStreak > MaxCoastFrames)
            {
                buttons |= Accelerate;
                _coastStreak = 0;
            }
        }
        else
        {
            _coastStreak = 0;
        }
        State = new ControllerState(buttons);
        return State;
    }

    /// <summary>
    /// For each scanned row, finds the longest run of road pixels from x 20 and averages the run
    /// midpoints of rows whose run is at least 100 pixels long. Example: a run starting at 150 with
    /// length 160 gives a midpoint of 230. Coverage is road pixels over all sampled pixels,
    /// including rows whose runs were too short. Both results are NaN when no row was sampled or no
    /// row qualified.
    /// </summary>
    private static double FindRoadCenter(VdlFrame frame, out double coverage)
    {
        double centerSum = 0;
        var centerCount = 0;
        var sampleCount = 0;
        var roadCount = 0;
        var bottom = Math.Min(LookAheadBottom, frame.Lines.Length);

        for (var y = Math.Min(RoadMeasureTop, bottom); y < bottom; y += 2)
        {
            var line = frame.Lines[y];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            var bestStart = 0;
            var bestLength = 0;
            var currentStart = -1;

            for (var x = 20; x < width; x++)
            {
                sampleCount++;
                if (IsRoadPixel(line, x))
                {
                    roadCount++;
                    if (currentStart < 0) currentStart = x;
                }
                else if (currentStart >= 0)
                {
                    var length = x - currentStart;
                    if (length > bestLength)
                    {
                        bestLength = length;
                        bestStart = currentStart;
                    }
                    currentStart = -1;
                }
            }

            // A run that reaches the right edge has no closing non-road pixel, so it is measured
            // against the width here.
            if (currentStart >= 0)
            {
                var length = width - currentStart;
                if (length > bestLength)
                {
                    bestLength = length;
                    bestStart = currentStart;
                }
            }

            if (bestLength >= 100)
            {
                centerSum += bestStart + bestLength / 2.0;
                centerCount++;
            }
        }

        coverage = sampleCount == 0 ? double.NaN : roadCount / (double)sampleCount;
        return centerCount == 0 ? double.NaN : centerSum / centerCount;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. The tuple is (steer, brake, caution,
    /// urgent). Only the centre &lt; 0.20 branch with a side band between 0.30 and 0.60 marks the
    /// steer as urgent, which makes Update apply it ahead of upset and braking. Example: LineX 230
    /// with near 0.9, centre 0.3 and far 0.2 skips the first checks and matches the 0.35/0.80/0.40
    /// rule, returning steer -1 with brake.
    /// </summary>
    private static (int Steer, bool Brake, bool Caution, bool UseSteer) FindObstacleState(VdlFrame frame, double lineX)
    {
        // Here near holds the left band (x 120..190) and far the right band (x 250..310); steering
        // -1 moves toward the near side and 1 toward the far side.
        var (near, centre, far) = FindLookaheadFractions(frame);
        if (double.IsNaN(near))
            return (0, false, false, false);

        // Road found but little road in every band ahead: brake without steering.
        if (!double.IsNaN(lineX) && centre < 0.20 && near < 0.35 && far < 0.35)
            return (0, true, false, false);
        if (!double.IsNaN(lineX) && centre > 0.40 && near < 0.40 && far < 0.40)
            return (0, false, true, false);

        if (!double.IsNaN(lineX))
        {
            if (lineX < TargetRoadCenterX - 8 && near < 0.40 && far > 0.7)
                return (1, false, false, false);
            if (lineX > TargetRoadCenterX + 8 && far < 0.4 && near > 0.7)
                return (-1, false, false, false);
        }
        if (!double.IsNaN(lineX) && centre < 0.35 &&
            Math.Max(near, far) > 0.80 && Math.Min(near, far) < 0.40)
            return (near > far ? -1 : 1, true, false, false);
        if (centre < 0.20)
        {
            var side = Math.Max(near, far);
            if (side is >= 0.30 and < 0.60 && Math.Abs(near - far) > 0.20)
                return (near > far ? -1 : 1, false, true, true);
        }

        if (!double.IsNaN(lineX)) {
            if (lineX < TargetRoadCenterX - 8 && near < 0.60 && far > 0.8)
                return (1, false, true, false);
            if (lineX > TargetRoadCenterX + 8 && far < 0.60 && near > 0.8)
                return (-1, false, true, false);
        }
        if (centre < 0.35 && Math.Max(near, far) > 0.60 && Math.Abs(near - far) > 0.25)
            return (near > far ? -1 : 1, false, false, false);
        if (centre < 0.55 && Math.Max(near, far) > 0.60 && Math.Abs(near - far) > 0.30)
            return (near > far ? -1 : 1, false, false, false);
        return (0, false, false, false);
    }

    // Fractions of road pixels in three bands of the lookahead rows:
    // left (x 120..190), centre (x 190..250) and right (x 250..310).
    private static (double Near, double Centre, double Far) FindLookaheadFractions(VdlFrame frame)
    {
        // Rows 120, 122 … 148 are scanned; the row bound and the band edge reuse the
        // StuckTriggerFrames and RoadMeasureTop values, 150 and 190.
        var bottom = Math.Min(StuckTriggerFrames, frame.Lines.Length);
        var centerRoad = 0;
        var centerSamples = 0;
        var nearRoad = 0;
        var nearSamples = 0;
        var farRoad = 0;
        var farSamples = 0;

        for (var y = 120; y < bottom; y += 2)
        {
            var line = frame.Lines[y];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            for (var x = 120; x < Math.Min(RoadMeasureTop, width); x++)
            {
                centerSamples++;
                if (IsRoadPixel(line, x)) centerRoad++;
            }
            for (var x = RoadMeasureTop; x < Math.Min(250, width); x++)
            {
                nearSamples++;
                if (IsRoadPixel(line, x)) nearRoad++;
            }
            for (var x = 250; x < Math.Min(310, width); x++)
            {
                farSamples++;
                if (IsRoadPixel(line, x)) farRoad++;
            }
        }

        // A frame too short or too narrow to fill every band yields NaN for all three, which
        // callers treat as no reading.
        if (farSamples == 0 || centerSamples == 0 || nearSamples == 0)
            return (double.NaN, double.NaN, double.NaN);

        return (
            centerRoad / (double)centerSamples,
            nearRoad / (double)nearSamples,
            farRoad / (double)farSamples);
    }

    // Compares the road on the left and right of the near strip and
    // steers toward the side with clearly more road.
    private static int FindSideSteer(VdlFrame frame)
    {
        // Scans rows 190 … 212, comparing x 20..159 on the left with x 160..299 on the right.
        var bottom = Math.Min(LookAheadBottom, frame.Lines.Length);
        var nearBottom = Math.Min(RoadMeasureTop, bottom);
        var leftRoad = 0;
        var leftSamples = 0;
        var rightRoad = 0;
        var rightSamples = 0;

        for (var y = nearBottom; y < bottom; y += 2)
        {
            var line = frame.Lines[y];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            for (var x = 20; x < Math.Min(160, width); x++)
            {
                leftSamples++;
                if (IsRoadPixel(line, x)) leftRoad++;
            }
            for (var x = 160; x < Math.Min(300, width); x++)
            {
                rightSamples++;
                if (IsRoadPixel(line, x)) rightRoad++;
            }
        }

        if (leftSamples == 0 || rightSamples == 0) return 0;
        var leftFraction = leftRoad / (double)leftSamples;
        var rightFraction = rightRoad / (double)rightSamples;
        // The fractions must differ by more than 0.50. Example: left 0.9 and right 0.3 differ by
        // 0.6, so -1 (Left) is returned.
        if (Math.Abs(leftFraction - rightFraction) <= 0.50)
            return 0;
        return leftFraction > rightFraction ? -1 : 1;
    }

    // Steering through a bend while off centre: lift the throttle when the
    // road ahead narrows and the side being steered into is mostly road.
    private bool IsBendLift()
    {
        // Only applies while a steer is held and the car is more than 8 pixels off the target
        // centre.
        if (_steer == 0 || double.IsNaN(LineX) || Math.Abs(LineX - TargetRoadCenterX) <= 8)
            return false;
        if (double.IsNaN(LookaheadCentre)) return false;
        var side = _steer < 0 ? LookaheadLeft : LookaheadRight;
        return LookaheadCentre < 0.70 && side > 0.8;
    }

    // Periodic coast phase while urban pacing is active.
    private bool IsPacingCoast(long frameNumber)
    {
        if (!UrbanPacing) return false;
        // Coast during the last part of each pacing cycle.
        return (frameNumber % PacingCycleFrames) >= PacingOnFrames;
    }

    /// <summary>
    /// Flags a detector upset for UpsetHoldFrames after LineX moves more than 25 pixels between
    /// consecutive frames. A frame without a road centre clears the previous value, so a jump
    /// across such a frame is not counted. DetectorUpset is first set from the deadline left by
    /// earlier frames.
    /// </summary>
    private void UpdateUpsetTracking(long frameNumber)
    {
        DetectorUpset = frameNumber < _upsetUntil;
        if (double.IsNaN(LineX)) { _previousLineX = double.NaN; return; }
        if (!double.IsNaN(_previousLineX) && Math.Abs(LineX - _previousLineX) > UpsetJumpThreshold)
        {
            _upsetUntil = frameNumber + UpsetHoldFrames;
            DetectorUpset = true;
        }
        _previousLineX = LineX;
    }

    /// <summary>
    /// Runs once per frame after stuck tracking. It ends menu mode early when a road shows with
    /// coverage above 0.70, and it ends a crash restart after 10 straight moving frames. It counts
    /// static, speed-static, loading and low-coverage frames, and it either schedules a
    /// menu-advance tap or starts a crash restart.
    /// </summary>
    private void UpdateStopTracking(VdlFrame frame, long frameNumber)
    {
        if (frameNumber < _menuModeUntil && !double.IsNaN(LineX) && RoadCoverage > 0.70)
        {
            _menuModeUntil = frameNumber;
            _menuAdvanceUntil = frameNumber;
        }
        MenuAdvance = frameNumber < _menuModeUntil;
        CrashRestart = frameNumber < _crashRestartUntil;
        if (CrashRestart)
        {
            // _staticFrames still holds the previous frame's count here; zero means the scene
            // changed last frame.
            if (_staticFrames == 0) _crashRestartMotionFrames++;
            else _crashRestartMotionFrames = 0;
            if (_crashRestartMotionFrames >= CrashRestartMotionFrames)
            {
                _crashRestartUntil = frameNumber;
                CrashRestart = false;
                _crashRestartMotionFrames = 0;
            }
        }
        else
        {
            _crashRestartMotionFrames = 0;
        }
        var currentSignature = BuildSceneSignature(frame);
        // The first frame only stores a reference; counting starts on the next call.
        if (_sceneSignature == null)
        {
            _sceneSignature = currentSignature;
            return;
        }
        var delta = 0L;
        for (var i = 0; i < currentSignature.Length; i++)
            delta += Math.Abs(currentSignature[i] - _sceneSignature[i]);
        var averageDelta = delta / (double)currentSignature.Length;
        // The average absolute change per sample must be at most 2 to count as static; the looser
        // 6 feeds the menu-static count from the same reference.
        if (averageDelta <= StaticSceneThreshold)
            _staticFrames++;
        else
        {
            _staticFrames = 0;
            _sceneSignature = currentSignature;
        }
        if (averageDelta <= MenuStaticThreshold)
            _menuStaticFrames++;
        else
            _menuStaticFrames = 0;

        var speedSignature = BuildSpeedSignature(frame);
        if (_speedSignature == null)
            _speedSignature = speedSignature;
        else
        {
            var speedDelta = 0;
            for (var i = 0; i < speedSignature.Length; i++)
                speedDelta += Math.Abs(speedSignature[i] - _speedSignature[i]);
            // Speedometer samples may change by at most 1 on average; any larger change resets the
            // count and replaces the reference.
            if (speedDelta / (double)speedSignature.Length <= 1)
                _speedStaticFrames++;
            else
            {
                _speedStaticFrames = 0;
                _speedSignature = speedSignature;
            }
        }

        // A null IsLoadActive counts as not loading.
        if (IsLoadActive?.Invoke() == true) _loadFrames++;
        else _loadFrames = 0;
        if (!double.IsNaN(RoadCoverage) && RoadCoverage < 0.50) _lowCoverageFrames++;
        else _lowCoverageFrames = 0;

        var staticFrames = Math.Max(_menuStaticFrames, _speedStaticFrames);
        var confirmedCrashRestart = CrashRestart && frameNumber - _crashRestartStart >= CrashRestartFrames;
        var stopLike = staticFrames >= MenuAdvanceStaticFrames || _loadFrames >= MenuAdvanceStaticFrames || _lowCoverageFrames >= MenuAdvanceStaticFrames || confirmedCrashRestart;
        // A static scene retries the tap every 60 frames; loading or low coverage retries only
        // every MenuAdvancePulseFrames (300).
        var interval = !confirmedCrashRestart && staticFrames >= MenuAdvanceStaticFrames ? 60 : MenuAdvancePulseFrames;
        // No menu advance tap while recovering.
        if (EnableMenuAdvance && !RecoveryActive && stopLike && frameNumber - _lastMenuAdvanceFrame >= interval)
        {
            // The tap holds A for 20 frames inside a 300-frame menu mode, and it cancels any crash
            // restart in progress.
            _lastMenuAdvanceFrame = frameNumber;
            _menuAdvanceUntil = frameNumber + MenuAdvanceHoldFrames;
            _menuModeUntil = frameNumber + MenuAdvancePulseFrames;
            _crashRestartUntil = frameNumber;
            _crashRestartMotionFrames = 0;
            CrashRestart = false;
            MenuAdvance = true;
        }

        // After 40 frames within StaticSceneThreshold of the reference, throttle is held for up to
        // 180 frames; _staticFrames is reset so the count starts fresh.
        if (frameNumber >= _crashRestartUntil && !RecoveryActive &&
            _staticFrames >= StoppedTriggerFrames)
        {
            _crashRestartUntil = frameNumber + CrashRestartFrames;
            _crashRestartStart = frameNumber;
            _staticFrames = 0;
            _crashRestartMotionFrames = 0;
            CrashRestart = true;
        }
    }

    /// <summary>
    /// Samples 84 palette indices: 12 columns (x 20, 30 … 130) on rows 96, 108 … 156, then the 12
    /// speedometer samples that BuildSpeedSignature also takes. Missing rows or columns become
    /// zeros or are skipped by index, so the array layout stays fixed for comparison.
    /// </summary>
    private static int[] BuildSceneSignature(VdlFrame frame)
    {
        var sample = new int[12 * 7];
        var index = 0;
        for (var y = 0; y < 6; y++)
        {
            var lineIndex = 96 + y * 12;
            if (lineIndex >= frame.Lines.Length)
            {
                index += 12;
                continue;
            }
            var line = frame.Lines[lineIndex];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            for (var x = 0; x < 12; x++)
            {
                var sampleX = 20 + x * 10;
                sample[index++] = sampleX < width ? line.PixelBuffer[sampleX] : 0;
            }
        }
        // Also sample the speedometer strip.
        for (var y = 0; y < 2; y++)
        {
            // Rows 212 and 224, with columns at x 196, 208 … 256.
            var lineIndex = RoadMeasureTop + 22 + y * 12;
            if (lineIndex >= frame.Lines.Length)
            {
                index += 6;
                continue;
            }
            var line = frame.Lines[lineIndex];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            for (var x = 0; x < 6; x++)
            {
                var sampleX = 196 + x * 12;
                sample[index++] = sampleX < width ? line.PixelBuffer[sampleX] : 0;
            }
        }
        return sample;
    }

    /// <summary>
    /// Same 12 speedometer-strip samples as the end of the scene signature, kept separately so a
    /// changing speed reading is measured alone.
    /// </summary>
    private static int[] BuildSpeedSignature(VdlFrame frame)
    {
        var sample = new int[12];
        var index = 0;
        for (var y = 0; y < 2; y++)
        {
            var lineIndex = RoadMeasureTop + 22 + y * 12;
            if (lineIndex >= frame.Lines.Length) { index += 6; continue; }
            var line = frame.Lines[lineIndex];
            var width = Math.Min(line.Width, line.PixelBuffer.Length);
            for (var x = 0; x < 6; x++)
            {
                var sampleX = 196 + x * 12;
                sample[index++] = sampleX < width ? line.PixelBuffer[sampleX] : 0;
            }
        }
        return sample;
    }

    /// <summary>
    /// Starts recovery when LineX stays more than 8 pixels off target and within 2 pixels of its
    /// reference for StuckTriggerFrames. Example: LineX staying between 249 and 251 from frame 1000
    /// triggers at frame 1150. While recovery is active the tracker is skipped, and a centred or
    /// missing LineX restarts the timer.
    /// </summary>
    private void UpdateStuckTracking(VdlFrame frame, long frameNumber)
    {
        if (RecoveryActive) return;
        if (double.IsNaN(LineX) || Math.Abs(LineX - TargetRoadCenterX) <= 8)
        {
            _stableLineX = LineX;
            _stableSince = frameNumber;
            return;
        }
        if (double.IsNaN(_stableLineX) || Math.Abs(LineX - _stableLineX) >= 2)
        {
            _stableLineX = LineX;
            _stableSince = frameNumber;
            return;
        }
        if (frameNumber - _stableSince >= StuckTriggerFrames)
        {
            RecoveryActive = true;
            // Steer toward the side with more road, or else back toward
            // the target centre.
            var sideSteer = FindSideSteer(frame);
            // Without a clear side, LineX 250 gives -1 (Left) and LineX 210 gives 1 (Right).
            _recoverySteer = sideSteer != 0 ? sideSteer : (LineX < TargetRoadCenterX ? 1 : -1);
            _recoveryStart = frameNumber;
            _recoveryUntil = frameNumber + RecoveryFrames;
            // Clearing the reference means a fresh stuck period must build up after recovery.
            _stableLineX = double.NaN;
            _stableSince = frameNumber;
        }
    }

    /// <summary>
    /// The low five bits of the pixel select an entry in the line's colour tables. A pixel counts
    /// as road when it is greyish, with a channel spread of at most 40, and its integer average
    /// lies between 45 and 120, the value of MenuAdvanceStaticFrames. Example: (90, 100, 110) has
    /// spread 20 and average 100, so it is road.
    /// </summary>
    private static bool IsRoadPixel(VdlLine line, int x)
    {
        var index = line.PixelBuffer[x] & 31;
        var red = line.ClutR[index];
        var green = line.ClutG[index];
        var blue = line.ClutB[index];
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var luminance = (red + green + blue) / 3;
        return max - min <= 40 && luminance is >= 45 and <= MenuAdvanceStaticFrames;
    }
}
