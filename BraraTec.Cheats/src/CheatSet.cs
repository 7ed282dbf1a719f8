using BraraTec.Input;
using BraraTec.Machine;

namespace BraraTec.Cheats;

/// <summary>
/// The cheats of the running game. Names are unique, ignoring case. <see cref="Apply"/> runs every
/// enabled cheat whose code parses; it is called before each frame.
/// </summary>
public sealed class CheatSet
{
    private readonly List<CheatEntry> _entries = [];

    public IReadOnlyList<CheatEntry> Entries => _entries;

    public int Count => _entries.Count;

    /// <summary>Cheats that run: enabled and free of errors.</summary>
    public int ActiveCount => _entries.Count(entry => entry.Enabled && !entry.HasError);

    /// <summary>Write statements carried out by <see cref="Apply"/> so far.</summary>
    public long Writes { get; private set; }

    /// <summary>Entries with broken codes are kept, carrying their <see cref="CheatEntry.Error"/>.</summary>
    public static CheatSet FromDocument(CheatDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        CheatSet set = new();
        set._entries.AddRange(document.Cheats.Select(entry => entry.Clone()));
        return set;
    }

    public CheatEntry Add(string name, string description, string code, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (Find(name) is not null)
        {
            throw new ArgumentException($"A cheat named '{name}' already exists.", nameof(name));
        }

        CheatEntry entry = Create(name, description, code, enabled);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>False when no cheat is named <paramref name="oldName"/>.</summary>
    public bool Update(string oldName, string name, string description, string code, bool enabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        CheatEntry? entry = Find(oldName);
        if (entry is null)
        {
            return false;
        }

        if (Find(name) is { } other && !ReferenceEquals(other, entry))
        {
            throw new ArgumentException($"A cheat named '{name}' already exists.", nameof(name));
        }

        _entries[_entries.IndexOf(entry)] = Create(name, description, code, enabled);
        return true;
    }

    public bool Remove(string name) => Find(name) is { } entry && _entries.Remove(entry);

    public bool SetEnabled(string name, bool enabled)
    {
        if (Find(name) is not { } entry)
        {
            return false;
        }

        entry.Enabled = enabled;
        return true;
    }

    public void Apply(BraraTecMachine machine)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // Button conditions see the pad as the game last read it: player 1 of the packet MADAM holds.
        ControllerState pad = PbusDecoder.DecodeController(machine.Madam.PbusQueue, 0);
        foreach (CheatEntry entry in _entries)
        {
            if (entry.Enabled && entry.Program is { } program)
            {
                foreach (CheatStatement statement in program.Statements)
                {
                    Run(statement, machine, pad);
                }
            }
        }
    }

    private void Run(CheatStatement statement, BraraTecMachine machine, ControllerState pad)
    {
        switch (statement)
        {
            case CheatWriteStatement write:
                for (int index = 0; index < write.Bytes.Length; index++)
                {
                    machine.Memory.Write8(write.Address + (uint)index, write.Bytes[index]);
                }

                Writes++;
                break;
            case CheatSequenceStatement sequence:
                foreach (CheatStatement inner in sequence.Statements)
                {
                    Run(inner, machine, pad);
                }

                break;
            case CheatConditionalStatement conditional when Test(conditional.Condition, machine, pad):
                Run(conditional.Action, machine, pad);
                break;
        }
    }

    private static bool Test(CheatCondition condition, BraraTecMachine machine, ControllerState pad) => condition switch
    {
        CheatButtonCondition button => pad.IsDown(button.Button),
        CheatNotCondition not => !Test(not.Inner, machine, pad),
        CheatLogicalCondition logical => logical.IsAnd
            ? Test(logical.Left, machine, pad) && Test(logical.Right, machine, pad)
            : Test(logical.Left, machine, pad) || Test(logical.Right, machine, pad),
        CheatMemoryCondition memory => Compare(Read(machine, memory.Address, memory.Size), memory.Comparison, memory.Value),
        _ => false,
    };

    /// <summary>Reads in the byte order typed writes store (CheatParser.Encode, low byte first), so a
    /// condition matches what write16/write32 put there.</summary>
    private static uint Read(BraraTecMachine machine, uint address, int size)
    {
        uint value = 0;
        for (int index = 0; index < size; index++)
        {
            value |= (uint)machine.Memory.Read8(address + (uint)index) << (index * 8);
        }

        return value;
    }

    private static bool Compare(uint actual, CheatComparison comparison, uint value) => comparison switch
    {
        CheatComparison.Equal => actual == value,
        CheatComparison.NotEqual => actual != value,
        CheatComparison.Less => actual < value,
        CheatComparison.LessOrEqual => actual <= value,
        CheatComparison.Greater => actual > value,
        _ => actual >= value,
    };

    /// <summary>Unlike a loaded document, a code given here must parse.</summary>
    private static CheatEntry Create(string name, string description, string code, bool enabled)
    {
        CheatParser.Parse(code);
        return new CheatEntry { Name = name.Trim(), Description = description ?? string.Empty, Code = code, Enabled = enabled };
    }

    private CheatEntry? Find(string name) =>
        _entries.FirstOrDefault(entry => string.Equals(entry.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
}
