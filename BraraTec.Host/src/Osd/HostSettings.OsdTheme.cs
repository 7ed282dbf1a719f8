/*
 * Declares on-screen display positions and severities, with TopLeft and Info as the zero defaults.
 */
namespace BraraTec.Host.Osd;

public enum OsdPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum OsdSeverity
{
    Info,
    Success,
    Warning,
    Error,
}
