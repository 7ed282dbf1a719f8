using System.Text.Json.Serialization;

namespace BraraTec.Cheats;

/// <summary>One named cheat code. The code is parsed whenever it is set, so <see cref="Error"/> is always current.</summary>
public sealed class CheatEntry
{
    private string _code = string.Empty;

    public CheatEntry() => Code = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Code
    {
        get => _code;
        set
        {
            _code = value ?? string.Empty;
            try
            {
                Program = CheatParser.Parse(_code);
                Error = string.Empty;
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException)
            {
                Program = null;
                Error = exception.Message;
            }
        }
    }

    public bool Enabled { get; set; }

    /// <summary>Why the code does not parse; empty when it does.</summary>
    [JsonIgnore]
    public string Error { get; private set; } = string.Empty;

    [JsonIgnore]
    public string ErrorText => Error;

    [JsonIgnore]
    public bool HasError => Error.Length > 0;

    [JsonIgnore]
    internal CheatProgram? Program { get; private set; }

    public CheatEntry Clone() => new() { Name = Name, Description = Description, Code = Code, Enabled = Enabled };
}
