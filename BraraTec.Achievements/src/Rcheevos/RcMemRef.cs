/*
 * Reads emulated memory through an RcPeek callback and keeps, for each reference, its current
 * value, the last different value and a changed flag. It also converts raw integers into sub-byte,
 * byte-swapped and floating-point interpretations. UpdateMemRefs is the per-frame entry point. It
 * refreshes plain references first, then derived (RcModifiedMemRef) references, which are computed
 * from operands and can depend on other derived references. PeekValue, Mask and SharedSize share
 * two lookup tables indexed by the integer value of RcMemSize, so both tables must stay aligned
 * with that enum.
 */
using System.Diagnostics.CodeAnalysis;
using static BraraTec.Achievements.Rcheevos.RcTrigger;

namespace BraraTec.Achievements.Rcheevos
{
    internal sealed class RcMemRef : RcMemRefBase
    {
        /// <summary>
        /// Builds a plain memory reference: an address read at the given size and typed as
        /// unsigned.
        /// </summary>
        public RcMemRef(uint address, RcMemSize size)
        {
            Address = address;
            Value.MemRefType = RcMemRefType.MemRef;
            Value.Type = RcValueType.Unsigned;
            Value.Size = size;
        }
    }

    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Part of external API.")]
    internal static class RcMemRefHelpers
    {
        internal static uint Mask(RcMemSize size)
        {
            // A size outside the table yields an all-ones mask, which leaves any value unchanged.
            int index = (int)size;
            if (index < 0 || index >= Masks.Length)
            {
                return uint.MaxValue;
            }
            return Masks[index];
        }

        internal static RcMemSize SharedSize(RcMemSize size)
        {
            // A size outside the table is returned as it is, with no shared read size.
            int index = (int)size;
            if (index < 0 || index >= SharedSizes.Length)
            {
                return size;
            }
            return SharedSizes[index];
        }

        /// <summary>
        /// Sizes other than 8, 16 and 32 bits are read at their shared width and then masked. A
        /// null peek or an out-of-range size gives 0.
        /// </summary>
        internal static uint PeekValue(uint address, RcMemSize size, RcPeek peek, object userData)
        {
            if (peek == null)
            {
                return 0;
            }
            switch (size)
            {
                case RcMemSize.Bits8:
                    return peek(address, 1, userData);
                case RcMemSize.Bits16:
                    return peek(address, 2, userData);
                case RcMemSize.Bits32:
                    return peek(address, 4, userData);
                default:
                    int index = (int)size;
                    if (index < 0 || index >= SharedSizes.Length)
                    {
                        return 0;
                    }
                    // The recursive call always reaches one of the three direct cases, because
                    // every SharedSizes entry is Bits8, Bits16 or Bits32.
                    uint value = PeekValue(address, SharedSizes[index], peek, userData);
                    return value & Masks[index];
            }
        }

        internal static void UpdateValue(ref RcMemRefValue memref, uint newValue)
        {
            // Prior is overwritten only when the value actually changes, so it holds the last
            // different value, not last frame's value. For example, reads of 5, 5, 7, 7 leave
            // Prior at 5 with Changed true only on the first 7.
            if (memref.Value == newValue)
            {
                memref.Changed = false;
            }
            else
            {
                memref.Prior = memref.Value;
                memref.Value = newValue;
                memref.Changed = true;
            }
        }

        internal static uint GetValue(RcMemRefValue memref, RcOperandType operandType)
        {
            switch (operandType)
            {
                case RcOperandType.Address:
                    return memref.Value;
                case RcOperandType.Delta:
                    // When nothing changed this frame, last frame's value equals the current one,
                    // so Value is returned. On a frame where the value changed, Prior is last
                    // frame's value.
                    if (!memref.Changed)
                    {
                        return memref.Value;
                    }
                    return memref.Prior;
                case RcOperandType.Prior:
                    return memref.Prior;
                default:
                    return memref.Value;
            }
        }

        internal static void GetMemRefValue(out RcTypedValue value, RcMemRefBase memref, RcOperandType operandType)
        {
            value = new RcTypedValue
            {
                Type = memref.Value.Type,
                U32 = GetValue(memref.Value, operandType),
            };
        }

