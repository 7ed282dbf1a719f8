/*
 * Holds the fixed metadata for one machine option: its key, display text, default value and range
 * as strings, and the property names that the CLI, settings, profiles and tuning use for it. The
 * constructor is internal, so definitions can only be created inside this assembly.
 */
using System;

namespace BraraTec.Core;

public sealed class MachineOptionDefinition
{
    /// <summary>
    /// False only for host-display conveniences set outside the save state.
    /// Every gameplay/machine option remains hashed and diagnostic-exported.
    /// </summary>
    public bool RecordedInState { get; } = true;

    /// <summary>
    /// Every argument is stored as given, with no validation. EnumType stays null and
    /// ComparisonLabel is "value" unless a caller passes them.
    /// </summary>
    internal MachineOptionDefinition(
        string key,
        string displayName,
        string description,
        string defaultValue,
        string range,
        string cliOption,
        string settingsProperty,
        string profileProperty,
        string tuningProperty,
        MachineOptionKind kind,
        Type? enumType = null,
        string comparisonLabel = "value")
    {
        Key = key;
        DisplayName = displayName;
        Description = description;
        DefaultValue = defaultValue;
        Range = range;
        CliOption = cliOption;
        SettingsProperty = settingsProperty;
        ProfileProperty = profileProperty;
        TuningProperty = tuningProperty;
        Kind = kind;
        EnumType = enumType;
        ComparisonLabel = comparisonLabel;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string DefaultValue { get; }
    public string Range { get; }
    public string CliOption { get; }
    public string SettingsProperty { get; }
    public string ProfileProperty { get; }
    public string TuningProperty { get; }
    public MachineOptionKind Kind { get; }
    public Type? EnumType { get; }
    public string ComparisonLabel { get; }
}
