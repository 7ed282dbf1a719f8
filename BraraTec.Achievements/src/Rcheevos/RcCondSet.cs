/*
 * Parses one underscore-separated group of conditions into a set and evaluates that set once per
 * call against an evaluation state. Parse reads each condition through RcCondition.Parse and
 * checks it against shared parse state such as the measured target. It then sorts the conditions
 * into pause, reset, hit-target, measured, other and indirect buckets, and also links all of them
 * in parse order through their Next fields. Test runs the buckets in a fixed order, pause first,
 * and each evaluator reads and writes flags in RcEvalState, so combining conditions such as
 * AndNext or AddHits pass their effect on to the condition that follows them in the same bucket.
 * Hit counts live on the conditions and persist between calls until Reset or a reset rule clears
 * them.
 */
using System;
using System.Collections.Generic;

namespace BraraTec.Achievements.Rcheevos;

/// <summary>
/// A condition set owns its conditions' hit counters, so evaluating the same set again continues
/// counting from the previous call.
/// </summary>
internal sealed class RcCondSet
{
    /// <summary>
    /// The group a condition is sorted into. Combining never names a bucket: such conditions are
    /// held back and stored with the next non-combining condition, or in Other if none follows.
    /// </summary>
    private enum RcConditionClassification
    {
        Combining,
        Pause,
        Reset,
        HitTarget,
        Measured,
        Other,
        Indirect
    }

    /// <summary>
    /// Filled only by Parse or FromLegacyValue. Each condition lands in exactly one bucket, and the
    /// same instance is also reachable through Conditions.
    /// </summary>
    internal List<RcCondition> PauseConditions { get; } = new();
    internal List<RcCondition> ResetConditions { get; } = new();
    internal List<RcCondition> HitTargetConditions { get; } = new();
    internal List<RcCondition> MeasuredConditions { get; } = new();
    internal List<RcCondition> OtherConditions { get; } = new();
    internal List<RcCondition> IndirectConditions { get; } = new();

    public RcCondSet? Next;
    /// <summary>
    /// Head of every condition in parse order, linked through RcCondition.Next; null when the set
    /// is empty.
    /// </summary>
    public RcCondition? Conditions;
    /// <summary>
    /// Copied from the bucket sizes after the buckets are built. Test checks these counts rather
    /// than the lists, so they must be updated whenever a bucket changes.
    /// </summary>
    public int NumPauseConditions;
    public int NumResetConditions;
    public int NumHitTargetConditions;
    public int NumMeasuredConditions;
    public int NumOtherConditions;
    public int NumIndirectConditions;
    /// <summary>
    /// Written by Test from the pause group's outcome; left as it was when the set has no pause
    /// conditions.
    /// </summary>
    public bool IsPaused;

