using Serilog;

namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Runs the async work of an event handler without awaiting it. A failure is logged as
/// "… while <i>what</i>" instead of escaping into the dispatcher; cancellation is not a failure.
/// </summary>
internal static class AsyncEvent
{
    public static async void Run(Func<Task> handler, string what)
    {
        ArgumentNullException.ThrowIfNull(handler);
        try
        {
            await handler().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Unexpected failure while {What}.", what);
        }
    }
}
