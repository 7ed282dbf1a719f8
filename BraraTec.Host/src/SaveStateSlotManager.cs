using System.Text.Json;
using BraraTec.Core;
using BraraTec.Diagnostics;
using BraraTec.Machine;
using BraraTec.Video;
using Serilog;

namespace BraraTec.Host;

/// <summary>
/// Numbered save-state slots in one folder. Slot N keeps <c>slotNN.state</c> (the machine state,
/// tagged with the game id), <c>slotNN.png</c> (a thumbnail of the displayed frame),
/// <c>slotNN.json</c> (<see cref="SaveStateSlotMetadata"/>) and, when achievements are active,
/// <c>slotNN.progress</c> (the achievement progress blob).
/// </summary>
public sealed class SaveStateSlotManager
{
    private readonly string _directory;

    public SaveStateSlotManager(string directory, int slotCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentOutOfRangeException.ThrowIfLessThan(slotCount, 1);
        _directory = Path.GetFullPath(directory);
        SlotCount = slotCount;
    }

    public int SlotCount { get; }

    /// <summary>Zero-based selected slot.</summary>
    public int CurrentSlot { get; private set; }

    public void Select(int slot) => CurrentSlot = CheckSlot(slot);

    /// <summary>Moves to the next slot, wrapping after the last.</summary>
    public void Next() => CurrentSlot = (CurrentSlot + 1) % SlotCount;

    /// <summary>Moves to the previous slot, wrapping before the first.</summary>
    public void Previous() => CurrentSlot = (CurrentSlot + SlotCount - 1) % SlotCount;

    public string GetStatePath(int slot) => SlotPath(slot, ".state");

    public string GetThumbnailPath(int slot) => SlotPath(slot, ".png");

    public bool Exists(int slot) => File.Exists(GetStatePath(slot));

    public IReadOnlyList<SaveStateSlotInfo> List()
    {
        var slots = new SaveStateSlotInfo[SlotCount];
        for (var slot = 0; slot < SlotCount; slot++) slots[slot] = GetInfo(slot);
        return slots;
    }

    /// <summary>
    /// Reads the slot's side file, falling back to the state header when the side file is missing;
    /// an unreadable state is reported in <see cref="SaveStateSlotInfo.Error"/>.
    /// </summary>
    public SaveStateSlotInfo GetInfo(int slot)
    {
        var statePath = GetStatePath(slot);
        var file = new FileInfo(statePath);
        if (!file.Exists) return new SaveStateSlotInfo(slot, statePath, false, string.Empty, string.Empty, null, 0, 0, string.Empty);
        var thumbnail = File.Exists(GetThumbnailPath(slot)) ? GetThumbnailPath(slot) : string.Empty;
        var metadata = ReadMetadata(slot);
        if (metadata is not null)
            return new SaveStateSlotInfo(slot, statePath, true, metadata.GameId, metadata.GameName, metadata.SavedAtUtc, metadata.FramesExecuted, file.Length, string.Empty, thumbnail);
        try
        {
            var header = StateInspector.ReadHeader(statePath);
            return new SaveStateSlotInfo(slot, statePath, true, header.DiscHash, string.Empty, file.LastWriteTimeUtc, header.FramesExecuted, file.Length, string.Empty, thumbnail);
        }
        catch (Exception error) when (error is InvalidStateException or IOException or UnauthorizedAccessException)
        {
            return new SaveStateSlotInfo(slot, statePath, true, string.Empty, string.Empty, file.LastWriteTimeUtc, 0, file.Length, error.Message, thumbnail);
        }
    }

    /// <summary>Writes the slot's state, thumbnail, side file and progress blob.</summary>
    public SaveStateSlotInfo Save(BraraTecMachine machine, string? gameId, string? gameName, int slot, byte[]? achievementsProgress)
    {
        ArgumentNullException.ThrowIfNull(machine);
        CheckSlot(slot);
        Directory.CreateDirectory(_directory);
        machine.SaveStateToFile(GetStatePath(slot), gameId ?? string.Empty);
        var metadata = new SaveStateSlotMetadata(slot, gameId ?? string.Empty, gameName ?? string.Empty, DateTimeOffset.UtcNow, machine.FramesExecuted);
        AtomicFile.WriteAllText(SlotPath(slot, ".json"), JsonSerializer.Serialize(metadata, SaveStateSlotJsonContext.Default.SaveStateSlotMetadata), "save-state metadata");
        var progressPath = SlotPath(slot, ".progress");
        if (achievementsProgress is null) File.Delete(progressPath);
        else AtomicFile.WriteAllBytes(progressPath, achievementsProgress, "achievement progress");
        WriteThumbnail(machine, slot);
        return GetInfo(slot);
    }

    /// <summary>
    /// Loads the slot into the machine; a state saved for another game id is loaded with the
    /// machine's disc warning. Returns the slot as it stands on disk.
    /// </summary>
    public SaveStateSlotInfo LoadWithProgress(BraraTecMachine machine, int slot, string expectedGameId, out byte[]? achievementsProgress)
    {
        ArgumentNullException.ThrowIfNull(machine);
        CheckSlot(slot);
        using (var stream = File.OpenRead(GetStatePath(slot))) machine.LoadState(stream, expectedGameId);
        var progressPath = SlotPath(slot, ".progress");
        achievementsProgress = File.Exists(progressPath) ? File.ReadAllBytes(progressPath) : null;
        return GetInfo(slot);
    }

    /// <summary>Deletes every file of the slot; true when a state was there.</summary>
    public bool Delete(int slot)
    {
        var existed = Exists(slot);
        foreach (var extension in new[] { ".state", ".png", ".json", ".progress" }) File.Delete(SlotPath(slot, extension));
        return existed;
    }

    private string SlotPath(int slot, string extension) =>
        Path.Combine(_directory, $"slot{CheckSlot(slot):D2}{extension}");

    private int CheckSlot(int slot)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(slot);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(slot, SlotCount);
        return slot;
    }

    private SaveStateSlotMetadata? ReadMetadata(int slot)
    {
        var path = SlotPath(slot, ".json");
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllText(path), SaveStateSlotJsonContext.Default.SaveStateSlotMetadata) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Debug(error, "Save-state side file {Path} is unreadable.", path);
            return null;
        }
    }

    /// <summary>A failed thumbnail leaves the slot without one; the state itself is already saved.</summary>
    private void WriteThumbnail(BraraTecMachine machine, int slot)
    {
        try
        {
            var frame = machine.Frame;
            var buffer = new FrameBuffer(frame.SourceWidth, frame.SourceHeight);
            FrameAssembler.Assemble(frame, buffer, buffer.Width, buffer.Height);
            PngDumper.Write(buffer, GetThumbnailPath(slot));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Debug(error, "Save-state thumbnail for slot {Slot} could not be written.", slot);
        }
    }
}
