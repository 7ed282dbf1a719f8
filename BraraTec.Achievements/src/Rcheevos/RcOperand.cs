/*
 * Parses one operand of a condition from the cursor into an RcOperand, evaluates it against memory
 * state, and compares operands so the parse state can reuse memrefs. ParseInto looks at the first
 * character and sends the text to one of several paths: a hex, decimal or signed constant, a float
 * literal, a {recall} variable, an @ function, or a memory reference. The memory path gets its
 * memrefs from RcParseState, and it honours the state's IndirectParent and Remember operands, so
 * callers must set those before parsing. Evaluate then reads the memref value and applies the size
 * transform and the BCD or inversion step.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BraraTec.Achievements.Rcheevos;

// ported from rc_parse.c rc_parse_operand + operand helpers

/// <summary>A left or right hand side of a comparison.</summary>
internal sealed class RcOperand
{
    /// <summary>
    /// Longest variable name ParseVariable accepts; the stack buffer holds one more char than this.
    /// </summary>
    public const int MaxVariableNameLength = 15;

    /// <summary>What kind of operand this is (address, delta, const, etc...)</summary>
    public RcOperandType Type = RcOperandType.None;
    /// <summary>The actual memory address being referenced, for memory operands.</summary>
    public RcMemRefBase? MemRef;
    /// <summary>The constant value of this operand, when the operand is a constant.</summary>
    public uint Num;                             /* value for RC_OPERAND_CONST, RC_OPERAND_ADDRESS */
    /// <summary>The constant double value of this operand, when the operand is a floating point constant.</summary>
    public double Double;                        /* value for RC_OPERAND_FLOAT */
    /// <summary>The number of memory bytes being examined, for memory operands.</summary>
    public RcMemSize Size;                       /* number of bytes to read for memory operands */
    /// <summary>
    /// Operand type used when reading the memref; a Recall operand copies the remembered operand's
    /// type here so Evaluate can read it the same way.
    /// </summary>
    public RcOperandType MemRefAccessType = RcOperandType.None;                 /* type of memref used for accessing the memref */
    /// <summary>
    /// Cleared by ParseInto and ParseVariable; Copy carries it over.
    /// </summary>
    public bool IsCombining;
    
    /// <summary>
    /// Shallow copy, so the clone shares the same MemRef object.
    /// </summary>
    internal RcOperand Clone() => (RcOperand)MemberwiseClone();

    internal static RcOperand Const(uint value) => new RcOperand
    {
        Type = RcOperandType.Const,
        Size = RcMemSize.Bits32,
        MemRefAccessType = RcOperandType.None,
        Num = value
    };

    internal static RcOperand FloatConst(double value) => new RcOperand
    {
        Type = RcOperandType.Float,
        Size = RcMemSize.Float,
        MemRefAccessType = RcOperandType.None,
        Double = value
    };

    /// <summary>
    /// Structural equality that AllocModifiedMemRef uses to find an existing modified memref it can
    /// reuse.
    /// </summary>
    internal static bool AreEqual(RcOperand left, RcOperand right)
    {
        // Any operand, including a Func operand, equals itself by reference.
        if (ReferenceEquals(left, right))
            return true;
        if (left.Type != right.Type)
            return false;

        // The operand type decides which fields take part in the comparison.
        switch (left.Type)
        {
            case RcOperandType.Const:
                return left.Num == right.Num;
            case RcOperandType.Float:
                return left.Double.Equals(right.Double);
            case RcOperandType.Recall:
                // Recalls count as equal only when they point at the very same memref object.
                return ReferenceEquals(left.MemRef, right.MemRef);
            case RcOperandType.Func:
                // Two different function operands are never treated as equal.
                return false;
            default:
                // Memory operands must agree on operand size and memref kind and both need a
                // memref; a null memref never matches.
                if (left.Size != right.Size || left.MemRef == null || right.MemRef == null ||
                    left.MemRef.Value.MemRefType != right.MemRef.Value.MemRefType)
                    return false;
                // Modified memrefs compare their modifier type and depth, then recurse into
                // modifier and parent.
                if (left.MemRef is RcModifiedMemRef leftModified && right.MemRef is RcModifiedMemRef rightModified)
                {
                    return leftModified.ModifierType == rightModified.ModifierType &&
                           leftModified.Depth == rightModified.Depth &&
                           AreEqual(leftModified.Modifier, rightModified.Modifier) &&
                           AreEqual(leftModified.Parent, rightModified.Parent);
                }
                // Plain memrefs match on address and on the size read from memory.
                return left.MemRef.Address == right.MemRef.Address && left.MemRef.Value.Size == right.MemRef.Value.Size;
        }
    }

    /// <summary>Returns true if this instance is a memory reference (MEMREF, address, delta, or prior).</summary>
    public bool IsMemRef => Type switch
    {
        RcOperandType.Const or RcOperandType.Float or RcOperandType.Func or RcOperandType.Recall => false,
        _ => true
    };

    /// <summary>Returns true if this instance is a recalled value.</summary>
    public bool IsRecall => Type == RcOperandType.Recall;

    /// <summary>Returns true if this instance is a floating point value.</summary>
    public bool IsFloat
    {
        get
        {
            // A Recall takes its float-ness from its size, which is copied from the remembered
            // operand.
            if (Type == RcOperandType.Float) return true;
            if (Type == RcOperandType.Recall) return RcMemRefHelpers.IsFloat(Size);
            return IsFloatMemRef;
        }
    }

    /// <summary>Returns true if the operand represents a floating point data type.</summary>
    public bool IsFloatMemRef
    {
        get
        {
            if (!IsMemRef || MemRef == null) return false;
            // For a combining (non-indirect) modified memref, the memref's own value size decides
            // whether it is float; otherwise the operand's read size decides.
            if (MemRef is RcModifiedMemRef { ModifierType: not RcOperator.IndirectRead })
                return RcMemRefHelpers.IsFloat(MemRef.Value.Size);
            return RcMemRefHelpers.IsFloat(Size);
        }
    }

    /// <summary>
    /// Static twin of IsMemRef, used for a stored MemRefAccessType; None counts as a memory type
    /// here.
    /// </summary>
    internal static bool IsMemRefType(RcOperandType type) => type switch
    {
        RcOperandType.Const or RcOperandType.Float or RcOperandType.Func or RcOperandType.Recall => false,
        _ => true
    };

    internal static bool IsTransform(RcOperandType type) =>
        type == RcOperandType.Bcd || type == RcOperandType.Inverted;

    /// <summary>
    /// Parses into a new operand and leaves the cursor after the operand text.
    /// </summary>
    internal static RcOperand Parse(RcCursor cursor, RcParseState parse)
    {
        var operand = new RcOperand();
        ParseInto(operand, cursor, parse);
        return operand;
    }

    internal static void ParseInto(RcOperand self, RcCursor cursor, RcParseState parse)
    {
        // Reset first, because ParseInto may be reusing an operand that was combining before.
        self.IsCombining = false;
        bool isFloat = false;
        switch (cursor.Current)
        {
            case 'h':
            case 'H':
                // Rejects "h" followed by a "0x"-style prefix, for example "h0x10".
                if (cursor.CharAt(2) is 'X' or 'x') throw new RcParseException(RcError.InvalidConstOperand);
                cursor.Advance();
                // "h1F" is read as hex, so the constant becomes 31.
                if (!RcText.TryParseUInt32(cursor, 16, out var hex, out var hexEnd)) throw new RcParseException(RcError.InvalidConstOperand);
                SetConst(self, hex);
                cursor.Position = hexEnd;
                return;
            case 'f':
            case 'F':
                // An 'f' followed by a letter is a float memory size such as "fF1234"; an 'f'
                // followed by a digit or sign starts a float literal.
                if (RcText.IsAlpha(cursor.CharAt(1)))
                {
                    ParseMemory(self, cursor, parse);
                    return;
                }
                isFloat = true;
                cursor.Advance();
                break;
            // 'v' only marks a signed decimal, so "v-5" reads like "-5".
            case 'v':
            case 'V':
                cursor.Advance();
                break;
            case '+':
            case '-':
                break;
            case '{':
                cursor.Advance();
                ParseVariable(self, cursor, parse);
                return;
            // "0x" starts a memory reference, not a hex constant.
            case '0' when cursor.CharAt(1) is 'x' or 'X':
                ParseMemory(self, cursor, parse);
                return;
            // A plain decimal constant, for example "123" becomes Num = 123.
            case >= '0' and <= '9':
                if (!RcText.TryParseUInt32(cursor, 10, out var constValue, out var constEnd))
                    throw new RcParseException(RcError.InvalidConstOperand);
                SetConst(self, constValue);
                cursor.Position = constEnd;
                return;
            case '@':
                ParseFunction(self, cursor);
                return;
            // Any other character, such as the d, p, b or ~ prefixes, is left for ParseMemory.
            default:
                ParseMemory(self, cursor, parse);
                return;
        }

        // Shared tail for the 'f', 'v', '+' and '-' forms: an optional sign followed by decimal
        // digits.
        bool negative = false;
        if (cursor.Current == '-') { negative = true; cursor.Advance(); }
        else if (cursor.Current == '+') { cursor.Advance(); }
        if (!RcText.TryParseUInt32(cursor, 10, out var value, out var end))
            throw new RcParseException(isFloat ? RcError.InvalidFpOperand : RcError.InvalidConstOperand);
        // Only the float form with a '.' right after the digits becomes a Float operand; "f2"
        // without a dot ends up as the integer constant 2.
        if (isFloat && cursor.Text.Length > end && cursor.Text[end] == '.')
            ParseDecimalFloat(self, cursor, end, value, negative);
        else
        {
            cursor.Position = end;
            // The size is capped at int.MaxValue before the sign is applied: "-3000000000" is
            // clamped to 2147483647 and is stored as the two's-complement bits of -2147483647.
            if (value > int.MaxValue) value = int.MaxValue;
            // "v-5" is stored as 0xFFFFFFFB.
            SetConst(self, negative ? unchecked((uint)(-value)) : value);
        }
    }

    /// <summary>
    /// Consumes '@' and a name made of letters, digits and underscores; the name is not stored, and
    /// Evaluate returns 0 for a Func operand.
    /// </summary>
    private static void ParseFunction(RcOperand self, RcCursor cursor)
    {
        cursor.Advance();
        if (!RcText.IsAlpha(cursor.Current))
            throw new RcParseException(RcError.InvalidFuncOperand);
        while (RcText.IsAlnum(cursor.Current) || cursor.Current == '_')
            cursor.Advance();
        self.Type = RcOperandType.Func;
        self.Size = RcMemSize.Bits32;
        self.MemRefAccessType = RcOperandType.Address;
    }

    /// <summary>
    /// Reads "name}" after the '{' the caller consumed.
    /// </summary>
    private static void ParseVariable(RcOperand self, RcCursor cursor, RcParseState parse)
    {
        // Holds up to MaxVariableNameLength chars; stackalloc means no heap allocation.
        Span<char> buffer = stackalloc char[RcOperand.MaxVariableNameLength + 1];
        int i = 0;

        // The loop stops at 15 chars, so a longer name fails the '}' check below.
        while (i < MaxVariableNameLength && cursor.Current != '}')
        {
            char c = cursor.Current;
            // The first character must be a letter and the rest letters or digits.
            if (i == 0 ? !RcText.IsAlpha(c) : !RcText.IsAlnum(c))
                throw new RcParseException(RcError.InvalidVariableName);
            buffer[i++] = c;
            cursor.Advance();
        }

        if (i == 0 || cursor.Current != '}')
            throw new RcParseException(RcError.InvalidVariableName);

        cursor.Advance();

        // "recall" is the only name accepted; any other valid name gives UnknownVariableName.
        if (!buffer.Slice(0, i).SequenceEqual("recall".AsSpan()))
            throw new RcParseException(RcError.UnknownVariableName);

        // With nothing remembered yet, the recall has a null memref and Evaluate returns 0 for it.
        if (parse.Remember.Type == RcOperandType.None)
        {
            self.MemRef = null;
            self.Size = RcMemSize.Bits32;
            self.MemRefAccessType = RcOperandType.Address;
        }
        else
        {
            // Otherwise the operand takes on the remembered value, and its original type moves
            // into MemRefAccessType so Evaluate knows how to read it.
            RcOperand.Copy(parse.Remember, self);
            self.IsCombining = false;
            self.MemRefAccessType = self.Type;
        }

        // Type is set last because Copy overwrote it with the remembered type.
        self.Type = RcOperandType.Recall;
    }

    /// <summary>
    /// A single optional prefix sets how the value is read: delta, prior, BCD, inverted, or the
    /// current value when there is no prefix.
    /// </summary>
    private static void ParseMemory(RcOperand self, RcCursor cursor, RcParseState parse)
    {
        switch (cursor.Current)
        {
            case 'd':
            case 'D':
                self.Type = RcOperandType.Delta;
                cursor.Advance();
                break;
            case 'p':
            case 'P':
                self.Type = RcOperandType.Prior;
                cursor.Advance();
                break;
            case 'b':
            case 'B':
                self.Type = RcOperandType.Bcd;
                cursor.Advance();
                break;
            case '~':
                self.Type = RcOperandType.Inverted;
                cursor.Advance();
                break;
            default:
                self.Type = RcOperandType.Address;
                break;
        }
        self.MemRefAccessType = self.Type;

        // Gets the read size and the hex address, then moves the cursor past them.
        ParseMemRef(cursor, out var sizeVal, out var address);
        RcMemSize operandSize = sizeVal;
        self.Size = operandSize;

        // The memref is allocated at the size SharedSize returns, so operands that read different
        // sizes at one address can share a memref.
        RcMemSize size = RcMemRefHelpers.SharedSize(sizeVal);
        // A Prior operand keeps its own size when the shared size would change the mask, because a
        // prior value taken at a wider size could differ.
        if (size != operandSize && self.Type == RcOperandType.Prior && RcMemRefHelpers.Mask(size) != RcMemRefHelpers.Mask(operandSize))
            size = operandSize;

        // Inside an indirect chain, the parsed address becomes a constant offset applied to the
        // parent, not an absolute address.
        if (parse.IndirectParent.Type != RcOperandType.None)
        {
            var offset = RcOperand.Const(address);
            self.MemRef = parse.AllocModifiedMemRef(size, parse.IndirectParent, RcOperator.IndirectRead, offset);
        }
        else
        {
            self.MemRef = parse.AllocMemRef(address, size);
        }
    }

    /// <summary>
    /// Accepts "0x" plus an optional size letter, or "f" plus a float-format letter; both are
    /// followed by a hex address.
    /// </summary>
    private static void ParseMemRef(RcCursor cursor, out RcMemSize size, out uint address)
    {
        if (cursor.Current == '0')
        {
            if (cursor.CharAt(1) is not ('x' or 'X'))
                throw new RcParseException(RcError.InvalidMemoryOperand);
            // Skips "0x" and then consumes the size letter.
            cursor.Skip(2);
            switch (cursor.Advance())
            {
                // Rejects a doubled prefix such as "0x0x10".
                case '0' when cursor.Current == 'x': throw new RcParseException(RcError.InvalidMemoryOperand);
                case 'h' or 'H': size = RcMemSize.Bits8; break;
                // A space after "0x", as in "0x 1234", selects 16-bit.
                case ' ': size = RcMemSize.Bits16; break;
                case 'x' or 'X': size = RcMemSize.Bits32; break;
                case 'm' or 'M': size = RcMemSize.Bit0; break;
                case 'n' or 'N': size = RcMemSize.Bit1; break;
                case 'o' or 'O': size = RcMemSize.Bit2; break;
                case 'p' or 'P': size = RcMemSize.Bit3; break;
                case 'q' or 'Q': size = RcMemSize.Bit4; break;
                case 'r' or 'R': size = RcMemSize.Bit5; break;
                case 's' or 'S': size = RcMemSize.Bit6; break;
                case 't' or 'T': size = RcMemSize.Bit7; break;
                case 'l' or 'L': size = RcMemSize.Low; break;
                case 'u' or 'U': size = RcMemSize.High; break;
                case 'k' or 'K': size = RcMemSize.Bitcount; break;
                case 'w' or 'W': size = RcMemSize.Bits24; break;
                case 'g' or 'G': size = RcMemSize.Bits32Be; break;
                case 'i' or 'I': size = RcMemSize.Bits16Be; break;
                case 'j' or 'J': size = RcMemSize.Bits24Be; break;
                // No size letter: the character read was the first address digit, so step back
                // one. "0x1234" reads 16 bits at address 0x1234.
                default: cursor.Position--; size = RcMemSize.Bits16; break;
            }
        }
        else if (cursor.Current is 'f' or 'F')
        {
            // Skips the 'f', then reads the float format letter.
            cursor.Advance();
            switch (cursor.Advance())
            {
                case 'f' or 'F': size = RcMemSize.Float; break;
                case 'b' or 'B': size = RcMemSize.FloatBe; break;
                case 'h' or 'H': size = RcMemSize.Double32; break;
                case 'i' or 'I': size = RcMemSize.Double32Be; break;
                case 'm' or 'M': size = RcMemSize.Mbf32; break;
                case 'l' or 'L': size = RcMemSize.Mbf32Le; break;
                default: throw new RcParseException(RcError.InvalidFpOperand);
            }
        }
        else
        {
            throw new RcParseException(RcError.InvalidMemoryOperand);
        }

        // A size letter with no hex digits after it, as in "0xH", is an invalid memory operand.
        if (!RcText.TryParseUInt32(cursor, 16, out address, out var end))
            throw new RcParseException(RcError.InvalidMemoryOperand);
        cursor.Position = end;
    }

    /// <summary>
    /// Called with the cursor still before the sign; dotIndex is the '.' right after the integer
    /// digits.
    /// </summary>
    private static void ParseDecimalFloat(RcOperand self, RcCursor cursor, int dotIndex, uint integerValue, bool negative)
    {
        int i = dotIndex + 1;
        // At least one digit must follow the dot; "f1." is rejected.
        if (i >= cursor.Text.Length || !RcText.IsDigit(cursor.Text[i]))
            throw new RcParseException(RcError.InvalidFpOperand);

        ulong fractionalDivisor = 1;
        ulong fractional = 0;
        for (; i < cursor.Text.Length && RcText.IsDigit(cursor.Text[i]); i++)
        {
            // At most nine fractional digits are kept; later digits are consumed but ignored.
            if (fractionalDivisor < 1000000000)
            {
                fractional *= 10;
                fractional += (uint)(cursor.Text[i] - '0');
                fractionalDivisor *= 10;
            }
        }

        double value;
        if (fractional != 0)
        {
            // "f1.25" gives fractional 25 and divisor 100, so 1 + 0.25 = 1.25.
            double fractionalPart = fractional / (double)fractionalDivisor;
            // The sign applies to both parts: "f-1.5" gives -1 - 0.5 = -1.5.
            value = negative ? -(integerValue) - fractionalPart : integerValue + fractionalPart;
        }
        else
        {
            value = negative ? -integerValue : integerValue;
        }

        self.Type = RcOperandType.Float;
        self.Size = RcMemSize.Float;
        self.MemRefAccessType = RcOperandType.None;
        self.Double = value;
        // The cursor moves past every fractional digit, including the ignored ones.
        cursor.Position = i;
    }

    private static void SetConst(RcOperand self, uint value)
    {
        self.Size = RcMemSize.Bits32;
        self.Type = RcOperandType.Const;
        self.MemRefAccessType = RcOperandType.None;
        self.Num = value;
    }

    /// <summary>
    /// Produces the operand's current value; every path that returns early skips the size and
    /// BCD/invert transforms.
    /// </summary>
    internal static void Evaluate(out RcTypedValue result, RcOperand self, RcEvalState evalState)
    {
        switch (self.Type)
        {
            case RcOperandType.Const:
                result = RcTypedValue.FromUnsigned(self.Num);
                return;
            case RcOperandType.Float:
                // The literal is narrowed to single precision.
                result = RcTypedValue.FromFloat((float)self.Double);
                return;
            case RcOperandType.Func:
                result = RcTypedValue.FromUnsigned(0);
                return;
            case RcOperandType.Recall:
                // A recalled constant or float is evaluated again as that type on a clone, so the
                // recall operand itself is not changed.
                if (!IsMemRefType(self.MemRefAccessType))
                {
                    var copy = self.Clone();
                    copy.Type = self.MemRefAccessType;
                    Evaluate(out result, copy, evalState);
                    return;
                }
                // A recall with nothing remembered evaluates to 0.
                if (self.MemRef == null)
                {
                    result = RcTypedValue.FromUnsigned(0);
                    return;
                }
                RcMemRefHelpers.GetMemRefValue(out result, self.MemRef, self.MemRefAccessType);
                break;
            default:
                // A memory operand without an allocated memref evaluates to 0.
                if (self.MemRef == null)
                {
                    result = RcTypedValue.FromUnsigned(0);
                    return;
                }
                // Type tells the helper whether to read the current, delta or prior value.
                RcMemRefHelpers.GetMemRefValue(out result, self.MemRef, self.Type);
                break;
        }

        // The size transform happens before the BCD or inversion step, which works on the value
        // already shaped by the size.
        RcMemRefHelpers.Transform(ref result, self.Size);
        if (result.Type == RcValueType.Unsigned)
        {
            // Only unsigned results get BCD decoding or inversion; a Recall never matches those
            // types.
            result.U32 = TransformOperandValue(result.U32, self);
        }
    }

    /// <summary>
    /// Turns a condition into one operand: with no operator it is operand1; otherwise it is a
    /// modified memref that combines both operands.
    /// </summary>
    internal static void FromCondition(RcCondition condition, RcOperand operand, RcParseState parse)
    {
        if (condition.Oper == RcOperator.None)
        {
            if (!ReferenceEquals(operand, condition.Operand1))
                Copy(condition.Operand1, operand);
            return;
        }
        RcMemSize size = RcMemSize.Bits32;
        // The combined value is float if either side is float, otherwise 32-bit.
        if (condition.Operand1.IsFloat || condition.Operand2.IsFloat)
            size = RcMemSize.Float;
        operand.MemRef = parse.AllocModifiedMemRef(size, condition.Operand1, condition.Oper, condition.Operand2);
        operand.Type = operand.MemRefAccessType = RcOperandType.Address;
        operand.Size = size;
    }

    /// <summary>
    /// Copies every field; MemRef is shared, not duplicated.
    /// </summary>
    internal static void Copy(RcOperand source, RcOperand destination)
    {
        destination.MemRef = source.MemRef;
        destination.Num = source.Num;
        destination.Double = source.Double;
        destination.Type = source.Type;
        destination.Size = source.Size;
        destination.MemRefAccessType = source.MemRefAccessType;
        destination.IsCombining = source.IsCombining;
    }

    /// <summary>
    /// Folds this operand into the pending add-source parent and operator, leaving a 32-bit Address
    /// operand that reads the combined memref.
    /// </summary>
    internal static void AddSource(RcOperand self, RcParseState parse, RcMemSize newSize)
    {
        RcModifiedMemRef memRef;
        // When a Delta or Prior operand matches a parent of the same type, both are read as
        // Address inside the combined memref, and the parent's type is changed to Address.
        if ((self.Type == RcOperandType.Delta || self.Type == RcOperandType.Prior) &&
            self.Type == parse.AddSourceParent.Type)
        {
            var copy = self.Clone();
            copy.Type = parse.AddSourceParent.Type = RcOperandType.Address;
            memRef = parse.AllocModifiedMemRef(newSize, parse.AddSourceParent, parse.AddSourceOper, copy);
        }
        else
        {
            // AllocModifiedMemRef clones its operands, so setting self's type afterwards leaves
            // the stored modifier with its original type.
            memRef = parse.AllocModifiedMemRef(newSize, parse.AddSourceParent, parse.AddSourceOper, self);
            self.Type = self.MemRefAccessType = RcOperandType.Address;
        }
        self.MemRef = memRef;
        self.Size = RcMemSize.Bits32;
    }

    /// <summary>
    /// Applies the BCD or inversion that the operand's Type asks for; other types return the value
    /// unchanged.
    /// </summary>
    private static uint TransformOperandValue(uint value, RcOperand self)
    {
        switch (self.Type)
        {
            case RcOperandType.Bcd:
                switch (self.Size)
                {
                    case RcMemSize.Bits8:
                        // Each nibble is one decimal digit: 0x42 becomes 4*10 + 2 = 42.
                        value = ((value >> 4) & 0x0F) * 10 + (value & 0x0F);
                        break;
                    case RcMemSize.Bits16:
                    case RcMemSize.Bits16Be:
                        value = ((value >> 12) & 0x0F) * 1000 + ((value >> 8) & 0x0F) * 100 +
                                ((value >> 4) & 0x0F) * 10 + (value & 0x0F);
                        break;
                    case RcMemSize.Bits24:
                    case RcMemSize.Bits24Be:
                        value = ((value >> 20) & 0x0F) * 100000 + ((value >> 16) & 0x0F) * 10000 +
                                ((value >> 12) & 0x0F) * 1000 + ((value >> 8) & 0x0F) * 100 +
                                ((value >> 4) & 0x0F) * 10 + (value & 0x0F);
                        break;
                    case RcMemSize.Bits32:
                    case RcMemSize.Bits32Be:
                    // Variable sizes are decoded as 32-bit.
                    case RcMemSize.Variable:
                        value = ((value >> 28) & 0x0F) * 10000000 + ((value >> 24) & 0x0F) * 1000000 +
                                ((value >> 20) & 0x0F) * 100000 + ((value >> 16) & 0x0F) * 10000 +
                                ((value >> 12) & 0x0F) * 1000 + ((value >> 8) & 0x0F) * 100 +
                                ((value >> 4) & 0x0F) * 10 + (value & 0x0F);
                        break;
                }
                break;
            case RcOperandType.Inverted:
                switch (self.Size)
                {
                    case RcMemSize.Low:
                    case RcMemSize.High:
                        // Nibble sizes are inverted within 4 bits: 0x3 becomes 0xC.
                        value = value ^ 0xF;
                        break;
                    case RcMemSize.Bits8:
                        // 0x0F becomes 0xF0.
                        value = value ^ 0xFF;
                        break;
                    case RcMemSize.Bits16:
                    case RcMemSize.Bits16Be:
                        value = value ^ 0xFFFF;
                        break;
                    case RcMemSize.Bits24:
                    case RcMemSize.Bits24Be:
                        value = value ^ 0xFFFFFF;
                        break;
                    case RcMemSize.Bits32:
                    case RcMemSize.Bits32Be:
                    case RcMemSize.Variable:
                        value = value ^ 0xFFFFFFFF;
                        break;
                    default:
                        // Sizes not listed, such as the single bits, have only the low bit
                        // flipped.
                        value = value ^ 0x01; // 1-bit value
                        break;
                }
                break;
        }
        return value;
    }
}