    internal static RcCondSet Parse(RcCursor cursor, RcParseState parse)
    {
        // At the end of input, or at an 'S' or 's', an empty set is returned without consuming
        // anything.
        if (cursor.Current is 'S' or 's' || cursor.End)
            return new RcCondSet();

        var conditions = new List<RcCondition>();
        uint measuredTarget = 0;

        // Clears modifier state carried over from a previous set, so that AddSource, AddAddress
        // and Remember chains never reach across set boundaries.
        parse.AddSourceOper = RcOperator.None;
        parse.AddSourceParent.Type = RcOperandType.None;
        parse.IndirectParent.Type = RcOperandType.None;
        parse.Remember.Type = RcOperandType.None;

        while (true)
        {
            var condition = RcCondition.Parse(cursor, parse);
            // A missing operator is accepted only on modifier conditions, and on Measured only
            // when parsing a value; anything else fails unless non-parse errors are ignored.
            if (condition.Oper == RcOperator.None && !parse.IgnoreNonParseErrors)
            {
                switch (condition.Type)
                {
                    case RcConditionType.AddSource:
                    case RcConditionType.SubSource:
                    case RcConditionType.AddAddress:
                    case RcConditionType.Remember:
                        break;
                    case RcConditionType.Measured:
                        if (!parse.IsValue)
                            throw new RcParseException(RcError.InvalidOperator);
                        break;
                    default:
                        throw new RcParseException(RcError.InvalidOperator);
                }
            }

            // A set may hold only one Measured target. The target is taken from value mode, from
            // the hit count, or from a constant or float right operand, in that order.
            if (condition.Type == RcConditionType.Measured)
            {
                if (measuredTarget != 0)
                {
                    if (!parse.IgnoreNonParseErrors)
                        throw new RcParseException(RcError.MultipleMeasured);
                }
                else if (parse.IsValue)
                {
                    // In value mode the target is uint.MaxValue, and non-modifying conditions also
                    // get that hit target, so their hit count keeps growing.
                    measuredTarget = uint.MaxValue;
                    if (!RcCondition.IsModifying(condition.Oper))
                        condition.RequiredHits = measuredTarget;
                }
                else if (condition.RequiredHits != 0)
                {
                    // Example: Measured with RequiredHits 10 gives a target of 10, whatever the
                    // right operand is.
                    measuredTarget = condition.RequiredHits;
                }
                else if (condition.Operand2.Type == RcOperandType.Const)
                {
                    // Example: with no hit count and a constant right operand of 100, the target
                    // is 100.
                    measuredTarget = condition.Operand2.Num;
                }
                else if (condition.Operand2.Type == RcOperandType.Float)
                {
                    // A float target is truncated toward zero, so 2.9 gives 2.
                    measuredTarget = (uint)condition.Operand2.Double;
                }
                else if (!parse.IgnoreNonParseErrors)
                {
                    throw new RcParseException(RcError.InvalidMeasuredTarget);
                }

                // parse.MeasuredTarget is shared across every set parsed with the same state, so
                // each Measured condition in them must agree on one target.
                if (parse.MeasuredTarget != 0 && measuredTarget != parse.MeasuredTarget && !parse.IgnoreNonParseErrors)
                    throw new RcParseException(RcError.MultipleMeasured);

                parse.MeasuredTarget = measuredTarget;
            }

            // Value expressions may not contain plain Standard or Trigger conditions.
            if (parse.IsValue)
            {
                switch (condition.Type)
                {
                    case RcConditionType.Standard:
                    case RcConditionType.Trigger:
                        if (!parse.IgnoreNonParseErrors)
                            throw new RcParseException(RcError.InvalidValueFlag);
                        break;
                    default:
                        break;
                }
            }

            // Updates the parse state before the next condition is parsed, so modifier conditions
            // can affect how the following condition's operands are read.
            RcCondition.UpdateParseState(condition, parse);
            conditions.Add(condition);

            // Conditions are separated by '_'; any other character ends the set and is left for
            // the caller.
            if (cursor.Current != '_')
                break;

            cursor.Advance();
        }

        var self = new RcCondSet();
        var subSource = new List<RcCondition>();
        // Combining conditions are buffered and flushed into the bucket of the next non-combining
        // one. Example: AndNext, then Standard without hits, then PauseIf gives Other = [AndNext,
        // Standard] and Pause = [PauseIf].
        foreach (var condition in conditions)
        {
            var type = Classify(condition);
            if (type == RcConditionClassification.Combining || type == RcConditionClassification.Indirect)
            {
                if (type == RcConditionClassification.Combining)
                {
                    subSource.Add(condition);
                }
                else
                {
                    // Indirect conditions are bucketed on their own and do not flush the buffer,
                    // so a combining chain can continue past them.
                    AddToBucket(self, [condition], RcConditionClassification.Indirect);
                }

                continue;
            }

            AddToBucket(self, subSource, type);
            subSource.Clear();
            AddToBucket(self, [condition], type);
        }

        // Combining conditions left at the end have no condition to attach to and go to Other.
        if (subSource.Count > 0)
            AddToBucket(self, subSource, RcConditionClassification.Other);

        self.NumPauseConditions = self.PauseConditions.Count;
        self.NumResetConditions = self.ResetConditions.Count;
        self.NumHitTargetConditions = self.HitTargetConditions.Count;
        self.NumMeasuredConditions = self.MeasuredConditions.Count;
        self.NumOtherConditions = self.OtherConditions.Count;
        self.NumIndirectConditions = self.IndirectConditions.Count;
        // The linked list keeps the original parse order, unlike the buckets, and overwrites Next
        // on every condition.
        self.Conditions = BuildLinkedList(conditions);

        // Remember values are bound across the set only when a pause group exists and the parse
        // state shows a Remember was seen.
        if (self.NumPauseConditions > 0 && parse.Remember.Type != RcOperandType.None)
            self.UpdatePauseRemember();

        return self;
    }

    internal static RcCondSet ParseEmpty() => new();

