/*
 * Saves and restores the in-progress evaluation state of an RcRuntime's achievements and
 * leaderboards as a versioned binary payload tied to one game hash. Serialize walks every
 * achievement and leaderboard and writes its id, a hash of its definition text, and the mutable
 * counters of its triggers, values and memory references. TryDeserialize first reads the whole
 * payload into snapshot records and checks each one against the live runtime's shape. Only when
 * everything matches and no bytes remain does it copy the counters back. Entries are matched to
 * runtime objects by id, while conditions and memory references are matched by their position in
 * enumeration order.
 */
using BraraTec.Core;

namespace BraraTec.Achievements.Rcheevos;

/// <summary>
/// Binary codec for RetroAchievements runtime progress. Definitions are bound to the current game
/// hash and cross-checked by content hash.
/// </summary>
internal static class RcProgressCodec
{
    /// <summary>
    /// Every payload starts with Magic and then Version, and a mismatch on either makes
    /// TryDeserialize return false instead of throwing.
    /// </summary>
    internal const uint Magic = 0x31504152;
    internal const ushort Version = 1;
    /// <summary>
    /// Upper bound on every count read from a payload, so a corrupt count fails with
    /// FormatException before a huge array is allocated.
    /// </summary>
    const int MaxEntries = 1_000_000;

    /// <summary>
    /// The payload is laid out as magic, version, game hash, the achievement count and its records,
    /// then the leaderboard count and its records. Each field here must stay in the same order as
    /// the reads in TryDeserialize.
    /// </summary>
    internal static byte[] Serialize(string gameHash, RcRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(gameHash);
        ArgumentNullException.ThrowIfNull(runtime);
        var writer = new StateWriter(4096);
        writer.WriteUInt32(Magic);
        writer.WriteUInt16(Version);
        writer.WriteString(gameHash);
        writer.WriteInt32(runtime.Achievements.Count);
        foreach (var achievement in runtime.Achievements)
        {
            writer.WriteUInt32(achievement.Id);
            // The definition hash lets the reader reject progress saved for a different definition
            // under the same id, because condition counters are restored by position and would
            // otherwise land on the wrong conditions.
            writer.WriteUInt32(HashDefinition(achievement.Definition));
            // Achievement triggers carry their own memory references inline, so this passes true.
            // Leaderboard triggers pass false because the leaderboard's shared list is written
            // once, after its values.
            WriteTrigger(writer, achievement.Trigger, true);
        }
        writer.WriteInt32(runtime.Leaderboards.Count);
        foreach (var entry in runtime.Leaderboards)
        {
            writer.WriteUInt32(entry.Id);
            writer.WriteUInt32(HashDefinition(entry.Definition));
            writer.WriteByte((byte)entry.Leaderboard.State);
            writer.WriteInt32(entry.Value);
            WriteTrigger(writer, entry.Leaderboard.Start, false);
            WriteTrigger(writer, entry.Leaderboard.Cancel, false);
            WriteTrigger(writer, entry.Leaderboard.Submit, false);
            WriteValue(writer, entry.Leaderboard.Value);
            // The presence flag comes before the optional progress value, matching the conditional
            // read in TryDeserialize.
            writer.WriteBoolean(entry.Leaderboard.Progress is not null);
            if (entry.Leaderboard.Progress is not null)
                WriteValue(writer, entry.Leaderboard.Progress);
            WriteMemRefs(writer, entry.Leaderboard.MemRefs);
        }
        return writer.ToArray();
    }