        internal static void Transform(ref RcTypedValue value, RcMemSize size)
        {
            switch (size)
            {
                case RcMemSize.Bits8:
                    value.U32 &= 0xFF;
                    break;
                case RcMemSize.Bits16:
                    value.U32 &= 0xFFFF;
                    break;
                case RcMemSize.Bits24:
                    value.U32 &= 0xFFFFFF;
                    break;
                case RcMemSize.Bit0:
                    value.U32 &= 0x01;
                    break;
                case RcMemSize.Bit1:
                    value.U32 = value.U32 >> 1 & 0x01;
                    break;
                case RcMemSize.Bit2:
                    value.U32 = value.U32 >> 2 & 0x01;
                    break;
                case RcMemSize.Bit3:
                    value.U32 = value.U32 >> 3 & 0x01;
                    break;
                case RcMemSize.Bit4:
                    value.U32 = value.U32 >> 4 & 0x01;
                    break;
                case RcMemSize.Bit5:
                    value.U32 = value.U32 >> 5 & 0x01;
                    break;
                case RcMemSize.Bit6:
                    value.U32 = value.U32 >> 6 & 0x01;
                    break;
                case RcMemSize.Bit7:
                    value.U32 = value.U32 >> 7 & 0x01;
                    break;
                case RcMemSize.Low:
                    value.U32 &= 0x0F;
                    break;
                case RcMemSize.High:
                    value.U32 = value.U32 >> 4 & 0x0F;
                    break;
                case RcMemSize.Bitcount:
                    // Only the low byte is counted, one nibble at a time through BitsSet. For
                    // example, 0xF3 gives 4 + 2 = 6.
                    value.U32 = (uint)(BitsSet[value.U32 & 0xF] + BitsSet[value.U32 >> 4 & 0x0F]);
                    break;
                case RcMemSize.Bits16Be:
                    // Swaps the two low bytes. For example, 0x1234 becomes 0x3412.
                    value.U32 = (value.U32 & 0xFF00) >> 8
                            | (value.U32 & 0x00FF) << 8;
                    break;
                case RcMemSize.Bits24Be:
                    // The middle byte stays in place while the outer bytes swap. For example,
                    // 0x123456 becomes 0x563412.
                    value.U32 = (value.U32 & 0xFF0000) >> 16
                            | (value.U32 & 0x00FF00)
                            | (value.U32 & 0x0000FF) << 16;
                    break;
                case RcMemSize.Bits32Be:
                    value.U32 = (value.U32 & 0xFF000000) >> 24
                            | (value.U32 & 0x00FF0000) >> 8
                            | (value.U32 & 0x0000FF00) << 8
                            | (value.U32 & 0x000000FF) << 24;
                    break;
                case RcMemSize.Float:
                    TransformFloat(ref value);
                    break;
                case RcMemSize.FloatBe:
                    TransformFloatBe(ref value);
                    break;
                case RcMemSize.Double32:
                    TransformDouble32(ref value);
                    break;
                case RcMemSize.Double32Be:
                    TransformDouble32Be(ref value);
                    break;
                case RcMemSize.Mbf32:
                    TransformMbf32(ref value);
                    break;
                case RcMemSize.Mbf32Le:
                    TransformMbf32Le(ref value);
                    break;
                case RcMemSize.Bits32:
                default:
                    break;
            }
        }

        internal static bool IsFloat(RcMemSize size)
        {
            switch (size)
            {
                case RcMemSize.Float:
                case RcMemSize.FloatBe:
                case RcMemSize.Double32:
                case RcMemSize.Double32Be:
                case RcMemSize.Mbf32:
                case RcMemSize.Mbf32Le:
                    return true;
                default:
                    return false;
            }
        }

        // read memory amoked as a float
        private static void TransformFloat(ref RcTypedValue value)
        {
            // 23-bit explicit mantissa (excludes implicit leading 1)
            uint mantissa = value.U32 & 0x7FFFFF;

            // stored with 127 exponent offset (excludes implicit sign bit)
            int exponent = (int)(value.U32 >> 23 & 0xFF) - 127;

            // most significant bit
            int is_negative = (value.U32 & (1 << 31)) != 0 ? 1 : 0;

            // Example: 0x3F800000 gives mantissa 0, exponent 127 - 127 = 0 and positive sign,
            // which BuildFloat turns into 1.0.
            value.F32 = BuildFloat(mantissa, exponent, is_negative);
            value.Type = RcValueType.Float;
        }

