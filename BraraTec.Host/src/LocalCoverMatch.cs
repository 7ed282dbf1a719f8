namespace BraraTec.Host;

/// <summary>A cover image from the user's own folder that matched a title, with its match score (0–1).</summary>
internal sealed record LocalCoverMatch(string Path, string Name, double Score);
