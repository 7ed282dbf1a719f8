using System.Security.Cryptography;
using System.Text.Json;

namespace BraraTec.Host;

// Outcome of verifying the cached cover files: counts per state, total bytes, and the failures.
public sealed record CoverVerifyResult(int Ok, int Missing, int Corrupt, long Bytes,
    IReadOnlyList<CoverVerifyFailure> Failures);

// Totals for the cover cache: image count, total bytes, and whether catalog and pack are present.
public sealed record CoverCacheStats(int ImageCount, long Bytes, bool CatalogPresent, bool PackPresent);