        // read memory amoked as a big endian float
        private static void TransformFloatBe(ref RcTypedValue value)
        {
            // 23-bit mantissa (excludes implicit leading 1)
            uint mantissa = (value.U32 & 0xFF000000) >> 24
                          | (value.U32 & 0x00FF0000) >> 8
                          | (value.U32 & 0x00007F00) << 8;

            // stored with 127 exponent offset (excludes implicit sign bit)
            int exponent = ((((int)(value.U32 & 0x7F) << 1) | ((int)(value.U32 & 0x8000) >> 15)) & 0xFF) - 127;

            // most significant bit
            int is_negative = (value.U32 & 0x80) != 0 ? 1 : 0;

            value.F32 = BuildFloat(mantissa, exponent, is_negative);
            value.Type = RcValueType.Float;
        }

        // read memory amoked as a 32-bit double
        private static void TransformDouble32(ref RcTypedValue value)
        {
            // 52-bit mantissa (mantissa in 32-bit double is truncated)
            uint mantissa = (value.U32 & 0x0FFFFF) << 3;

            // stored with 1023 exponent offset
            int exponent = (int)(value.U32 >> 20 & 0x7FF) - 1023;

            // 63rd bit
            int is_negative = (value.U32 & (1 << 31)) != 0 ? 1 : 0;

            value.F32 = BuildFloat(mantissa, exponent, is_negative);
            value.Type = RcValueType.Float;
        }

        // read memory amoked as a big endian 32-bit double
        private static void TransformDouble32Be(ref RcTypedValue value)
        {
            // 52-bit mantissa (mantissa in 32-bit double is truncated)
            uint mantissa = ((value.U32 & 0xFF000000) >> 24
                          | (value.U32 & 0x00FF0000) >> 8
                          | (value.U32 & 0x00000F00) << 8) << 3;

            // stored with 1023 exponent offset
            int exponent = ((((int)(value.U32 & 0x7F) << 4) | ((int)(value.U32 & 0xF000) >> 12)) & 0x7FF) - 1023;

            // 63rd bit
            int is_negative = (value.U32 & 0x00000080) != 0 ? 1 : 0;

            value.F32 = BuildFloat(mantissa, exponent, is_negative);
            value.Type = RcValueType.Float;
        }

        // read memory amoked as an MBF32 float
        private static void TransformMbf32(ref RcTypedValue value)
        {
            // The exponent is in the low byte with a bias of 0x81, and the sign is in bit 15. For
            // example, 0x00000081 gives exponent 0 and mantissa 0, which is 1.0.
            uint mantissa = (value.U32 & 0xFF000000) >> 24
                          | (value.U32 & 0x00FF0000) >> 8
                          | (value.U32 & 0x00007F00) << 8;
            int exponent = ((int)(value.U32 & 0xFF) - 0x81);
            int is_negative = (value.U32 & 0x8000) != 0 ? 1 : 0;

            // -129 means a raw exponent byte of 0. Combined with a zero mantissa it is read as
            // signed zero, and it must not reach BuildFloat, which would add the implicit leading
            // 1.
            if (mantissa == 0 && exponent == -129)
            {
                // +/- 0
                value.F32 = (is_negative != 0) ? -0.0f : 0.0f;
            }
            else
            {
                value.F32 = BuildFloat(mantissa, exponent, is_negative);
            }

            value.Type = RcValueType.Float;
        }

        // read memory amoked as an MBF32 float with the words swapped
        private static void TransformMbf32Le(ref RcTypedValue value)
        {
            // This is the layout with the exponent in the top byte and the sign in bit 23. For
            // example, 0x81000000 gives exponent 0, mantissa 0 and therefore 1.0.
            uint mantissa = value.U32 & 0x7FFFFF;
            int exponent = ((int)(value.U32 >> 24 & 0xFF) - 0x81);
            int is_negative = (value.U32 & 0x00800000) != 0 ? 1 : 0;

            if (mantissa == 0 && exponent == -129)
            {
                // +/- 0
                value.F32 = (is_negative != 0) ? -0.0f : 0.0f;
            }
            else
            {
                value.F32 = BuildFloat(mantissa, exponent, is_negative);
            }

            value.Type = RcValueType.Float;
        }

