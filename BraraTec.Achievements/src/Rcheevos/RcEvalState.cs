/*
 * Mutable flags and accumulators shared by the evaluation methods while a condition set is tested;
 * Test resets most of them on every call.
 */
namespace BraraTec.Achievements.Rcheevos;

internal sealed class RcEvalState
{
    public RcPeek? Peek;
    public object? PeekUserData;
    public RcTypedValue MeasuredValue;
    public int AddHits;

    public bool IsTrue;
    public bool IsPrimed;
    public bool IsPaused;
    public bool CanMeasure;
    public bool MeasuredFromHits;
    public bool AndNext = true;
    public bool OrNext;
    public bool ResetNext;
    public bool StopProcessing;
    public bool WasReset;
    public bool WasCondReset;
    public bool HasHits;
}