    /// <summary>
    /// The runtime must already hold the same definitions, because only counters are stored and the
    /// ids and counts must match exactly. Returns false for a wrong hash, a shape mismatch or a
    /// read error.
    /// </summary>
    internal static bool TryDeserialize(ReadOnlySpan<byte> payload, string expectedGameHash, RcRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(expectedGameHash);
        ArgumentNullException.ThrowIfNull(runtime);
        try
        {
            var reader = new StateReader(payload.ToArray());
            if (reader.ReadUInt32() != Magic || reader.ReadUInt16() != Version)
                return false;
            // The game hash is compared ignoring case, so a save written under an upper-case hash
            // still loads against the same hash in lower case.
            if (!string.Equals(reader.ReadString(), expectedGameHash, StringComparison.OrdinalIgnoreCase))
                return false;

            int achievementCount = reader.ReadInt32();
            // The count must equal the runtime's count exactly, so a save with one achievement
            // more or fewer is rejected rather than partly applied.
            if (achievementCount < 0 || achievementCount != runtime.Achievements.Count)
                return false;
            var achievements = new List<AchievementSnapshot>(achievementCount);
            for (int i = 0; i < achievementCount; i++)
            {
                uint id = reader.ReadUInt32();
                uint hash = reader.ReadUInt32();
                // Records are looked up by id rather than by position, so their order in the save
                // may differ from runtime.Achievements.
                var achievement = runtime.GetAchievement(id);
                if (achievement is null || HashDefinition(achievement.Definition) != hash) return false;
                var trigger = ReadTrigger(reader, true);
                if (!ValidateTrigger(achievement.Trigger, trigger)) return false;
                achievements.Add(new(id, trigger));
            }

            int leaderboardCount = reader.ReadInt32();
            if (leaderboardCount < 0 || leaderboardCount != runtime.Leaderboards.Count)
                return false;
            var leaderboards = new List<LeaderboardSnapshot>(leaderboardCount);
            for (int i = 0; i < leaderboardCount; i++)
            {
                uint id = reader.ReadUInt32();
                uint hash = reader.ReadUInt32();
                var entry = runtime.GetLeaderboard(id);
                if (entry is null || HashDefinition(entry.Definition) != hash) return false;
                byte state = reader.ReadByte();
                // Any leaderboard state byte above 6 is rejected.
                if (state > 6) return false;
                int value = reader.ReadInt32();
                var start = ReadTrigger(reader, false);
                var cancel = ReadTrigger(reader, false);
                var submit = ReadTrigger(reader, false);
                var value0 = ReadValue(reader);
                var progress = reader.ReadBoolean() ? ReadValue(reader) : null;
                var memrefs = ReadMemRefs(reader);
                // Every part of the leaderboard is read before validation so the reader stays
                // aligned. Any shape mismatch rejects the whole payload, including a progress
                // value that exists in only one of the save and the runtime.
                if (!ValidateTrigger(entry.Leaderboard.Start, start) || !ValidateTrigger(entry.Leaderboard.Cancel, cancel) ||
                    !ValidateTrigger(entry.Leaderboard.Submit, submit) || !ValidateValue(entry.Leaderboard.Value, value0) ||
                    ((progress is null) != (entry.Leaderboard.Progress is null)) ||
                    (progress is not null && !ValidateValue(entry.Leaderboard.Progress, progress)) ||
                    !ValidateMemRefs(entry.Leaderboard.MemRefs, memrefs)) return false;
                leaderboards.Add(new(id, (RcLeaderboardState)state, value, start, cancel, submit, value0, progress, memrefs));
            }
            // Trailing bytes also reject the payload, and this check comes before anything is
            // applied, so a false return up to this point leaves the runtime unchanged.
            if (reader.Remaining != 0) return false;
            // This is the apply phase. The ! is justified because every id was already found in
            // this same runtime during parsing.
            foreach (var achievement in achievements)
                ApplyTrigger(runtime.GetAchievement(achievement.Id)!.Trigger, achievement.Trigger);
            foreach (var leaderboard in leaderboards)
            {
                var entry = runtime.GetLeaderboard(leaderboard.Id)!;
                entry.Leaderboard.State = leaderboard.State;
                entry.Value = leaderboard.EntryValue;
                ApplyTrigger(entry.Leaderboard.Start, leaderboard.Start);
                ApplyTrigger(entry.Leaderboard.Cancel, leaderboard.Cancel);
                ApplyTrigger(entry.Leaderboard.Submit, leaderboard.Submit);
                ApplyValue(entry.Leaderboard.Value, leaderboard.Value);
                if (leaderboard.Progress is not null) ApplyValue(entry.Leaderboard.Progress!, leaderboard.Progress);
                ApplyMemRefs(entry.Leaderboard.MemRefs, leaderboard.MemRefs);
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidStateException or ArgumentException or FormatException or OverflowException or InvalidOperationException)
        {
            Serilog.Log.Debug(ex, "RetroAchievements save-state progress could not be read");
            return false;
        }
    }

    /// <summary>
    /// Writes state, measured value and HasHits, then each condition's hit count and IsTrue byte in
    /// EnumerateConditions order. ToArray fixes the count so it can be written before the
    /// conditions.
    /// </summary>
    static void WriteTrigger(StateWriter writer, RcTrigger trigger, bool includeMemRefs)
    {
        var conditions = EnumerateConditions(trigger).ToArray();
        writer.WriteByte((byte)trigger.State);
        writer.WriteUInt32(trigger.MeasuredValue);
        writer.WriteBoolean(trigger.HasHits);
        writer.WriteInt32(conditions.Length);
        foreach (var condition in conditions)
        {
            writer.WriteUInt32(condition.CurrentHits);
            writer.WriteByte(condition.IsTrue);
        }
        if (includeMemRefs)
            WriteMemRefs(writer, trigger.MemRefs);
    }

    static TriggerSnapshot ReadTrigger(StateReader reader, bool includeMemRefs)
    {
        byte state = reader.ReadByte();
        // Rejecting anything above Disabled only works while Disabled remains the highest trigger
        // state value.
        if (state > (byte)RcTriggerState.Disabled) throw new FormatException("Invalid trigger state.");
        uint measured = reader.ReadUInt32();
        bool hasHits = reader.ReadBoolean();
        int count = reader.ReadInt32();
        if (count < 0 || count > MaxEntries) throw new FormatException("Invalid condition count.");
        var hits = new uint[count]; var flags = new byte[count];
        for (int i = 0; i < count; i++) { hits[i] = reader.ReadUInt32(); flags[i] = reader.ReadByte(); }
        // When includeMemRefs is false, an empty array is stored and ValidateTrigger skips the
        // memory-reference comparison.
        var memrefs = includeMemRefs ? ReadMemRefs(reader) : Array.Empty<MemRefSnapshot>();
        return new((RcTriggerState)state, measured, hasHits, hits, flags, includeMemRefs, memrefs);
    }

    /// <summary>
    /// Address, size, type and MemRefType are written only so the reader can confirm that the
    /// references match. Only Value, Prior and Changed are restored later.
    /// </summary>
    static void WriteMemRefs(StateWriter writer, List<RcMemRefBase> memrefs)
    {
        writer.WriteInt32(memrefs.Count);
        foreach (var memref in memrefs)
        {
            writer.WriteUInt32(memref.Address);
            writer.WriteByte((byte)memref.Value.Size);
            writer.WriteByte((byte)memref.Value.Type);
            writer.WriteByte((byte)memref.Value.MemRefType);
            writer.WriteUInt32(memref.Value.Value);
            writer.WriteUInt32(memref.Value.Prior);
            writer.WriteBoolean(memref.Value.Changed);
        }
    }

    static MemRefSnapshot[] ReadMemRefs(StateReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > MaxEntries) throw new FormatException("Invalid memory-reference count.");
        var result = new MemRefSnapshot[count];
        for (int i = 0; i < count; i++)
            result[i] = new(reader.ReadUInt32(), (RcMemSize)reader.ReadByte(), (RcValueType)reader.ReadByte(),
                (RcMemRefType)reader.ReadByte(), reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadBoolean());
        return result;
    }

