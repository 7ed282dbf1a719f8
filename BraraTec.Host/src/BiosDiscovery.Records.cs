using System.Runtime.CompilerServices;
using System.Collections.Generic;
using BraraTec.Storage;

namespace BraraTec.Host;

/// <summary>
/// A potential BIOS-directory root and the identification of its local source.
/// </summary>
public sealed record BiosDiscoveryLocation(string Path, string Source);

/// <summary>
/// The recognized contents and local problems found for one BIOS-directory root,
/// including whether that root exists.
/// </summary>
public sealed record BiosDiscoveryFolder(
    string Path,
    string Source,
    bool Exists,
    IReadOnlyList<BiosProfile> Primaries,
    IReadOnlyList<BiosProfile> Secondaries,
    IReadOnlyList<string> Errors);
