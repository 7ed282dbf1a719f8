/*
 * Parses one condition of the logic text into an RcCondition, folds modifier chains into shared
 * parse state, and evaluates the condition at run time. ParseInternal clears the hit counters and
 * reads, in order, an optional one-letter type prefix with a colon, the first operand, an
 * operator, the second operand and an optional hit target. Modifier types (AddSource, SubSource,
 * AddAddress, Remember) accept only arithmetic operators or none. UpdateParseState then reads and
 * clears the pending source, indirect and remember slots on RcParseState, so the order in which
 * conditions pass through it decides what each Operand1 absorbs. Test compares the two evaluated
 * operands, while EvaluateConditionValue combines them with the operator.
 */
namespace BraraTec.Achievements.Rcheevos;

/// <summary>
/// A single achievement condition, this is the main component of RetroAchievement logic.
/// </summary>
internal sealed class RcCondition
{
    /// <summary>Gets a value indicating whether the condition type affects subsequent conditions.</summary>
    public bool IsCombining => this.Type is RcConditionType.AddSource or RcConditionType.SubSource or
        RcConditionType.AddAddress or RcConditionType.Remember or RcConditionType.AddHits or
        RcConditionType.SubHits or RcConditionType.ResetNextIf or RcConditionType.AndNext or
        RcConditionType.OrNext;

    /// <summary>
    /// Left operand; UpdateParseState may rewrite it to absorb pending sources, an indirect base or
    /// an arithmetic expression.
    /// </summary>
    public RcOperand Operand1 = new();
    /// <summary>
    /// Right operand; becomes constant 1 when no operator is present, or constant 0 when a
    /// modifier's comparison operator is dropped.
    /// </summary>
    public RcOperand Operand2 = new();
    /// <summary>
    /// Hit target taken from a "(n)" or ".n." suffix; zero when no suffix is given or the operator
    /// is None.
    /// </summary>
    public uint RequiredHits;
    /// <summary>
    /// Running hit count; every parse resets it to zero.
    /// </summary>
    public uint CurrentHits;
    /// <summary>
    /// Following condition in the chain; parsing leaves it untouched.
    /// </summary>
    public RcCondition? Next;
    public RcConditionType Type;
    public RcOperator Oper;
    public byte IsTrue;

    /// <summary>
    /// Parses a condition from its canonical text form.
    /// </summary>
    /// <param name="cursor">Source cursor.</param>
    /// <param name="parse">Parse state.</param>
    /// <returns>The parsed condition.</returns>
    internal static RcCondition Parse(RcCursor cursor, RcParseState parse)
    {
        RcCondition condition = new();
        ParseInternal(condition, cursor, parse);
        return condition;
    }