    /// <summary>
    /// Writes the value's own current, prior and changed fields, followed by the hits and IsTrue
    /// byte for each condition in the set chain.
    /// </summary>
    static void WriteValue(StateWriter writer, RcValue value)
    {
        var conditions = EnumerateConditions(value.Conditions).ToArray();
        writer.WriteUInt32(value.Value.Value);
        writer.WriteUInt32(value.Value.Prior);
        writer.WriteBoolean(value.Value.Changed);
        writer.WriteInt32(conditions.Length);
        foreach (var condition in conditions)
        {
            writer.WriteUInt32(condition.CurrentHits);
            writer.WriteByte(condition.IsTrue);
        }
    }

    static ValueSnapshot ReadValue(StateReader reader)
    {
        uint value = reader.ReadUInt32(), prior = reader.ReadUInt32();
        bool changed = reader.ReadBoolean();
        int count = reader.ReadInt32();
        if (count < 0 || count > MaxEntries) throw new FormatException("Invalid value condition count.");
        var hits = new uint[count]; var flags = new byte[count];
        for (int i = 0; i < count; i++) { hits[i] = reader.ReadUInt32(); flags[i] = reader.ReadByte(); }
        return new(value, prior, changed, hits, flags);
    }

    /// <summary>
    /// Conditions are compared only by count, so the definition hash check is what guards against
    /// conditions that were reordered or replaced.
    /// </summary>
    static bool ValidateTrigger(RcTrigger trigger, TriggerSnapshot snapshot) =>
        EnumerateConditions(trigger).ToArray().Length == snapshot.Hits.Length &&
        (!snapshot.IncludesMemRefs || ValidateMemRefs(trigger.MemRefs, snapshot.MemRefs));
    static bool ValidateValue(RcValue value, ValueSnapshot snapshot) =>
        EnumerateConditions(value.Conditions).Count() == snapshot.Hits.Length;
    /// <summary>
    /// The comparison depends on order, and Value, Prior and Changed are left out because they are
    /// exactly what gets restored.
    /// </summary>
    static bool ValidateMemRefs(List<RcMemRefBase> actual, IReadOnlyList<MemRefSnapshot> snapshot)
    {
        if (actual.Count != snapshot.Count) return false;
        for (int i = 0; i < actual.Count; i++)
        {
            var memref = actual[i]; var expected = snapshot[i];
            if (memref.Address != expected.Address || memref.Value.Size != expected.Size ||
                memref.Value.Type != expected.Type || memref.Value.MemRefType != expected.MemRefType) return false;
        }
        return true;
    }

