/*
 * Reports a failure while parsing definitions, optionally carrying an RcError code whose message
 * is built from a fixed table, an optional detail and an optional line number. Only the RcError
 * constructor sets Error; the string-based constructors leave it at the enum's default value.
 * Unlisted codes get a generic message.
 */
using System;

namespace BraraTec.Achievements.Rcheevos;

internal sealed class RcParseException : Exception
{
    public RcParseException() { }

    public RcParseException(string message) : base(message) { }

    public RcParseException(string message, Exception innerException) : base(message, innerException) { }

    public RcParseException(RcError error, string? detail = null, int line = 0)
        : base(BuildMessage(error, detail, line))
    {
        Error = error;
    }

    /// <summary>
    /// Holds the code given to the RcError constructor; the other constructors never assign it.
    /// </summary>
    public RcError Error { get; }

    private static string BuildMessage(RcError error, string? detail, int line)
    {
        var message = error switch
        {
            RcError.InvalidFuncOperand => "Invalid function operand.",
            RcError.InvalidMemoryOperand => "Invalid memory operand.",
            RcError.InvalidConstOperand => "Invalid constant operand.",
            RcError.InvalidFpOperand => "Invalid floating-point operand.",
            RcError.InvalidConditionType => "Invalid condition type.",
            RcError.InvalidOperator => "Invalid operator.",
            RcError.InvalidRequiredHits => "Invalid required-hit count.",
            RcError.DuplicatedStart => "Duplicate Start condition.",
            RcError.DuplicatedCancel => "Duplicate Cancel condition.",
            RcError.DuplicatedSubmit => "Duplicate Submit condition.",
            RcError.DuplicatedValue => "Duplicate Value condition.",
            RcError.DuplicatedProgress => "Duplicate Progress condition.",
            RcError.MissingStart => "Missing Start condition.",
            RcError.MissingCancel => "Missing Cancel condition.",
            RcError.MissingSubmit => "Missing Submit condition.",
            RcError.MissingValue => "Missing Value condition.",
            RcError.InvalidLboardField => "Invalid leaderboard field.",
            RcError.MissingDisplayString => "Missing rich-presence display string.",
            RcError.InvalidValueFlag => "Invalid flag in a value expression.",
            RcError.MissingValueMeasured => "Missing Measured condition in a value.",
            RcError.MultipleMeasured => "Multiple Measured conditions have different targets.",
            RcError.InvalidMeasuredTarget => "Invalid Measured target.",
            RcError.InvalidVariableName => "Invalid variable name.",
            RcError.UnknownVariableName => "Unknown variable name.",
            RcError.InvalidValue => "Invalid value expression.",
            _ => "Invalid RetroAchievements definition."
        };

        if (!string.IsNullOrEmpty(detail))
            message += $" {detail}";
        if (line > 0)
            message += $" (line {line})";

        return message;
    }
}