        /// <summary>
        /// Returns sign × (1.mantissa) × 2^exponent. The multiplier starts in [1, 2), and the
        /// exponent scales it up or down. For example, mantissa 0 with exponent -1 gives 0.5.
        /// </summary>
        private static float BuildFloat(uint mantissaBits, int exponent, int sign)
        {
            // 23-bit mantissa has an implicit leading 1, which needs to be included in the multiplier.
            double multiplier = (mantissaBits | 0x800000) / 8388608.0;

#pragma warning disable S1067 // Expressions should not be too complex
            if (exponent > 127)
            {
                // An exponent above 127 is outside float range: a zero mantissa gives infinity and
                // any other mantissa gives NaN.
                multiplier = (mantissaBits == 0) ? double.PositiveInfinity : double.NaN;
            }
            else if (exponent > 0)
            {
                // Scaling by 2^30 per step keeps each shift inside a 32-bit unsigned value. For
                // example, exponent 70 becomes two multiplications by 2^30 and a final shift of
                // 10.
                while (exponent > 30)
                {
                    multiplier *= 1073741824.0;
                    exponent -= 30;
                }

                // because << 31 is negative, and << 32 is technically undefined, just shift 30 in our loop above
                multiplier *= (1u << exponent);
            }
            else if (exponent < 0)
            {
                // denormalized number (no implicit leading 1)
                if (exponent == -127)
                {
                    // Raw exponent 0 in single precision marks a denormal. The implicit 1 is
                    // dropped and the value is scaled by 2^-126 instead of 2^-127.
                    multiplier = mantissaBits / 8388608.0;
                    exponent = 126;
                }
                else
                {
                    exponent = -exponent;
                } while (exponent > 30)
                {
                    // Each iteration divides by 2^30 and stops at 30 or fewer. The final shift is
                    // therefore between 1 and 30.
                    multiplier /= 1073741824.0;
                    exponent -= 30;
                }
                multiplier /= (1u << exponent);
            }
#pragma warning restore S1067 // Expressions should not be too complex

            return (float)((sign != 0) ? -multiplier : multiplier);
        }

        internal static uint GetModifiedValue(RcModifiedMemRef memref, RcPeek peek, object userData)
        {
            // Both operands are evaluated with a null peek, so their values come from the
            // references' stored values, which UpdateModified refreshes first.
            RcOperand.Evaluate(out RcTypedValue parent, memref.Parent, null);

            RcOperand.Evaluate(out RcTypedValue modifier, memref.Modifier, null);

            switch (memref.ModifierType)
            {
                case RcOperator.IndirectRead:
                    // Indirect read: parent plus modifier, as unsigned, is used as an address.
                    // That memory is read at this reference's size and tagged with its type.
                    RcTypedValue.Add(ref parent, modifier);
                    RcTypedValue.Convert(ref parent, RcValueType.Unsigned);
                    parent.U32 = PeekValue(parent.U32, memref.Value.Size, peek, userData);
                    parent.Type = memref.Value.Type;
                    break;
                case RcOperator.SubParent:
                    // The result is modifier minus parent, obtained by negating the parent before
                    // adding.
                    RcTypedValue.Negate(ref parent);
                    RcTypedValue.Add(ref parent, modifier);
                    RcTypedValue.Convert(ref parent, memref.Value.Type);
                    break;
                case RcOperator.SubAccumulator:
                case RcOperator.AddAccumulator:
                    if (memref.ModifierType == RcOperator.SubAccumulator)
                    {
                        RcTypedValue.Negate(ref modifier);
                    }
                    // The modifier is converted into the parent's type before the addition, so the
                    // sum is done in the parent's type and only then converted to this reference's
                    // type.
                    RcTypedValue.Convert(ref modifier, parent.Type);
                    RcTypedValue.Add(ref parent, modifier);
                    RcTypedValue.Convert(ref parent, memref.Value.Type);
                    break;
                default:
                    RcTypedValue.Combine(ref parent, ref modifier, memref.ModifierType);
                    RcTypedValue.Convert(ref parent, memref.Value.Type);
                    break;
            }

            return parent.U32;
        }

