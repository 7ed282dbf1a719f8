namespace BraraTec.Clio;

/// <summary>
/// CLIO TIMER USAGE
/// </summary>
public readonly record struct ClioTimerUsage
(
	int Timer,
	long Executions,
	long Underflows,
	long Reloads,
	long Stops,
	long Fiqs
);