    /// <summary>
    /// Fills an existing instance, whereas Parse allocates a new one. Advances the cursor and may
    /// set MeasuredAsPercent and HasRequiredHits on the shared state. It throws RcParseException
    /// for an unknown prefix, a malformed hit count, or a missing or misplaced operator unless
    /// IgnoreNonParseErrors is set.
    /// </summary>
    internal static void ParseInternal(RcCondition condition, RcCursor cursor, RcParseState parse)
    {
        bool isModifier = false;

        condition.CurrentHits = 0;
        condition.IsTrue = 0;

        // A prefix is one letter with a colon in second position, matched case-insensitively; for
        // example "R:" and "r:" both give ResetIf. Without that colon the text is a Standard
        // condition.
        if (!cursor.End && cursor.CharAt(1) == ':')
        {
            switch (char.ToLowerInvariant(cursor.Current))
            {
                case 'p':
                    condition.Type = RcConditionType.PauseIf;
                    break;
                case 'r':
                    condition.Type = RcConditionType.ResetIf;
                    break;
                case 'a':
                    condition.Type = RcConditionType.AddSource;
                    isModifier = true;
                    break;
                case 'b':
                    condition.Type = RcConditionType.SubSource;
                    isModifier = true;
                    break;
                case 'c':
                    condition.Type = RcConditionType.AddHits;
                    break;
                case 'd':
                    condition.Type = RcConditionType.SubHits;
                    break;
                case 'n':
                    condition.Type = RcConditionType.AndNext;
                    break;
                case 'o':
                    condition.Type = RcConditionType.OrNext;
                    break;
                case 'm':
                    condition.Type = RcConditionType.Measured;
                    break;
                case 'q':
                    condition.Type = RcConditionType.MeasuredIf;
                    break;
                case 'i':
                    condition.Type = RcConditionType.AddAddress;
                    isModifier = true;
                    break;
                case 't':
                    condition.Type = RcConditionType.Trigger;
                    break;
                case 'k':
                    condition.Type = RcConditionType.Remember;
                    isModifier = true;
                    break;
                case 'z':
                    condition.Type = RcConditionType.ResetNextIf;
                    break;
                case 'g':
                    // 'G' also produces Measured, but it also tells the shared state that measured
                    // values are shown as a percentage.
                    parse.MeasuredAsPercent = true;
                    condition.Type = RcConditionType.Measured;
                    break;
                default:
                    throw new RcParseException(RcError.InvalidConditionType, detail: null);
            }

            // Consumes the letter and the colon.
            cursor.Skip(2);
        }
        else
        {
            condition.Type = RcConditionType.Standard;
        }

        condition.Operand1 = RcOperand.Parse(cursor, parse);

        condition.Oper = ParseOperator(cursor);
        // Single-operand condition. Only modifiers and Measured may omit the operator unless
        // IgnoreNonParseErrors is set.
        if (condition.Oper == RcOperator.None)
        {
            if (!isModifier && condition.Type != RcConditionType.Measured &&
                !parse.IgnoreNonParseErrors)
            {
                throw new RcParseException(RcError.InvalidOperator, detail: null);
            }

            // Supplies constant 1 as the implied right side; no hit suffix is read on this path.
            condition.Operand2 = RcOperand.Const(1);

            condition.RequiredHits = 0;
        }
        else
        {
            // A modifier with a comparison operator: AddSource, SubSource and AddAddress drop the
            // operator, while Remember throws unless IgnoreNonParseErrors is set.
            if (isModifier && !IsModifying(condition.Oper))
            {
                switch (condition.Type)
                {
                    case RcConditionType.AddSource:
                    case RcConditionType.SubSource:
                    case RcConditionType.AddAddress:
                        condition.Oper = RcOperator.None;
                        break;
                    default:
                        if (!parse.IgnoreNonParseErrors)
                        {
                            throw new RcParseException(RcError.InvalidOperator, detail: null);
                        }

                        break;
                }
            }

            condition.Operand2 = RcOperand.Parse(cursor, parse);

            // With the operator dropped, the right operand that was just parsed is replaced by
            // constant 0.
            if (condition.Oper == RcOperator.None)
            {
                condition.Operand2 = RcOperand.Const(0);
            }

            // Parenthesized hit target; for example "(3)" sets RequiredHits to 3. The count
            // returned in consumed is used as the index in the cursor text where ')' must sit, and
            // the cursor then moves one past it.
            if (cursor.Current == '(')
            {
                cursor.Advance();
                if (!RcText.TryParseUInt32(cursor, 10, out uint hits, out int consumed) ||
                    cursor.Text.Length <= consumed || cursor.Text[consumed] != ')')
                {
                    throw new RcParseException(RcError.InvalidRequiredHits, detail: null);
                }

                // A dropped operator discards the target; only a real operator marks the shared
                // state as having hit targets.
                condition.RequiredHits = (condition.Oper == RcOperator.None) ? 0 : hits;

                if (condition.Oper != RcOperator.None)
                {
                    parse.HasRequiredHits = true;
                }

                cursor.Position = consumed + 1;
            }
            else if (cursor.Current == '.')
            {
                // The dotted form ".n." is read the same way but must close with '.'.
                cursor.Advance();
                if (!RcText.TryParseUInt32(cursor, 10, out uint hits, out int consumed) ||
                    cursor.Text.Length <= consumed || cursor.Text[consumed] != '.')
                {
                    throw new RcParseException(RcError.InvalidRequiredHits, detail: null);
                }

                condition.RequiredHits = (condition.Oper == RcOperator.None) ? 0 : hits;

                if (condition.Oper != RcOperator.None)
                {
                    parse.HasRequiredHits = true;
                }

                cursor.Position = consumed + 1;
            }
            else
            {
                // Without a hit suffix there is no target.
                condition.RequiredHits = 0;
            }
        }
    }

    /// <summary>
    /// Determines whether the operator can be used as a condition modifier.
    /// </summary>
    /// <param name="oper">Operator to test.</param>
    /// <returns><see langword="true"/> when the operator can be used as a condition modifier.</returns>
    internal static bool IsModifying(RcOperator oper) => oper is RcOperator.None or RcOperator.Mult or
        RcOperator.Div or RcOperator.And or RcOperator.Xor or RcOperator.Mod or RcOperator.Add or
        RcOperator.Sub;

    /// <summary>
    /// Evaluates both operands against the current eval state and lets RcTypedValue.Compare apply
    /// Oper.
    /// </summary>
    internal static bool Test(RcCondition condition, RcEvalState evalState)
    {
        RcOperand.Evaluate(out RcTypedValue left, condition.Operand1, evalState);
        RcOperand.Evaluate(out RcTypedValue right, condition.Operand2, evalState);
        return RcTypedValue.Compare(left, right, condition.Oper);
    }

