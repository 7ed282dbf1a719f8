using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.OpenGL;
using Avalonia.Threading;
using BraraTec.Frontend.Avalonia.Views;

namespace BraraTec.Frontend.Avalonia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (Program.GlProbe is { } probe)
            {
                // The probe window measures presentation and ends the process with its result.
                desktop.MainWindow = new GlProbeWindow(probe, exitCode =>
                {
                    Environment.ExitCode = exitCode;
                    desktop.Shutdown(exitCode);
                });
            }
            else
            {
                var window = new MainWindow();
                desktop.MainWindow = window;
                if (Program.SmokeTest)
                {
                    // The smoke test ends as soon as the window has opened (satellite windows are
                    // built by the constructor).
                    window.Opened += (_, _) =>
                    {
                        Program.CompleteSmokeTest(window.WindowState.ToString(), window.LocalizedFirstMenuHeader);
                        desktop.Shutdown();
                    };
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// True when an unobserved task exception is the compositor failing to create the OpenGL
    /// framebuffer of the video surface; the main window then drops the OpenGL presenter.
    /// </summary>
    internal static bool TryHandleUnobservedOpenGlSurfaceFailure(Exception exception)
    {
        IEnumerable<Exception> candidates = exception is AggregateException aggregate
            ? aggregate.Flatten().InnerExceptions
            : [exception];
        Exception? failure = candidates.FirstOrDefault(inner => inner is OpenGlException
                && inner.Message.Contains("framebuffer", StringComparison.OrdinalIgnoreCase));
        if (failure is null)
        {
            return false;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: MainWindow window })
            {
                window.DisableOpenGlPresenter(failure);
            }
        });
        return true;
    }
}
