/*
 * Converts format names to RcFormat members and renders typed values as display text for those
 * formats. Parse accepts exact names and a few prefixed forms, and returns Value for any name it
 * does not know. FormatTyped first converts the value to the unsigned, signed or float type the
 * format needs, then delegates time and fixed-point layout and digit grouping to private helpers.
 * Every number is written with the invariant culture, so the output does not depend on the
 * machine's locale.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace BraraTec.Achievements.Rcheevos;

internal static class RcFormatter
{
    internal static RcFormat Parse(string format)
    {
        // Any name starting with FRAMES counts as frames, whatever follows it.
        if (format.StartsWith("FRAMES", StringComparison.Ordinal))
            return RcFormat.Frames;

        // Only a single digit is accepted, and the offset relies on Float1 to Float6 being
        // consecutive members. Example: "FLOAT3" gives Float1 + 2; "FLOAT7" or "FLOAT12" falls
        // through to Value.
        if (format.StartsWith("FLOAT", StringComparison.Ordinal) && format.Length == 6 && format[5] is >= '1' and <= '6')
            return (RcFormat)((int)RcFormat.Float1 + (format[5] - '1'));
        if (format.StartsWith("FIXED", StringComparison.Ordinal) && format.Length == 6 && format[5] is >= '1' and <= '3')
            return (RcFormat)((int)RcFormat.Fixed1 + (format[5] - '1'));

        return format switch
        {
            "TIME" => RcFormat.Frames,
            "TIMESECS" => RcFormat.Seconds,
            "THOUSANDS" => RcFormat.Thousands,
            "TENS" => RcFormat.Tens,
            "SECS" => RcFormat.Seconds,
            "SCORE" => RcFormat.Score,
            "SECS_AS_MINS" => RcFormat.SecondsAsMinutes,
            "MILLISECS" => RcFormat.Centisecs,
            "MINUTES" => RcFormat.Minutes,
            "POINTS" => RcFormat.Score,
            "VALUE" => RcFormat.Value,
            "UNSIGNED" => RcFormat.UnsignedValue,
            "OTHER" => RcFormat.Score,
            "HUNDREDS" => RcFormat.Hundreds,
            _ => RcFormat.Value,
        };
    }

    internal static string FormatValue(int value, RcFormat format) =>
        FormatTyped(RcTypedValue.FromSigned(value), format);

    internal static string FormatTyped(RcTypedValue value, RcFormat format)
    {
        var temp = value;
        switch (format)
        {
            case RcFormat.Frames:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                // Treats 60 frames as one second: 60 frames times 10 over 6 gives 100
                // centiseconds, shown as "0:01.00".
                return FormatCentiseconds(temp.U32 * 10 / 6);
            case RcFormat.Centisecs:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                return FormatCentiseconds(temp.U32);
            case RcFormat.Seconds:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                return FormatSeconds(temp.U32);
            case RcFormat.SecondsAsMinutes:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                // Whole minutes only; leftover seconds are dropped, so 150 seconds shows as
                // "0h02".
                return FormatMinutes(temp.U32 / 60);
            case RcFormat.Minutes:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                return FormatMinutes(temp.U32);
            case RcFormat.Score:
            {
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                // Pads to six digits before grouping, so 1234 becomes "001,234".
                var score = temp.I32.ToString("D6", CultureInfo.InvariantCulture);
                return InsertCommas(score);
            }
            case RcFormat.Float1:
            case RcFormat.Float2:
            case RcFormat.Float3:
            case RcFormat.Float4:
            case RcFormat.Float5:
            case RcFormat.Float6:
                RcTypedValue.Convert(ref temp, RcValueType.Float);
                // The number of decimals follows from the member's offset from Float1, so Float3
                // uses "F3".
                return temp.F32.ToString("F" + (format - RcFormat.Float1 + 1), CultureInfo.InvariantCulture);
            case RcFormat.Fixed1:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                return FormatFixed(temp.I32, 10, "D1");
            case RcFormat.Fixed2:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                return FormatFixed(temp.I32, 100, "D2");
            case RcFormat.Fixed3:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                return FormatFixed(temp.I32, 1000, "D3");
            case RcFormat.Tens:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                // The zeros are appended as text, so 12 shows as "120" and -12 as "-120".
                return temp.I32 != 0 ? temp.I32.ToString(CultureInfo.InvariantCulture) + "0" : "0";
            case RcFormat.Hundreds:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                return temp.I32 != 0 ? temp.I32.ToString(CultureInfo.InvariantCulture) + "00" : "0";
            case RcFormat.Thousands:
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                return temp.I32 != 0 ? temp.I32.ToString(CultureInfo.InvariantCulture) + "000" : "0";
            case RcFormat.UnsignedValue:
            case RcFormat.Unformatted:
                RcTypedValue.Convert(ref temp, RcValueType.Unsigned);
                // Unsigned output is not digit-grouped.
                return temp.U32.ToString(CultureInfo.InvariantCulture);
            default:
                // Values and any unlisted format use signed text with commas, so 1234567 shows as
                // "1,234,567".
                RcTypedValue.Convert(ref temp, RcValueType.Signed);
                var text = temp.I32.ToString(CultureInfo.InvariantCulture);
                return InsertCommas(text);
        }
    }

    private static string FormatFixed(int value, int factor, string digitsFormat)
    {
        // Integer division truncates toward zero and the fraction uses an absolute value. Example:
        // -5 with factor 10 gives "-0.5", as the minus sign is added when the whole part is 0.
        var fixedPoint = value / factor;
        // Example: 1234 with factor 100 gives "12.34", and -1234 gives "-12.34".
        var fraction = Math.Abs(value % factor);
        var sign = value < 0 && fixedPoint == 0 ? "-" : "";
        return sign + fixedPoint.ToString(CultureInfo.InvariantCulture) + "." +
               fraction.ToString(digitsFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shows minutes and seconds below an hour and adds hours above it. Example: 125 gives "2:05",
    /// and 3725 gives "1h02:05".
    /// </summary>
    private static string FormatSeconds(uint seconds)
    {
        var minutes = seconds / 60;
        seconds -= minutes * 60;
        if (minutes < 60)
            return string.Create(CultureInfo.InvariantCulture, $"{minutes}:{seconds:D2}");

        var hours = minutes / 60;
        minutes -= hours * 60;
        return string.Create(CultureInfo.InvariantCulture, $"{hours}h{minutes:D2}:{seconds:D2}");
    }

    /// <summary>
    /// Example: 12345 centiseconds is 123 seconds and 45 centiseconds, shown as "2:03.45".
    /// </summary>
    private static string FormatCentiseconds(uint centiseconds)
    {
        var seconds = centiseconds / 100;
        centiseconds -= seconds * 100;
        return FormatSeconds(seconds) + "." + centiseconds.ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Always includes hours, so 5 minutes gives "0h05".
    /// </summary>
    private static string FormatMinutes(uint minutes)
    {
        var hours = minutes / 60;
        minutes -= hours * 60;
        return string.Create(CultureInfo.InvariantCulture, $"{hours}h{minutes:D2}");
    }

    /// <summary>
    /// Groups only the first run of digits after an optional minus sign into threes; any text after
    /// that run is copied unchanged. Runs of three digits or fewer are returned as they are.
    /// </summary>
    private static string InsertCommas(string text)
    {
        int start = text.Length > 0 && text[0] == '-' ? 1 : 0;
        int end = start;
        while (end < text.Length && char.IsAsciiDigit(text[end]))
            end++;

        var digits = end - start;
        if (digits <= 3)
            return text;

        var groups = (digits - 1) / 3;
        var sb = new StringBuilder(text.Length + groups);
        // The first group holds 1 to 3 digits. Example: 7 digits give a first group of (6 mod 3) +
        // 1 = 1, so "1234567" becomes "1,234,567".
        sb.Append(text, 0, start + ((digits - 1) % 3) + 1);
        for (int index = start + ((digits - 1) % 3) + 1; index < end; index += 3)
        {
            sb.Append(',');
            sb.Append(text, index, 3);
        }
        sb.Append(text, end, text.Length - end);
        return sb.ToString();
    }
}