    /// <summary>
    /// Starts from Operand1's value and merges Operand2 into it with Oper, returning the result in
    /// value.
    /// </summary>
    internal static void EvaluateConditionValue(out RcTypedValue value, RcCondition condition,
        RcEvalState evalState)
    {
        RcOperand.Evaluate(out value, condition.Operand1, evalState);

        RcOperand.Evaluate(out RcTypedValue rvalue, condition.Operand2, evalState);
        RcTypedValue.Combine(ref value, ref rvalue, condition.Oper);
    }

    /// <summary>
    /// AddAddress, AddSource, SubSource and Remember return early so their pending state survives
    /// for the next condition. Every other type falls through to the tail, which merges any pending
    /// source into Operand1 and clears both pending slots.
    /// </summary>
    internal static void UpdateParseState(RcCondition condition, RcParseState parse)
    {
        RcOperand operand;

        switch (condition.Type)
        {
            case RcConditionType.AddAddress:
                // With an operator, the whole condition becomes the indirect base; otherwise only
                // Operand1 is copied.
                if (condition.Oper != RcOperator.None)
                {
                    RcOperand.FromCondition(condition, parse.IndirectParent, parse);
                }
                else
                {
                    RcOperand.Copy(condition.Operand1, parse.IndirectParent);
                }

                return;

            case RcConditionType.AddSource:
                // First source of a chain: the condition itself becomes the accumulator.
                if (parse.AddSourceParent.Type == RcOperandType.None)
                {
                    RcOperand.FromCondition(condition, parse.AddSourceParent, parse);
                }
                else
                {
                    // A later source is added at 32-bit width, or at float width when the
                    // accumulator is float, and the result replaces the accumulator.
                    RcMemSize size = parse.AddSourceParent.IsFloat ? RcMemSize.Float : RcMemSize.Bits32;

                    operand = new RcOperand();
                    RcOperand.FromCondition(condition, operand, parse);
                    RcOperand.AddSource(operand, parse, size);
                    RcOperand.Copy(operand, parse.AddSourceParent);
                }

                // Records that the accumulator now holds a sum, which later SubSource handling and
                // the tail both check.
                parse.AddSourceOper = RcOperator.AddAccumulator;

                // Clears any pending indirect base so it does not carry on to the next condition.
                parse.IndirectParent.Type = RcOperandType.None;
                return;

            case RcConditionType.SubSource:
                // A leading SubSource stores its value as the accumulator and tags it SubParent.
                if (parse.AddSourceParent.Type == RcOperandType.None)
                {
                    RcOperand.FromCondition(condition, parse.AddSourceParent, parse);
                    parse.AddSourceOper = RcOperator.SubParent;
                }
                else
                {
                    RcMemSize size = parse.AddSourceParent.IsFloat ? RcMemSize.Float : RcMemSize.Bits32;

                    // A pending sum that is not yet a memory reference is wrapped as a modified
                    // memref (sum AddAccumulator 0) and typed as an address before the subtraction
                    // is folded in.
                    if (parse.AddSourceOper == RcOperator.AddAccumulator && !parse.AddSourceParent.IsMemRef)
                    {
                        RcModifiedMemRef modifiedMemRef = parse.AllocModifiedMemRef(parse.AddSourceParent.Size,
                            parse.AddSourceParent, RcOperator.AddAccumulator, RcOperand.Const(0));

                        parse.AddSourceParent.MemRef = modifiedMemRef;
                        parse.AddSourceParent.Type = RcOperandType.Address;
                    }
                    else if (parse.AddSourceOper == RcOperator.SubParent)
                    {
                        // A chain that began with SubSource is wrapped with SubParent against a
                        // zero of matching type; for a constant accumulator, the modified value is
                        // computed at once and stored in Num.
                        RcOperand zeroOperand = parse.AddSourceParent.IsFloat ? RcOperand.FloatConst(0) :
                            RcOperand.Const(0);

                        RcModifiedMemRef modifiedMemRef = parse.AllocModifiedMemRef(size,
                            parse.AddSourceParent, RcOperator.SubParent, zeroOperand);
                        parse.AddSourceParent.MemRef = modifiedMemRef;
                        parse.AddSourceParent.Size = zeroOperand.Size;

                        if (parse.AddSourceParent.Type == RcOperandType.Const)
                        {
                            parse.AddSourceParent.Num = RcMemRefHelpers.GetModifiedValue(modifiedMemRef, null, null);
                        }
                    }

                    // SubAccumulator applies only while this operand is folded in; AddAccumulator
                    // is restored right after.
                    parse.AddSourceOper = RcOperator.SubAccumulator;

                    operand = new RcOperand();
                    RcOperand.FromCondition(condition, operand, parse);
                    RcOperand.AddSource(operand, parse, size);
                    RcOperand.Copy(operand, parse.AddSourceParent);

                    parse.AddSourceOper = RcOperator.AddAccumulator;
                }

                parse.IndirectParent.Type = RcOperandType.None;
                return;

            case RcConditionType.Remember:
                if (condition.Operand1.Type == RcOperandType.Recall && condition.Oper == RcOperator.None &&
                    parse.AddSourceParent.Type == RcOperandType.None && parse.IndirectParent.Type == RcOperandType.None)
                {
                    /* ignore completely redundant Remember flags to avoid weird measured(%) false positives */
                }
                else
                {
                    // The condition, including any pending indirect base, is folded into Operand1,
                    // and any pending sum is merged into it. The result becomes the remembered
                    // value, and both pending slots are cleared.
                    RcOperand.FromCondition(condition, condition.Operand1, parse);
                    if (parse.AddSourceParent.Type != RcOperandType.None)
                    {
                        RcOperand.AddSource(condition.Operand1, parse, condition.Operand1.Size);

                        condition.Operand1.IsCombining = true;
                    }

                    RcOperand.Copy(condition.Operand1, parse.Remember);
                    parse.AddSourceParent.Type = RcOperandType.None;
                    parse.IndirectParent.Type = RcOperandType.None;
                }

                return;

            case RcConditionType.Measured:
                // In value expressions, a Measured condition with an arithmetic operator is
                // collapsed into Operand1 before the shared tail runs.
                if (parse.IsValue)
                {
                    switch (condition.Oper)
                    {
                        case RcOperator.Mult:
                        case RcOperator.Div:
                        case RcOperator.And:
                        case RcOperator.Xor:
                        case RcOperator.Mod:
                        case RcOperator.Add:
                        case RcOperator.Sub:
                            RcOperand.FromCondition(condition, condition.Operand1, parse);
                            break;
                    }
                }

                break;
        }

        // A non-modifier condition ends a source chain: AddAccumulator is turned into a plain Add,
        // and the pending sum is merged into Operand1, which is flagged as combining.
        if (parse.AddSourceParent.Type != RcOperandType.None)
        {
            if (parse.AddSourceOper == RcOperator.AddAccumulator)
            {
                parse.AddSourceOper = RcOperator.Add;
            }

            RcOperand.AddSource(condition.Operand1, parse, condition.Operand1.Size);
            condition.Operand1.IsCombining = true;
        }

        // Clears both pending slots so the next condition starts fresh.
        parse.AddSourceParent.Type = RcOperandType.None;
        parse.IndirectParent.Type = RcOperandType.None;
    }