    /// <summary>
    /// Places every condition in the measured bucket, so Test evaluates all of them in order as one
    /// measured group.
    /// </summary>
    internal static RcCondSet FromLegacyValue(IReadOnlyList<RcCondition> conditions)
    {
        var condset = new RcCondSet();
        condset.MeasuredConditions.AddRange(conditions);
        condset.NumMeasuredConditions = conditions.Count;
        condset.Conditions = BuildLinkedList(conditions);
        return condset;
    }

    /// <summary>
    /// Clears hit counts on every linked condition. Evaluation flags live in RcEvalState and are
    /// untouched.
    /// </summary>
    internal void Reset()
    {
        foreach (var condition in AllConditions())
            condition.CurrentHits = 0;
    }

    internal IEnumerable<RcCondition> AllConditions()
    {
        if (Conditions is null)
            yield break;

        RcCondition? condition = Conditions;
        while (condition != null)
        {
            yield return condition;
            condition = condition.Next;
        }
    }

    /// <summary>
    /// Runs one evaluation and returns whether the whole set is true. WasReset is read here but
    /// never cleared; it keeps its value from before the call unless a ResetIf sets it.
    /// </summary>
    internal static bool Test(RcCondSet self, RcEvalState evalState)
    {
        // Sets per-call flags to neutral: true and primed until a condition fails, AndNext true
        // and OrNext false so the first condition is unaffected.
        evalState.MeasuredValue.Type = RcValueType.None;
        evalState.AddHits = 0;
        evalState.IsTrue = true;
        evalState.IsPrimed = true;
        evalState.IsPaused = false;
        evalState.CanMeasure = true;
        evalState.MeasuredFromHits = false;
        evalState.AndNext = true;
        evalState.OrNext = false;
        evalState.ResetNext = false;
        evalState.StopProcessing = false;

        // The pause group runs first and may stop at the first PauseIf that fires. A paused set
        // returns false before any hits are counted in the other groups.
        if (self.NumPauseConditions > 0)
        {
            TestInternal(self.PauseConditions, evalState, true);
            self.IsPaused = evalState.IsPaused;
            if (self.IsPaused)
                return false;
        }

        // All ResetIf conditions are evaluated, because short-circuiting is off; a firing reset
        // sets WasReset and makes the set false.
        if (self.NumResetConditions > 0)
            TestInternal(self.ResetConditions, evalState, false);

        // Hit-target conditions are skipped after a reset, so they gain no hits in the same call.
        if (self.NumHitTargetConditions > 0 && !evalState.WasReset)
            TestInternal(self.HitTargetConditions, evalState, false);

        if (self.NumMeasuredConditions > 0)
        {
            // Measured hit counts are cleared on reset before the measured group is evaluated, so
            // they restart from zero in this same call.
            if (evalState.WasReset)
            {
                foreach (var condition in self.MeasuredConditions)
                    condition.CurrentHits = 0;
            }

            TestInternal(self.MeasuredConditions, evalState, false);
            // A measured value is forced to 0 when a MeasuredIf failed, or when it came from hit
            // counts and a reset happened.
            if (evalState.MeasuredValue.Type != RcValueType.None &&
                (!evalState.CanMeasure || (evalState.MeasuredFromHits && evalState.WasReset)))
            {
                evalState.MeasuredValue.Type = RcValueType.Unsigned;
                evalState.MeasuredValue.U32 = 0;
            }
        }

        if (self.NumOtherConditions > 0)
        {
            // Other conditions run unless the set is already false because of a reset. If the set
            // is false for another reason, they still run so their hits and flags update.
            if (evalState.IsTrue)
            {
                TestInternal(self.OtherConditions, evalState, false);
            }
            else if (!evalState.WasReset)
            {
                TestInternal(self.OtherConditions, evalState, false);
            }
        }

        return evalState.IsTrue;
    }

    /// <summary>
    /// Unknown classifications, including Combining, fall through to Other.
    /// </summary>
    private static void AddToBucket(
        RcCondSet condset,
        IReadOnlyList<RcCondition> conditions,
        RcConditionClassification classification)
    {
        List<RcCondition> bucket = classification switch
        {
            RcConditionClassification.Pause => condset.PauseConditions,
            RcConditionClassification.Reset => condset.ResetConditions,
            RcConditionClassification.HitTarget => condset.HitTargetConditions,
            RcConditionClassification.Measured => condset.MeasuredConditions,
            RcConditionClassification.Indirect => condset.IndirectConditions,
            _ => condset.OtherConditions
        };

        bucket.AddRange(conditions);
    }