        internal static void UpdateMemRefs(IEnumerable<RcMemRefBase> memrefs, RcPeek peek, object userData)
        {
            List<RcModifiedMemRef> modifiedMemRefs = [];
            // Reference equality ensures each derived reference is counted once per call, even
            // when several others use it as an operand.
            HashSet<RcMemRefBase> memRefSet = new HashSet<RcMemRefBase>(ReferenceEqualityComparer.Instance);

            // first pass: update value MemRefs and collect complex MemRefs. this prevents complex memrefs from performing
            // "double prior" updates due to the random list ordering
            foreach (RcMemRefBase memref in memrefs)
            {
                if (memref is RcModifiedMemRef complex)
                {
                    modifiedMemRefs.Add(complex);
                }
                else if (memref.Value.Type != RcValueType.None)
                {
                    UpdateValue(ref memref.Value, PeekValue(memref.Address, memref.Value.Size, peek, userData));
                }
            }

            foreach (RcModifiedMemRef memref in modifiedMemRefs)
            {
                UpdateModified(memref, peek, userData, memRefSet);
            }
        }

        /// <summary>
        /// Depth-first: any derived parent or modifier is recomputed before this reference reads
        /// it. Adding to the set before recursing also stops a reference that reaches itself from
        /// looping.
        /// </summary>
        private static void UpdateModified(RcModifiedMemRef memref, RcPeek peek, object userData, HashSet<RcMemRefBase> updated)
        {
            // already updated
            if (!updated.Add(memref))
            {
                return;
            }

            // make sure nested MemRefs are updated
            if (memref.Parent.MemRef is RcModifiedMemRef parentMemref)
            {
                UpdateModified(parentMemref, peek, userData, updated);
            }

            if (memref.Modifier.MemRef is RcModifiedMemRef modifierMemref)
            {
                UpdateModified(modifierMemref, peek, userData, updated);
            }

            UpdateValue(ref memref.Value, GetModifiedValue(memref, peek, userData));
        }

        /// <summary>
        /// Number of set bits in each value from 0 through 15, used two nibbles at a time by
        /// Transform.
        /// </summary>
        private static readonly byte[] BitsSet = [0, 1, 1, 2, 1, 2, 2, 3, 1, 2, 2, 3, 2, 3, 3, 4];

        /// <summary>
        /// Indexed by (int)RcMemSize and applied after reading at the matching SharedSizes width.
        /// It has 25 entries, the same count as SharedSizes.
        /// </summary>
        private static readonly uint[] Masks = [0xFF, 0xFFFF, 0xFFFFFF, 0xFFFFFFFF, 0x0F, 0xF0,
                                                0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80,
                                                0xFF, 0xFFFF, 0xFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF,
                                                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF];

        /// <summary>
        /// The full width each size is read at, indexed by (int)RcMemSize. Each entry is Bits8,
        /// Bits16 or Bits32.
        /// </summary>
        private static readonly RcMemSize[] SharedSizes = [RcMemSize.Bits8, RcMemSize.Bits16, RcMemSize.Bits32, RcMemSize.Bits32,
                                                         RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits8,
                                                         RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits8,
                                                         RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits8, RcMemSize.Bits16,
                                                         RcMemSize.Bits32, RcMemSize.Bits32, RcMemSize.Bits32, RcMemSize.Bits32,
                                                         RcMemSize.Bits32, RcMemSize.Bits32, RcMemSize.Bits32, RcMemSize.Bits32,
                                                         RcMemSize.Bits32];
    }

    internal abstract class RcMemRefBase
    {
        /// <summary>
        /// A field rather than a property, so UpdateValue can update it in place through ref.
        /// </summary>
        public RcMemRefValue Value;
        public uint Address;
    }

    internal sealed class RcModifiedMemRef : RcMemRefBase
    {
        /// <summary>
        /// Parent and Modifier are the two operands GetModifiedValue combines, and ModifierType
        /// chooses the operation.
        /// </summary>
        public required RcOperand Parent { get; init; }
        public required RcOperand Modifier { get; init; }
        public RcOperator ModifierType { get; init; }
        public int Depth { get; init; }
    }
}