    /// <summary>
    /// Expects a snapshot that has already passed ValidateTrigger, so the hit and flag arrays hold
    /// one entry per condition in enumeration order.
    /// </summary>
    static void ApplyTrigger(RcTrigger trigger, TriggerSnapshot snapshot)
    {
        trigger.State = snapshot.State; trigger.MeasuredValue = snapshot.MeasuredValue; trigger.HasHits = snapshot.HasHits;
        var conditions = EnumerateConditions(trigger).ToArray();
        for (int i = 0; i < conditions.Length; i++)
        {
            conditions[i].CurrentHits = snapshot.Hits[i];
            conditions[i].IsTrue = snapshot.Flags[i];
        }
        if (snapshot.IncludesMemRefs) ApplyMemRefs(trigger.MemRefs, snapshot.MemRefs);
    }

    /// <summary>
    /// Expects a snapshot that has already passed ValidateValue, so its arrays line up one-to-one
    /// with the enumerated conditions.
    /// </summary>
    static void ApplyValue(RcValue value, ValueSnapshot snapshot)
    {
        value.Value.Value = snapshot.Value; value.Value.Prior = snapshot.Prior; value.Value.Changed = snapshot.Changed;
        var conditions = EnumerateConditions(value.Conditions).ToArray();
        for (int i = 0; i < conditions.Length; i++)
        {
            conditions[i].CurrentHits = snapshot.Hits[i];
            conditions[i].IsTrue = snapshot.Flags[i];
        }
    }

    /// <summary>
    /// Loops over the runtime's count, which ValidateMemRefs has already confirmed equals the
    /// snapshot's count.
    /// </summary>
    static void ApplyMemRefs(List<RcMemRefBase> memrefs, IReadOnlyList<MemRefSnapshot> snapshots)
    {
        for (int i = 0; i < memrefs.Count; i++)
        {
            var snapshot = snapshots[i];
            memrefs[i].Value.Value = snapshot.Value;
            memrefs[i].Value.Prior = snapshot.Prior;
            memrefs[i].Value.Changed = snapshot.Changed;
        }
    }

    /// <summary>
    /// Yields the Requirement conditions first and then each alternative in chain order. This order
    /// defines the positional layout of saved hits, so changing it breaks existing saves.
    /// </summary>
    static IEnumerable<RcCondition> EnumerateConditions(RcTrigger trigger)
    {
        if (trigger.Requirement is not null)
            foreach (var condition in trigger.Requirement.AllConditions())
                yield return condition;
        for (var condset = trigger.Alternative; condset is not null; condset = condset.Next)
            foreach (var condition in condset.AllConditions())
                yield return condition;
    }

    /// <summary>
    /// Follows the Next chain from the given set; a null set yields nothing, which counts as zero
    /// conditions.
    /// </summary>
    static IEnumerable<RcCondition> EnumerateConditions(RcCondSet? condset)
    {
        while (condset is not null)
        {
            foreach (var condition in condset.AllConditions())
                yield return condition;
            condset = condset.Next;
        }
    }

    /// <summary>
    /// Applies an xor-then-multiply step to each UTF-16 character, with unchecked arithmetic
    /// wrapping modulo 2^32. Any change to the definition text, even whitespace or letter case,
    /// changes the hash and invalidates saved progress.
    /// </summary>
    static uint HashDefinition(string text)
    {
        unchecked
        {
            uint result = 2166136261u;
            foreach (char ch in text)
            {
                result ^= ch;
                result *= 16777619u;
            }
            return result;
        }
    }

    /// <summary>
    /// These records hold parsed values between the validation phase and the apply phase, so the
    /// runtime is untouched until the whole payload checks out.
    /// </summary>
    sealed record AchievementSnapshot(uint Id, TriggerSnapshot Trigger);
    sealed record TriggerSnapshot(RcTriggerState State, uint MeasuredValue, bool HasHits, uint[] Hits, byte[] Flags,
        bool IncludesMemRefs, MemRefSnapshot[] MemRefs);
    sealed record ValueSnapshot(uint Value, uint Prior, bool Changed, uint[] Hits, byte[] Flags);
    sealed record MemRefSnapshot(uint Address, RcMemSize Size, RcValueType Type, RcMemRefType MemRefType, uint Value,
        uint Prior, bool Changed);
    /// <summary>
    /// EntryValue holds the entry's integer Value, which is separate from the ValueSnapshot of the
    /// leaderboard's RcValue.
    /// </summary>
    sealed record LeaderboardSnapshot(uint Id, RcLeaderboardState State, int EntryValue, TriggerSnapshot Start,
        TriggerSnapshot Cancel, TriggerSnapshot Submit, ValueSnapshot Value, ValueSnapshot? Progress, MemRefSnapshot[] MemRefs);
}