    /// <summary>
    /// Links the conditions through Next in list order and returns the first one, or null for an
    /// empty list. Next on each condition is overwritten.
    /// </summary>
    private static RcCondition? BuildLinkedList(IReadOnlyList<RcCondition> conditions)
    {
        RcCondition? head = null;
        RcCondition? previous = null;
        foreach (var condition in conditions)
        {
            if (previous is null)
                head = condition;
            else
                previous.Next = condition;

            previous = condition;
        }

        // Ends the chain so that a Next left from an earlier linking cannot extend it.
        if (previous != null)
            previous.Next = null;

        return head;
    }

    /// <summary>
    /// PauseIf, ResetIf, modifier, combining and measured types map directly. Any other type is
    /// HitTarget when it has a required hit count and Other when it has none, so Standard with
    /// RequiredHits 0 goes to Other.
    /// </summary>
    private static RcConditionClassification Classify(RcCondition condition) => condition.Type switch
    {
        RcConditionType.PauseIf => RcConditionClassification.Pause,
        RcConditionType.ResetIf => RcConditionClassification.Reset,
        RcConditionType.AddSource or RcConditionType.SubSource or RcConditionType.AddAddress => RcConditionClassification.Indirect,
        RcConditionType.Remember or
        RcConditionType.AddHits or
        RcConditionType.SubHits or
        RcConditionType.ResetNextIf or
        RcConditionType.AndNext or
        RcConditionType.OrNext => RcConditionClassification.Combining,
        RcConditionType.MeasuredIf or RcConditionType.Measured => RcConditionClassification.Measured,
        _ => condition.RequiredHits == 0 ? RcConditionClassification.Other : RcConditionClassification.HitTarget
    };

    /// <summary>
    /// Dispatches each condition by type in list order. Only the pause group passes
    /// canShortCircuit, so a ResetIf elsewhere does not stop the conditions after it.
    /// </summary>
    private static void TestInternal(IReadOnlyList<RcCondition> conditions, RcEvalState evalState, bool canShortCircuit)
    {
        foreach (var condition in conditions)
        {
            switch (condition.Type)
            {
                case RcConditionType.Standard:
                    EvaluateStandard(condition, evalState);
                    break;
                case RcConditionType.PauseIf:
                    EvaluatePauseIf(condition, evalState);
                    break;
                case RcConditionType.ResetIf:
                    EvaluateResetIf(condition, evalState);
                    break;
                case RcConditionType.Trigger:
                    EvaluateTrigger(condition, evalState);
                    break;
                case RcConditionType.Measured:
                    EvaluateMeasured(condition, evalState);
                    break;
                case RcConditionType.MeasuredIf:
                    EvaluateMeasuredIf(condition, evalState);
                    break;
                case RcConditionType.AddHits:
                    EvaluateAddHits(condition, evalState);
                    break;
                case RcConditionType.SubHits:
                    EvaluateSubHits(condition, evalState);
                    break;
                case RcConditionType.ResetNextIf:
                    // Combining conditions store their result in a flag that the next evaluated
                    // condition consumes.
                    evalState.ResetNext = EvaluateConditionNoAddHits(condition, evalState);
                    break;
                case RcConditionType.AndNext:
                    evalState.AndNext = EvaluateConditionNoAddHits(condition, evalState);
                    break;
                case RcConditionType.OrNext:
                    evalState.OrNext = EvaluateConditionNoAddHits(condition, evalState);
                    break;
                case RcConditionType.AddSource:
                case RcConditionType.SubSource:
                case RcConditionType.AddAddress:
                // Modifier conditions are not evaluated here.
                case RcConditionType.Remember:
                    break;
                default:
                    // An unknown type makes the whole set false and not primed.
                    evalState.StopProcessing = true;
                    evalState.IsTrue = false;
                    evalState.IsPrimed = false;
                    break;
            }

            if (evalState.StopProcessing && canShortCircuit)
                break;
        }
    }

