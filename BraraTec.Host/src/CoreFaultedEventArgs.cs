namespace BraraTec.Host;

/// <summary>
/// Describes a fatal failure on the host-owned emulation core.
/// </summary>
public sealed class CoreFaultedEventArgs : EventArgs
{
    /// <summary>
    /// The core thread's fault is carried as-is; a null would leave the notice with nothing to log
    /// or summarise.
    /// </summary>
    public CoreFaultedEventArgs(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        Exception = exception;
    }

    /// <summary>
    /// The original exception that terminated the core thread.
    /// </summary>
    /// <remarks>
    /// <see cref="System.Exception.StackTrace"/> preserves the faulting
    /// stack. Logs and recovery reports should retain that full exception
    /// detail, while the user-facing notification uses a concise summary.
    /// </remarks>
    public Exception Exception { get; }
}
