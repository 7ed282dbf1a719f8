using Serilog.Events;
using BraraTec.Core;

namespace BraraTec.Diagnostics.Logging;

/// <summary>
/// Builds a bounded bug-report payload from a Serilog event: environment details, level, source
/// and rendered message in <see cref="BugReportPayload.Message" />, the formatted exception chain
/// in <see cref="BugReportPayload.StackTrace" />, and the platform name with the application mode
/// in <see cref="BugReportPayload.Environment" />.
/// </summary>
public static class BugReportFormatter
{
    private const int MaxMessageLength = 4000;
    private const int MaxStackTraceLength = 8000;
    private const int MaxEnvironmentLength = 50;
    private const int MaxApplicationNameLength = 100;
    private const int MaxVersionLength = 20;

    /// <summary>Builds the payload for one log event; <paramref name="applicationMode" /> is recorded in the environment field.</summary>
    public static BugReportPayload Create(LogEvent logEvent, string applicationMode)
    {
        ArgumentNullException.ThrowIfNull(logEvent);

        // Applied after joining, so a long application mode is cut with the platform name and is
        // capped at 50 characters, "..." included.
        string environment = Truncate(EnvironmentDetails.PlatformName + " / " + applicationMode, MaxEnvironmentLength);

        // The empty string yields a blank line between the environment block and the error
        // details.
        string messageBody = string.Join(
            Environment.NewLine,
            EnvironmentDetails.Format(),
            string.Empty,
            "=== Error Details ===",
            $"Level: {logEvent.Level}",
            FormatSource(logEvent),
            "Message: " + logEvent.RenderMessage(System.Globalization.CultureInfo.InvariantCulture));

        return new BugReportPayload(
            Truncate(messageBody, MaxMessageLength),
            ApplicationName: Truncate(BraraTecVersion.ProductName, MaxApplicationNameLength),
            Version: Truncate(BraraTecVersion.Version, MaxVersionLength),
            UserInfo: null,
            Environment: environment,
            StackTrace: Truncate(FormatException(logEvent.Exception), MaxStackTraceLength));
    }

    /// <summary>
    /// Renders <paramref name="exception" /> and every chained inner exception's type, message,
    /// source, and stack trace, outermost first, without truncation. When there is no exception,
    /// the header is followed by "None".
    /// </summary>
    public static string FormatException(Exception? exception)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("=== Exception Details ===");
        if (exception is null)
        {
            builder.Append("None");
            return builder.ToString();
        }

        // TrimEnd drops the trailing newline left by the last AppendLine; the "None" branch never
        // has one.
        AppendException(builder, exception, 0);
        return builder.ToString().TrimEnd();
    }

    private static string FormatSource(LogEvent logEvent)
    {
        // Only a string scalar counts as a source; a missing, non-scalar or non-string
        // SourceContext reports "(unknown)".
        if (logEvent.Properties.TryGetValue("SourceContext", out LogEventPropertyValue? value) &&
            value is ScalarValue scalar &&
            scalar.Value is string source)
        {
            return "Source: " + source;
        }

        return "Source: (unknown)";
    }

    private static void AppendException(System.Text.StringBuilder builder, Exception exception, int depth)
    {
        // The outermost exception has no prefix; inner ones are numbered from 1, e.g. "Inner
        // Exception 2: Type: ...".
        string prefix = depth == 0 ? string.Empty : FormattableString.Invariant($"Inner Exception {depth}: ");
        builder.AppendLine(FormattableString.Invariant($"{prefix}Type: {exception.GetType().FullName}"));
        builder.AppendLine(FormattableString.Invariant($"{prefix}Message: {exception.Message}"));
        builder.AppendLine(FormattableString.Invariant($"{prefix}Source: {exception.Source ?? "(unknown)"}"));
        builder.AppendLine(FormattableString.Invariant($"{prefix}StackTrace:"));
        builder.AppendLine(exception.StackTrace ?? "None");

        if (exception.InnerException is not null)
        {
            builder.AppendLine();
            // Recursion depth equals the length of the inner-exception chain; each level is
            // separated by a blank line.
            AppendException(builder, exception.InnerException, depth + 1);
        }
    }

    private static string Truncate(string value, int maxLength)
    {
        // The result never exceeds maxLength, e.g. 4005 characters with a 4000 limit become 3997
        // plus "...", 4000 in total; maxLength must be at least 3.
        return value.Length <= maxLength ? value : string.Concat(value.AsSpan(0, maxLength - 3), "...");
    }
}