    /// <summary>
    /// Tests the condition and updates its hit count without applying AddHits. AndNext and OrNext
    /// are consumed and restored to their defaults at the end, so each affects only one condition.
    /// </summary>
    private static bool EvaluateConditionNoAddHits(RcCondition condition, RcEvalState evalState)
    {
        var result = RcCondition.Test(condition, evalState);
        // Stores the raw test result, before it is combined with AndNext or OrNext.
        condition.IsTrue = (byte)(result ? 1 : 0);

        // A pending ResetNextIf clears this condition's hits and forces a false result;
        // WasCondReset records that hits were actually lost.
        if (evalState.ResetNext)
        {
            evalState.WasCondReset |= condition.CurrentHits != 0;
            condition.CurrentHits = 0;
            result = false;
        }
        else
        {
            // Example: a raw true after a failed AndNext becomes false, unless a preceding OrNext
            // was true.
            result &= evalState.AndNext;
            result |= evalState.OrNext;

            if (result)
            {
                evalState.HasHits = true;
                // Without a target, hits count up on every true evaluation. With a target they
                // stop at it, and the result is true only once the count equals the target.
                if (condition.RequiredHits == 0)
                {
                    condition.CurrentHits++;
                }
                else if (condition.CurrentHits < condition.RequiredHits)
                {
                    condition.CurrentHits++;
                    result = condition.CurrentHits == condition.RequiredHits;
                }
            }
            else if (condition.CurrentHits > 0)
            {
                // A false evaluation keeps earlier hits, and the result stays true when the target
                // was already reached.
                evalState.HasHits = true;
                result = condition.CurrentHits == condition.RequiredHits;
            }
        }

        evalState.AndNext = true;
        evalState.OrNext = false;
        return result;
    }

    /// <summary>
    /// Returns the condition's hits plus the pending AddHits sum, clamped at 0, and consumes the
    /// sum. Example: 3 hits with AddHits -5 and a target of 2 gives 0, not a met target.
    /// </summary>
    private static uint EvaluateTotalHits(RcCondition condition, RcEvalState evalState)
    {
        uint totalHits = condition.CurrentHits;

        // prevent subtractions from making the final hit count look like we've achieved the target
        if (condition.RequiredHits != 0)
        {
            var newHits = (int)condition.CurrentHits + evalState.AddHits;
            totalHits = (uint)(newHits >= 0 ? newHits : 0);
        }

        evalState.AddHits = 0;
        return totalHits;
    }

    /// <summary>
    /// Applies AddHits only to conditions with a target. Example: 2 hits plus AddHits 3 against a
    /// target of 5 gives true.
    /// </summary>
    private static bool EvaluateCondition(RcCondition condition, RcEvalState evalState)
    {
        var result = EvaluateConditionNoAddHits(condition, evalState);

        if (evalState.AddHits != 0 && condition.RequiredHits != 0)
            result = EvaluateTotalHits(condition, evalState) >= condition.RequiredHits;

        evalState.AddHits = 0;

        // ResetNext is cleared here, so a ResetNextIf affects the conditions up to and including
        // the next one evaluated through this method.
        evalState.ResetNext = false;
        return result;
    }

    /// <summary>
    /// A failing standard condition makes the set both false and not primed.
    /// </summary>
    private static void EvaluateStandard(RcCondition condition, RcEvalState evalState)
    {
        var result = EvaluateCondition(condition, evalState);

        evalState.IsTrue &= result;
        evalState.IsPrimed &= result;
    }

    private static void EvaluatePauseIf(RcCondition condition, RcEvalState evalState)
    {
        // A firing PauseIf makes the set false and asks TestInternal to stop the pause group.
        if (EvaluateCondition(condition, evalState))
        {
            evalState.IsPaused = true;
            evalState.IsTrue = evalState.IsPrimed = false;
            evalState.StopProcessing = true;
        }
        else if (condition.RequiredHits == 0)
        {
            // PauseIf conditions without hit counts should always reset.
            condition.CurrentHits = 0;
        }
    }

    private static void EvaluateResetIf(RcCondition condition, RcEvalState evalState)
    {
        if (EvaluateCondition(condition, evalState))
        {
            // Bit 1 marks that this ResetIf fired; bit 0 still holds the raw truth stored during
            // evaluation.
            condition.IsTrue |= 2;
            evalState.IsTrue = evalState.IsPrimed = false;
            evalState.WasReset = true;
            evalState.StopProcessing = true;
        }
    }

    /// <summary>
    /// Trigger conditions affect only IsTrue, never IsPrimed, so a set can be primed while its
    /// triggers are still false.
    /// </summary>
    private static void EvaluateTrigger(RcCondition condition, RcEvalState evalState)
    {
        var result = EvaluateCondition(condition, evalState);
        evalState.IsTrue &= result;
    }

