using BraraTec.Core;
using BraraTec.Machine;
using BraraTec.Storage;

namespace BraraTec.Host;
/// <summary>Per-game quirks: FZ1 / FZ2 ROM selection for specific titles.</summary>
public static class GameCompatibility {
    /// <summary>
    /// Blank or null IDs get no quirks; the ID is trimmed, upper-cased and cut to eight characters
    /// before any lookup, so "  f3af1b13xyz" matches "F3AF1B13".
    /// </summary>
    public static GameQuirks ForGameId(string? gameId) {
        if (string.IsNullOrWhiteSpace(gameId)) return GameQuirks.None;
        var g = gameId.Trim().ToUpperInvariant();
        if (g.Length > 8) g = g[..8];
        // Embedded library override wins over the hardcoded fallback map below.
        if (GameDatabase.Default.FindById(g)?.FixMode is { } embedded) return new GameQuirks((FixMode)embedded);
        return g switch {
            // The fixes named TryFz1First, TryFz2First, TxPlanetFz1V2 and TryFz2TestRom have no
            // FixMode bit, so these discs run without one until the bits are known.
            "F3AF1B13" or "217344B0" => new GameQuirks(FixMode.None),
            "DBB419FA" or "07C32F10" or "5282889F" or "7340307E" => new GameQuirks(FixMode.None),
            "CB8EE795" => new GameQuirks(FixMode.None),
            "1A370EBA" or "B35C911D" => new GameQuirks(FixMode.None),
            _ => GameQuirks.None,
        };
    }

    public static GameQuirks ForDisc(IDiscSource disc) {
        ArgumentNullException.ThrowIfNull(disc);
        // The game ID is read from the disc itself, so the result does not depend on the file
        // name.
        return ForGameId(GameId.Compute(disc));
    }

    /// <summary>Push the per-game fix mode into the machine's runtime. Returns the mode applied.</summary>
    public static FixMode ApplyTo(BraraTecMachine machine, string? gameId, FixMode? overrideMode = null) {
        ArgumentNullException.ThrowIfNull(machine);
        // An explicit override always wins, even over the embedded library entry.
        var mode = overrideMode ?? ForGameId(gameId).FixMode;
        machine.Compatibility.FixMode = mode;
        return mode;
    }
}
