using System.Collections.Generic;

namespace BraraTec.Cli;

/// <summary>One named self-test check.</summary>
internal sealed record CliSelfTestCheck(string Name, bool Ok);

/// <summary>Aggregate headless core smoke.</summary>
internal sealed record CliSelfTestResult(bool Ok, IReadOnlyList<CliSelfTestCheck> Checks);
