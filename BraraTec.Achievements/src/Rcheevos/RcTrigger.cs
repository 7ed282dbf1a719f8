/*
 * Parses an achievement definition into a trigger made of an optional core condition set plus a
 * chain of alternative sets. The trigger is then evaluated against memory read through RcPeek.
 * Evaluate refreshes memory references, tests the core and each alternative, combines their
 * paused, primed and measured results, handles hit-count resets, and moves the trigger between
 * Waiting, Active, Primed, Paused and Triggered. RcTypedValue is a 32-bit tagged value whose
 * unsigned, signed and float views share the same bits. It supplies the arithmetic and comparisons
 * used by conditions: floats saturate when converted, and division or modulus by zero yields a
 * None result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace BraraTec.Achievements.Rcheevos;

internal sealed class RcTrigger
{
    /// <summary>
    /// Marks that no measured value has been seen since the last reset, and is only used when
    /// MeasuredTarget is nonzero.
    /// </summary>
    public const uint MeasuredUnknown = 0xFFFFFFFFU;

    /// <summary>
    /// Requirement is the core set, and Alternative heads a list linked through Next. The trigger
    /// fires only when the core holds and at least one alternative holds.
    /// </summary>
    public RcCondSet? Requirement;
    public RcCondSet? Alternative;
    public uint MeasuredValue;
    public uint MeasuredTarget;
    /// <summary>
    /// Filled from the parse state's collected references. UseMemRefs can swap in a list owned
    /// elsewhere.
    /// </summary>
    internal List<RcMemRefBase> MemRefs { get; private set; } = new();
    public bool HasHits;
    public bool MeasuredAsPercent;
    /// <summary>
    /// When false, Evaluate leaves memory references untouched and the caller must refresh them.
    /// </summary>
    internal bool UpdateMemRefsEnabled { get; set; } = true;
    public RcTriggerState State = RcTriggerState.Waiting;

    internal void UseMemRefs(List<RcMemRefBase> memrefs) => MemRefs = memrefs;

    internal static RcTrigger Parse(string memaddr)
    {
        var cursor = new RcCursor(memaddr);
        var parse = new RcParseState();
        return Parse(cursor, parse);
    }

    /// <summary>
    /// Memory references collected in the parse state while the condition sets are parsed become
    /// this trigger's list.
    /// </summary>
    internal static RcTrigger Parse(RcCursor cursor, RcParseState parse)
    {
        var trigger = new RcTrigger();

        ParseInternal(trigger, cursor, parse);

        // Move the memrefs into the trigger.
        trigger.MemRefs = parse.MemRefs;

        return trigger;
    }

    private static void ParseInternal(RcTrigger trigger, RcCursor cursor, RcParseState parse)
    {
        // These fields are read back after parsing, and clearing them first stops a reused
        // RcParseState from carrying values over from an earlier parse.
        parse.MeasuredTarget = 0;
        parse.HasRequiredHits = false;
        parse.MeasuredAsPercent = false;

        // A leading S means the definition has no core group and begins directly with an
        // alternative.
        if (cursor.Current is 'S' or 's')
        {
            trigger.Requirement = null;
        }
        else
        {
            trigger.Requirement = RcCondSet.Parse(cursor, parse);
            // Cleared so the core set never appears to chain into the alternatives.
            trigger.Requirement.Next = null;
        }

        RcCondSet? last = null;

        // Each S starts one alternative, so "A S B S C" yields core A and alternatives B then C.
        while (cursor.Current is 'S' or 's')
        {
            cursor.Advance();
            var nextalt = RcCondSet.Parse(cursor, parse);
            if (last is null)
                trigger.Alternative = nextalt;
            else
                last.Next = nextalt;
            last = nextalt;
        }

        if (last is not null)
            last.Next = null;

        trigger.MeasuredTarget = parse.MeasuredTarget;
        // An unknown marker rather than 0 keeps the first real reading from counting as a change
        // in progress.
        trigger.MeasuredValue = parse.MeasuredTarget != 0 ? 0xFFFFFFFFU : 0U;
        trigger.MeasuredAsPercent = parse.MeasuredAsPercent;
        trigger.State = RcTriggerState.Waiting;
        trigger.HasHits = false;
    }

    /// <summary>
    /// Returns the new state, or Reset as a one-off signal that is never stored in State. A
    /// Triggered trigger answers Inactive on its next call without re-evaluating, while its stored
    /// State stays Triggered.
    /// </summary>
    internal RcTriggerState Evaluate(RcPeek peek, object? userData)
    {
        switch (State)
        {
            case RcTriggerState.Triggered:
                return RcTriggerState.Inactive;
            case RcTriggerState.Inactive:
                // Inactive triggers still refresh memory references so they stay current. Disabled
                // ones do not.
                if (UpdateMemRefsEnabled)
                    UpdateMemRefs(peek, userData);
                return RcTriggerState.Inactive;
            case RcTriggerState.Disabled:
                return RcTriggerState.Inactive;
        }

        if (UpdateMemRefsEnabled)
            UpdateMemRefs(peek, userData);

        var evalState = new RcEvalState
        {
            Peek = peek,
            PeekUserData = userData,
        };

        var measuredValue = default(RcTypedValue);
        bool measuredFromHits = false;
        bool isPaused;
        bool isPrimed;
        bool btrigger;
        if (Requirement is not null)
        {
            btrigger = RcCondSet.Test(Requirement, evalState);
            isPaused = evalState.IsPaused;
            isPrimed = evalState.IsPrimed;

            if (evalState.MeasuredValue.Type != RcValueType.None)
            {
                measuredValue = evalState.MeasuredValue;
                measuredFromHits = evalState.MeasuredFromHits;
            }
        }
        else
        {
            // With no core group, the core counts as true, unpaused and primed, so the
            // alternatives alone decide.
            btrigger = true;
            isPaused = false;
            isPrimed = true;
        }

        var alt = Alternative;
        if (alt is not null)
        {
            // Alternatives combine so that any true alternative triggers, the whole is paused only
            // if every alternative is paused or the core is, and it is primed only if the core and
            // at least one alternative are primed.
            var triggered = false;
            var allPaused = true;
            var allPrimed = false;

            do
            {
                triggered |= RcCondSet.Test(alt, evalState);
                allPaused &= evalState.IsPaused;
                allPrimed |= evalState.IsPrimed;

                if (evalState.MeasuredValue.Type != RcValueType.None)
                {
                    // The largest measured value across all sets wins, along with whether it came
                    // from hit counts.
                    if (measuredValue.Type == RcValueType.None
                        || RcTypedValue.Compare(evalState.MeasuredValue, measuredValue, RcOperator.Gt))
                    {
                        measuredValue = evalState.MeasuredValue;
                        measuredFromHits = evalState.MeasuredFromHits;
                    }
                }

                alt = alt.Next;
            }
            while (alt is not null);

            btrigger &= triggered;
            isPrimed &= allPrimed;
            isPaused |= allPaused;
        }

        // A paused trigger keeps its last measured value. Otherwise the value is forced to
        // unsigned, so a float of 3.7 becomes 3.
        if (!isPaused && measuredValue.Type != RcValueType.None)
        {
            RcTypedValue.Convert(ref measuredValue, RcValueType.Unsigned);
            MeasuredValue = measuredValue.U32;
        }

        if (evalState.WasReset)
        {
            // A value taken from hit counts becomes stale once the counts are cleared below, so it
            // is zeroed.
            if (measuredFromHits)
            {
                MeasuredValue = 0;
            }
            else if (isPaused && MeasuredValue != 0)
            {
                // When paused, the value is zeroed only if a paused set holds a Measured condition
                // whose hit count equals it, meaning it came from the hits being reset.
                if (Requirement is not null && Requirement.IsPaused && CondSetIsMeasuredFromHitCount(Requirement, MeasuredValue))
                {
                    MeasuredValue = 0;
                }
                else
                {
                    alt = Alternative;
                    for (; alt is not null; alt = alt.Next)
                    {
                        if (alt.IsPaused && CondSetIsMeasuredFromHitCount(alt, MeasuredValue))
                        {
                            MeasuredValue = 0;
                            break;
                        }
                    }
                }
            }

            ResetHitCounts();

            // Reset is reported only if hits were actually lost, and a Primed trigger drops back
            // to Active. Otherwise evaluation continues, but the trigger cannot be primed this
            // time.
            if (HasHits)
            {
                HasHits = false;

                if (State == RcTriggerState.Primed)
                    State = RcTriggerState.Active;

                return RcTriggerState.Reset;
            }

            evalState.HasHits = false;
            isPrimed = false;
        }
        else
        {
            if (btrigger)
            {
                // A trigger that is true while still Waiting is held back, so it must be seen
                // false once, leaving Waiting, before it can trigger.
                if (State == RcTriggerState.Waiting)
                {
                    // Predecessor trigger - inhibited. Should NOT trigger, but still evaluate.
                    ResetTrigger();
                    HasHits = false;
                    return RcTriggerState.Waiting;
                }

                State = RcTriggerState.Triggered;
                return RcTriggerState.Triggered;
            }
        }

        HasHits = evalState.HasHits;

        State = isPaused ? RcTriggerState.Paused
            : isPrimed ? RcTriggerState.Primed
            : RcTriggerState.Active;

        // A condition-level reset is reported as Reset, even though State already holds the
        // computed state.
        return evalState.WasCondReset ? RcTriggerState.Reset : State;
    }

    /// <summary>
    /// Forcing Active skips the Waiting hold-back and the Triggered and Inactive short cuts. The
    /// result is true only if this one evaluation triggers.
    /// </summary>
    internal bool Test(RcPeek peek, object? userData)
    {
        State = RcTriggerState.Active;
        return Evaluate(peek, userData) == RcTriggerState.Triggered;
    }

    internal void ResetTrigger()
    {
        ResetHitCounts();
        State = RcTriggerState.Waiting;

        // Restores the unknown marker only for triggers that have a target. Others keep 0.
        if (MeasuredTarget != 0)
            MeasuredValue = MeasuredUnknown;

        HasHits = false;
    }

    internal void UpdateMemRefs(RcPeek peek, object? userData)
    {
        RcMemRefHelpers.UpdateMemRefs(MemRefs, peek, userData);
    }

    public bool IsEmpty => (Requirement is null || Requirement.Conditions is null) && Alternative is null;

    /// <summary>
    /// Matches by reference identity, not by equal contents.
    /// </summary>
    internal bool ContainsMemRef(RcMemRefBase memref)
    {
        foreach (var memref2 in MemRefs)
        {
            if (ReferenceEquals(memref2, memref))
                return true;
        }

        return false;
    }

    private void ResetHitCounts()
    {
        Requirement?.Reset();

        for (var alt = Alternative; alt is not null; alt = alt.Next)
            alt.Reset();
    }

    /// <summary>
    /// Links a measured value to a hit count by equality: a Measured condition with a hit target
    /// and current hits of 5 matches a measured value of 5.
    /// </summary>
    private static bool CondSetIsMeasuredFromHitCount(RcCondSet condset, uint measuredValue)
    {
        foreach (var condition in condset.AllConditions())
        {
            if (condition.Type == RcConditionType.Measured
                && condition.RequiredHits != 0
                && condition.CurrentHits == measuredValue)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every state other than these three counts as active, including Waiting, Primed and Paused.
    /// </summary>
    internal static bool IsActiveState(RcTriggerState state)
    {
        return state switch
        {
            RcTriggerState.Inactive or RcTriggerState.Triggered or RcTriggerState.Disabled => false,
            _ => true,
        };
    }

    /// <summary>
    /// Empty without a target or when inactive. An unknown value shows as 0 and values above the
    /// target are capped, so a target of 50 with a value of 60 shows "50/50" or "100%". Output uses
    /// the invariant culture.
    /// </summary>
    internal string FormatMeasured()
    {
        if (MeasuredTarget == 0 || !IsActiveState(State))
            return string.Empty;

        var measured = MeasuredValue == MeasuredUnknown ? 0U : MeasuredValue;
        if (measured > MeasuredTarget)
            measured = MeasuredTarget;

        return MeasuredAsPercent
            ? string.Create(CultureInfo.InvariantCulture, $"{(uint)((ulong)measured * 100 / MeasuredTarget)}%")
            : string.Create(CultureInfo.InvariantCulture, $"{measured}/{MeasuredTarget}");
    }
}

/// <summary>
/// One 32-bit store read three ways. Type says which view is meaningful, and setting U32, I32 or
/// F32 does not change Type.
/// </summary>
internal struct RcTypedValue
{
    /// <summary>
    /// The single-precision machine epsilon, scaled in CompareFloats to form a relative tolerance.
    /// </summary>
    private const float FloatEpsilon = 1.1920929E-7f;

    public RcValueType Type;
    private uint _bits;

    public uint U32
    {
        readonly get => _bits;
        set => _bits = value;
    }

    public int I32
    {
        readonly get => (int)_bits;
        set => _bits = unchecked((uint)value);
    }

    public float F32
    {
        readonly get => BitConverter.Int32BitsToSingle(unchecked((int)_bits));
        set => _bits = unchecked((uint)BitConverter.SingleToInt32Bits(value));
    }

    internal static RcTypedValue FromUnsigned(uint value)
    {
        var result = default(RcTypedValue);
        result.Type = RcValueType.Unsigned;
        result.U32 = value;
        return result;
    }

    internal static RcTypedValue FromSigned(int value)
    {
        var result = default(RcTypedValue);
        result.Type = RcValueType.Signed;
        result.I32 = value;
        return result;
    }

    internal static RcTypedValue FromFloat(float value)
    {
        var result = default(RcTypedValue);
        result.Type = RcValueType.Float;
        result.F32 = value;
        return result;
    }

    /// <summary>
    /// Signed and unsigned convert by reinterpreting bits, so -1 becomes 4294967295. Floats
    /// truncate and saturate, with NaN and infinity giving 0. A None source gives 0, and any other
    /// target type only changes the tag.
    /// </summary>
    internal static void Convert(ref RcTypedValue value, RcValueType newType)
    {
        switch (newType)
        {
            case RcValueType.Unsigned:
                switch (value.Type)
                {
                    case RcValueType.Unsigned:
                        return;
                    case RcValueType.Signed:
                        value.U32 = unchecked((uint)value.I32);
                        break;
                    case RcValueType.Float:
                        value.U32 = FloatToUnsigned(value.F32);
                        break;
                    default:
                        value.U32 = 0;
                        break;
                }

                break;

            case RcValueType.Signed:
                switch (value.Type)
                {
                    case RcValueType.Signed:
                        return;
                    case RcValueType.Unsigned:
                        value.I32 = unchecked((int)value.U32);
                        break;
                    case RcValueType.Float:
                        value.I32 = FloatToInt32(value.F32);
                        break;
                    default:
                        value.I32 = 0;
                        break;
                }

                break;

            case RcValueType.Float:
                switch (value.Type)
                {
                    case RcValueType.Float:
                        return;
                    case RcValueType.Unsigned:
                        value.F32 = value.U32;
                        break;
                    case RcValueType.Signed:
                        value.F32 = value.I32;
                        break;
                    default:
                        value.F32 = 0.0f;
                        break;
                }

                break;
        }

        value.Type = newType;
    }

    internal static RcTypedValue Converted(RcTypedValue source, RcValueType newType)
    {
        var converted = source;
        Convert(ref converted, newType);
        return converted;
    }

    /// <summary>
    /// Unsigned values become signed first, so unsigned 5 becomes signed -5. None is left as it is.
    /// </summary>
    internal static void Negate(ref RcTypedValue value)
    {
        switch (value.Type)
        {
            case RcValueType.Unsigned:
                Convert(ref value, RcValueType.Signed);
                value.I32 = -value.I32;
                break;
            case RcValueType.Signed:
                value.I32 = -value.I32;
                break;
            case RcValueType.Float:
                value.F32 = -value.F32;
                break;
        }
    }

    /// <summary>
    /// A float amount promotes the value to float, and otherwise the amount is converted to the
    /// value's type. A None value simply takes the amount. Unsigned 3 plus signed -1 turns the
    /// amount into 4294967295, and the sum wraps to 2.
    /// </summary>
    internal static void Add(ref RcTypedValue value, RcTypedValue amount)
    {
        var amountValue = amount;
        if (amountValue.Type != value.Type && value.Type != RcValueType.None)
        {
            if (amountValue.Type == RcValueType.Float)
                Convert(ref value, RcValueType.Float);
            else
                amountValue = Converted(amountValue, value.Type);
        }

        switch (value.Type)
        {
            case RcValueType.Unsigned:
                value.U32 += amountValue.U32;
                break;
            case RcValueType.Signed:
                value.I32 += amountValue.I32;
                break;
            case RcValueType.Float:
                value.F32 += amountValue.F32;
                break;
            case RcValueType.None:
                value = amountValue;
                break;
        }
    }

    /// <summary>
    /// The result keeps the value's integer type unless a float is involved. A None on either side
    /// makes the result None.
    /// </summary>
    internal static void Multiply(ref RcTypedValue value, RcTypedValue amount)
    {
        switch (value.Type)
        {
            case RcValueType.Unsigned:
                switch (amount.Type)
                {
                    case RcValueType.Unsigned:
                        value.U32 *= amount.U32;
                        break;
                    case RcValueType.Signed:
                        value.U32 *= unchecked((uint)amount.I32);
                        break;
                    case RcValueType.Float:
                        Convert(ref value, RcValueType.Float);
                        value.F32 *= amount.F32;
                        break;
                    default:
                        value.Type = RcValueType.None;
                        break;
                }

                break;

            case RcValueType.Signed:
                switch (amount.Type)
                {
                    case RcValueType.Signed:
                        value.I32 *= amount.I32;
                        break;
                    case RcValueType.Unsigned:
                        value.I32 *= unchecked((int)amount.U32);
                        break;
                    case RcValueType.Float:
                        Convert(ref value, RcValueType.Float);
                        value.F32 *= amount.F32;
                        break;
                    default:
                        value.Type = RcValueType.None;
                        break;
                }

                break;

            case RcValueType.Float:
                if (amount.Type == RcValueType.None)
                {
                    value.Type = RcValueType.None;
                    break;
                }

                var converted = Converted(amount, RcValueType.Float);
                value.F32 *= converted.F32;
                break;

            default:
                value.Type = RcValueType.None;
                break;
        }
    }

    /// <summary>
    /// A zero divisor of any type makes the result None. Mixed integer types use the value's type,
    /// so unsigned 7 divided by signed 2 gives unsigned 3. A float on either side produces a float
    /// result.
    /// </summary>
    internal static void Divide(ref RcTypedValue value, RcTypedValue amount)
    {
        var divisor = amount;
        switch (divisor.Type)
        {
            case RcValueType.Unsigned:
                if (divisor.U32 == 0)
                {
                    value.Type = RcValueType.None;
                    return;
                }

                switch (value.Type)
                {
                    case RcValueType.Unsigned:
                        value.U32 /= divisor.U32;
                        return;
                    case RcValueType.Signed:
                        value.I32 = DivideInt32(value.I32, unchecked((int)divisor.U32));
                        return;
                    case RcValueType.Float:
                        divisor = Converted(divisor, RcValueType.Float);
                        break;
                    default:
                        value.Type = RcValueType.None;
                        return;
                }

                break;

            case RcValueType.Signed:
                if (divisor.I32 == 0)
                {
                    value.Type = RcValueType.None;
                    return;
                }

                switch (value.Type)
                {
                    case RcValueType.Signed:
                        value.I32 = DivideInt32(value.I32, divisor.I32);
                        return;
                    case RcValueType.Unsigned:
                        value.U32 /= unchecked((uint)divisor.I32);
                        return;
                    case RcValueType.Float:
                        divisor = Converted(divisor, RcValueType.Float);
                        break;
                    default:
                        value.Type = RcValueType.None;
                        return;
                }

                break;

            case RcValueType.Float:
                break;

            default:
                value.Type = RcValueType.None;
                return;
        }

        if (divisor.F32 == 0.0f)
        {
            value.Type = RcValueType.None;
            return;
        }

        Convert(ref value, RcValueType.Float);
        value.F32 /= divisor.F32;
    }

    /// <summary>
    /// Mirrors Divide, including None for a zero divisor. The float remainder follows C# %, which
    /// keeps the dividend's sign.
    /// </summary>
    internal static void Modulus(ref RcTypedValue value, RcTypedValue amount)
    {
        var divisor = amount;
        switch (divisor.Type)
        {
            case RcValueType.Unsigned:
                if (divisor.U32 == 0)
                {
                    value.Type = RcValueType.None;
                    return;
                }

                switch (value.Type)
                {
                    case RcValueType.Unsigned:
                        value.U32 %= divisor.U32;
                        return;
                    case RcValueType.Signed:
                        value.I32 = ModulusInt32(value.I32, unchecked((int)divisor.U32));
                        return;
                    case RcValueType.Float:
                        divisor = Converted(divisor, RcValueType.Float);
                        break;
                    default:
                        value.Type = RcValueType.None;
                        return;
                }

                break;

            case RcValueType.Signed:
                if (divisor.I32 == 0)
                {
                    value.Type = RcValueType.None;
                    return;
                }

                switch (value.Type)
                {
                    case RcValueType.Signed:
                        value.I32 = ModulusInt32(value.I32, divisor.I32);
                        return;
                    case RcValueType.Unsigned:
                        value.U32 %= unchecked((uint)divisor.I32);
                        return;
                    case RcValueType.Float:
                        divisor = Converted(divisor, RcValueType.Float);
                        break;
                    default:
                        value.Type = RcValueType.None;
                        return;
                }

                break;

            case RcValueType.Float:
                break;

            default:
                value.Type = RcValueType.None;
                return;
        }

        if (divisor.F32 == 0.0f)
        {
            value.Type = RcValueType.None;
            return;
        }

        Convert(ref value, RcValueType.Float);
        value.F32 %= divisor.F32;
    }

    /// <summary>
    /// And and Xor convert both operands to unsigned, and Sub negates amount in place, so the
    /// caller's amount is changed by ref. Operators not listed leave the value untouched.
    /// </summary>
    internal static void Combine(ref RcTypedValue value, ref RcTypedValue amount, RcOperator oper)
    {
        switch (oper)
        {
            case RcOperator.Mult:
                Multiply(ref value, amount);
                break;
            case RcOperator.Div:
                Divide(ref value, amount);
                break;
            case RcOperator.And:
                Convert(ref value, RcValueType.Unsigned);
                Convert(ref amount, RcValueType.Unsigned);
                value.U32 &= amount.U32;
                break;
            case RcOperator.Xor:
                Convert(ref value, RcValueType.Unsigned);
                Convert(ref amount, RcValueType.Unsigned);
                value.U32 ^= amount.U32;
                break;
            case RcOperator.Mod:
                Modulus(ref value, amount);
                break;
            case RcOperator.Add:
                Add(ref value, amount);
                break;
            case RcOperator.Sub:
                Negate(ref amount);
                Add(ref value, amount);
                break;
        }
    }

    /// <summary>
    /// The right side is converted to the left's type unless it is a float, in which case both
    /// compare as floats. Signed -1 Lt unsigned 0 compares as signed and is true. Unknown operators
    /// or a None left side return true.
    /// </summary>
    internal static bool Compare(RcTypedValue left, RcTypedValue right, RcOperator oper)
    {
        var result = left;
        var converted = right;
        if (converted.Type != result.Type)
        {
            if (converted.Type == RcValueType.Float)
                result = Converted(result, converted.Type);
            else
                converted = Converted(converted, result.Type);
        }

        switch (result.Type)
        {
            case RcValueType.Unsigned:
                switch (oper)
                {
                    case RcOperator.Eq: return result.U32 == converted.U32;
                    case RcOperator.Ne: return result.U32 != converted.U32;
                    case RcOperator.Lt: return result.U32 < converted.U32;
                    case RcOperator.Le: return result.U32 <= converted.U32;
                    case RcOperator.Gt: return result.U32 > converted.U32;
                    case RcOperator.Ge: return result.U32 >= converted.U32;
                    default: return true;
                }

            case RcValueType.Signed:
                switch (oper)
                {
                    case RcOperator.Eq: return result.I32 == converted.I32;
                    case RcOperator.Ne: return result.I32 != converted.I32;
                    case RcOperator.Lt: return result.I32 < converted.I32;
                    case RcOperator.Le: return result.I32 <= converted.I32;
                    case RcOperator.Gt: return result.I32 > converted.I32;
                    case RcOperator.Ge: return result.I32 >= converted.I32;
                    default: return true;
                }

            case RcValueType.Float:
                return CompareFloats(result.F32, converted.F32, oper);

            default:
                return true;
        }
    }

    /// <summary>
    /// Values differing by no more than the smaller magnitude times epsilon count as equal: 1.0 and
    /// the next float up differ by exactly that tolerance, so Eq holds. When either value is 0 the
    /// tolerance is 0.
    /// </summary>
    private static bool CompareFloats(float f1, float f2, RcOperator oper)
    {
        if (!f1.Equals(f2))
        {
            var adjustment = MathF.Min(MathF.Abs(f1), MathF.Abs(f2)) * FloatEpsilon;
            var delta = f1 - f2;

            if (MathF.Abs(delta) > adjustment)
            {
                if (delta > adjustment)
                {
                    return oper is RcOperator.Gt or RcOperator.Ge or RcOperator.Ne;
                }

                return oper is RcOperator.Lt or RcOperator.Le or RcOperator.Ne;
            }
        }

        return oper is RcOperator.Eq or RcOperator.Le or RcOperator.Ge;
    }

    /// <summary>
    /// Negative, zero, NaN and infinite inputs give 0, values at the top of the range saturate, and
    /// everything else truncates toward zero.
    /// </summary>
    private static uint FloatToUnsigned(float value)
    {
        if (!float.IsFinite(value) || value <= 0.0f)
            return 0;

        if (value >= 4294967295.0f)
            return uint.MaxValue;

        return (uint)value;
    }

    /// <summary>
    /// Saturates at both ends of the int range, and NaN or infinity gives 0.
    /// </summary>
    private static int FloatToInt32(float value)
    {
        if (!float.IsFinite(value))
            return 0;

        if (value <= -2147483648.0f)
            return int.MinValue;

        if (value >= 2147483647.0f)
            return int.MaxValue;

        return (int)value;
    }

    private static int DivideInt32(int value, int divisor)
    {
        // int.MinValue divided by -1 would throw OverflowException, so the wrapped result
        // int.MinValue is returned instead.
        if (value == int.MinValue && divisor == -1)
            return int.MinValue;

        return value / divisor;
    }

    private static int ModulusInt32(int value, int divisor)
    {
        // The same overflow case for %, whose mathematical result is 0.
        if (value == int.MinValue && divisor == -1)
            return 0;

        return value % divisor;
    }
}
