/*
 * Character tests and a number reader shared by the operand parser. TryParseUnsigned reads from
 * the cursor's position without moving it. It skips whitespace and an optional sign, reads digits
 * in the radix it is given, and returns the value together with the index after the last character
 * read, so the caller can set Position itself.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace BraraTec.Achievements.Rcheevos;

/// <summary>Shared text/cursor primitives used by the rc parser, evaluator, and serializer.</summary>
internal static class RcText
{
    /// <summary>
    /// ASCII letters only; other Unicode letters do not count.
    /// </summary>
    internal static bool IsAlpha(char value) => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    internal static bool IsDigit(char value) => value is >= '0' and <= '9';

    internal static bool IsAlnum(char value) => IsAlpha(value) || IsDigit(value);

    /// <summary>
    /// The same six characters as the C isspace set.
    /// </summary>
    internal static bool IsSpace(char value) => value is ' ' or '\t' or '\n' or '\r' or '\v' or '\f';

    /// <summary>
    /// Parses an unsigned integer from text (rc_parse_unum with RC_PARSE_ERROR_SET_IF_INVALID).
    /// Handles leading whitespace, optional +/-, and clamping.
    /// Returns the parsed value and the index after the last consumed character.
    /// </summary>
    internal static bool TryParseUnsigned(RcCursor cursor, int radix, out uint value, out int end)
    {
        // Works on a local index, so the cursor is not changed even when parsing fails.
        int i = cursor.Position;
        string s = cursor.Text;
        while (i < s.Length && IsSpace(s[i])) i++;
        bool negative = false;
        if (i < s.Length)
        {
            if (s[i] == '+' || s[i] == '-')
            {
                negative = s[i] == '-';
                i++;
            }
        }
        int start = i;
        ulong result = 0;
        while (i < s.Length)
        {
            int digit = DigitValue(s[i]);
            // A digit that is not valid in the radix ends the number, so in radix 10 "12a" reads
            // 12.
            if (digit < 0 || digit >= radix) break;
            result = result * (uint)radix + (uint)digit;
            // Large values stop at uint.MaxValue instead of wrapping.
            if (result > uint.MaxValue) result = uint.MaxValue;
            i++;
        }
        end = i;
        // With no digits read, it returns false, and end still points after any whitespace and
        // sign.
        if (i == start)
        {
            value = 0;
            return false;
        }
        // A negative value wraps to two's complement: "-5" becomes 0xFFFFFFFB.
        value = negative ? unchecked((uint)(-(long)result)) : (uint)result;
        return true;
    }

    internal static bool TryParseUInt32(RcCursor cursor, int radix, out uint value, out int end)
    {
        if (!TryParseUnsigned(cursor, radix, out value, out end)) return false;
        return true;
    }

    internal static string FormatInvariant(FormattableString value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Maps 0-9 and both cases of a-f to their digit values, and anything else to -1.
    /// </summary>
    private static int DigitValue(char value)
    {
        if (value >= '0' && value <= '9') return value - '0';
        if (value >= 'a' && value <= 'f') return value - 'a' + 10;
        if (value >= 'A' && value <= 'F') return value - 'A' + 10;
        return -1;
    }
}
