/*
 * Two exceptions for rejected machine options: an out-of-range value, derived from
 * ArgumentOutOfRangeException, and an unknown key, derived from ArgumentException. Both expose
 * OptionKey, which only the key-taking constructor fills; every other constructor sets it to an
 * empty string, so it is never null.
 */
namespace BraraTec.Core;

/// <summary>The machine-option key and value vocabulary is closed.</summary>
public sealed class MachineOptionValidationException : ArgumentOutOfRangeException
{
    public MachineOptionValidationException()
    {
        OptionKey = string.Empty;
    }

    public MachineOptionValidationException(string message)
        : base(message)
    {
        OptionKey = string.Empty;
    }

    public MachineOptionValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
        OptionKey = string.Empty;
    }

    /// <summary>
    /// The key also becomes the base ParamName, and actualValue is kept in ActualValue.
    /// </summary>
    public MachineOptionValidationException(string optionKey, object? actualValue, string message)
        : base(optionKey, actualValue, message)
    {
        OptionKey = optionKey;
    }

    public string OptionKey { get; }
}

/// <summary>Unknown keys are rejected rather than ignored so a caller observes a typo.</summary>
public sealed class UnknownMachineOptionException : ArgumentException
{
    public UnknownMachineOptionException()
    {
        OptionKey = string.Empty;
    }

    public UnknownMachineOptionException(string message, Exception innerException)
        : base(message, innerException)
    {
        OptionKey = string.Empty;
    }

    /// <summary>
    /// The key is embedded in the message, while ParamName receives the literal text "optionKey"
    /// from nameof.
    /// </summary>
    public UnknownMachineOptionException(string optionKey)
        : base($"Unknown machine option '{optionKey}'.", nameof(optionKey))
    {
        OptionKey = optionKey;
    }

    public string OptionKey { get; }
}