    /// <summary>
    /// Reads one operator and advances past it. '=' and '==' both mean Eq, '!' must be followed by
    /// '=', and '&lt;' or '&gt;' take an optional '='. End of text, '$', ')', 'S' and '_' return
    /// None without consuming anything, and any other character throws InvalidOperator.
    /// </summary>
    private static RcOperator ParseOperator(RcCursor cursor)
    {
        switch (cursor.Current)
        {
            case '=':
                cursor.Advance();
                if (cursor.Current == '=')
                {
                    cursor.Advance();
                }

                return RcOperator.Eq;
            case '!':
                if (cursor.CharAt(1) == '=')
                {
                    cursor.Skip(2);
                    return RcOperator.Ne;
                }

                throw new RcParseException(RcError.InvalidOperator, detail: null);
            case '<':
                if (cursor.CharAt(1) == '=')
                {
                    cursor.Skip(2);
                    return RcOperator.Le;
                }

                cursor.Advance();
                return RcOperator.Lt;
            case '>':
                if (cursor.CharAt(1) == '=')
                {
                    cursor.Skip(2);
                    return RcOperator.Ge;
                }

                cursor.Advance();
                return RcOperator.Gt;
            case '*':
                cursor.Advance();
                return RcOperator.Mult;
            case '/':
                cursor.Advance();
                return RcOperator.Div;
            case '&':
                cursor.Advance();
                return RcOperator.And;
            case '^':
                cursor.Advance();
                return RcOperator.Xor;
            case '%':
                cursor.Advance();
                return RcOperator.Mod;
            case '+':
                cursor.Advance();
                return RcOperator.Add;
            case '-':
                cursor.Advance();
                return RcOperator.Sub;
            case '\0':
            case '$': // delegate
            case ')': // end measured
            case 'S': // alt
            case '_': // alt
                return RcOperator.None;
            default:
                throw new RcParseException(RcError.InvalidOperator, detail: null);
        }
    }
}