    /// <summary>
    /// Without a target, Measured acts like a standard condition and reports Operand1's value. With
    /// a target, it reports the hit total including AddHits. Example: a target of 10, 4 hits and
    /// AddHits 2 report 6 and make the set false.
    /// </summary>
    private static void EvaluateMeasured(RcCondition condition, RcEvalState evalState)
    {
        if (condition.RequiredHits == 0)
        {
            EvaluateStandard(condition, evalState);
            RcOperand.Evaluate(out evalState.MeasuredValue, condition.Operand1, evalState);
            evalState.MeasuredFromHits = false;
        }
        else
        {
            EvaluateConditionNoAddHits(condition, evalState);
            var totalHits = EvaluateTotalHits(condition, evalState);

            var result = totalHits >= condition.RequiredHits;
            evalState.IsTrue &= result;
            evalState.IsPrimed &= result;
            evalState.MeasuredValue = RcTypedValue.FromUnsigned(totalHits);
            evalState.MeasuredFromHits = true;
            evalState.ResetNext = false;
        }
    }

    /// <summary>
    /// A failing MeasuredIf also blocks measuring, which later zeroes any measured value.
    /// </summary>
    private static void EvaluateMeasuredIf(RcCondition condition, RcEvalState evalState)
    {
        var result = EvaluateCondition(condition, evalState);

        evalState.IsTrue &= result;
        evalState.IsPrimed &= result;
        evalState.CanMeasure &= result;
    }

    private static void EvaluateAddHits(RcCondition condition, RcEvalState evalState)
    {
        EvaluateConditionNoAddHits(condition, evalState);
        // Adds this condition's hit count to the running sum used by the next non-combining
        // condition; that condition drops the sum when it has no target.
        evalState.AddHits += (int)condition.CurrentHits;
        evalState.ResetNext = false;
    }

    /// <summary>
    /// Mirrors EvaluateAddHits by subtracting this condition's hits from the running sum.
    /// </summary>
    private static void EvaluateSubHits(RcCondition condition, RcEvalState evalState)
    {
        EvaluateConditionNoAddHits(condition, evalState);
        evalState.AddHits -= (int)condition.CurrentHits;
        evalState.ResetNext = false;
    }

    /// <summary>
    /// Binds Recall operands to the value held by a Remember condition in the pause group, so
    /// conditions outside that group can use it.
    /// </summary>
    private void UpdatePauseRemember()
    {
        RcOperand? remember = null;
        for (int i = 0; i < PauseConditions.Count; i++)
        {
            var condition = PauseConditions[i];
            if (condition.Type is RcConditionType.Remember)
            {
                // When the pause group has several Remember conditions, the last one wins.
                remember = condition.Operand1;
            }
            else if (remember is null)
            {
                // Recall operands in pause conditions before any Remember have no value to refer
                // to, so their memory reference is cleared.
                ClearUnboundRecall(condition.Operand1);
                ClearUnboundRecall(condition.Operand2);
            }
        }

        if (remember == null)
            return;

        // Non-pause conditions are updated in parse order up to and including the first Remember
        // condition found in the whole set.
        bool remembered = false;
        foreach (var condition in AllConditions())
        {
            if (!remembered)
            {
                if (!PauseConditions.Contains(condition))
                {
                    UpdateRecallOperand(condition.Operand1, remember);
                    UpdateRecallOperand(condition.Operand2, remember);
                }

                if (condition.Type is RcConditionType.Remember)
                    remembered = true;
            }
        }
    }

    /// <summary>
    /// Only memory-typed Recall operands hold a reference to clear.
    /// </summary>
    private static void ClearUnboundRecall(RcOperand operand)
    {
        if (operand.Type == RcOperandType.Recall && RcOperand.IsMemRefType(operand.MemRefAccessType))
            operand.MemRef = null;
    }

    /// <summary>
    /// Fills unbound Recall operands with a copy of the remembered operand, looking into the parent
    /// and modifier of modified memory references.
    /// </summary>
    private static void UpdateRecallOperand(RcOperand operand, RcOperand remember)
    {
        if (operand.Type == RcOperandType.Recall)
        {
            if (RcOperand.IsMemRefType(operand.MemRefAccessType) && operand.MemRef is null)
            {
                // The copy overwrites Type, so the copied type is kept in MemRefAccessType and
                // Type is set back to Recall.
                RcOperand.Copy(remember, operand);
                operand.MemRefAccessType = operand.Type;
                operand.Type = RcOperandType.Recall;
            }

            return;
        }

        if (operand.IsMemRef && operand.MemRef is RcModifiedMemRef modified)
        {
            UpdateRecallOperand(modified.Parent, remember);
            UpdateRecallOperand(modified.Modifier, remember);
        }
    }
}
