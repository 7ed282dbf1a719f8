namespace BraraTec.Storage;

/// <summary>One track descriptor of a physical disc's table of contents.</summary>
public readonly record struct DiscTocEntry(int Number, bool IsAudio, int StartLba);
