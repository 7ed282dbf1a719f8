/*
 * Opens a bare Xlib window and exposes it as a Vulkan Xlib surface, calling libX11 directly
 * through P/Invoke. The constructor connects to the default display and then creates, names, maps
 * and flushes the window. PumpMessages must then be called regularly to drain the event queue; it
 * throws once the window has been destroyed. Dispose destroys the window before it closes the
 * display connection, and it can be called more than once.
 */
using System;
using System.Runtime.InteropServices;
using BraraTec.Video.Vulkan;

namespace BraraTec.Frontend.Avalonia;

internal sealed class X11ProbeWindow : IProbeWindow
{
    private const string X11 = "libX11.so.6";
    /// <summary>
    /// These values match Xlib's event type code and mask bits; StructureNotifyMask is what makes
    /// the server deliver DestroyNotify for this window.
    /// </summary>
    private const int DestroyNotify = 17;
    private const long StructureNotifyMask = 1L << 17;
    private const long ExposureMask = 1L << 15;

    private nint _display;
    private nint _window;

    /// <summary>
    /// Sized like Xlib's XEvent union, 24 longs or 192 bytes on 64-bit platforms; only the leading
    /// type field is read, but XNextEvent writes the full size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int Type;
    }

    internal X11ProbeWindow(int width, int height)
    {
        // A zero display name makes Xlib use the DISPLAY environment variable.
        _display = XOpenDisplay(0);
        if (_display == 0)
        {
            throw new InvalidOperationException("XOpenDisplay failed. Set DISPLAY and XAUTHORITY, or use the offscreen probe.");
        }

        try
        {
            int screen = XDefaultScreen(_display);
            nint root = XRootWindow(_display, screen);
            _window = XCreateSimpleWindow(_display, root, 0, 0, (uint)width, (uint)height, 0, 0, 0);
            if (_window == 0)
            {
                throw new InvalidOperationException("XCreateSimpleWindow failed.");
            }

            XStoreName(_display, _window, "5DO Vulkan Window Probe");
            XSelectInput(_display, _window, ExposureMask | StructureNotifyMask);
            XMapWindow(_display, _window);
            // Flushing sends the queued requests, so the window is created and shown before the
            // caller builds a surface on it.
            XFlush(_display);
        }
        catch
        {
            // Releases the display connection, and the window if one was created, before the
            // exception propagates.
            Dispose();
            throw;
        }
    }

    public VulkanSurface Surface => VulkanSurface.ForXlib(_display, _window);

    public void PumpMessages()
    {
        if (_display == 0)
        {
            return;
        }

        // Handles only events that are already queued, so the loop never blocks waiting for new
        // ones.
        while (XPending(_display) > 0)
        {
            XNextEvent(_display, out XEvent e);
            if (e.Type == DestroyNotify)
            {
                throw new InvalidOperationException("The Vulkan window was closed.");
            }
        }

        XFlush(_display);
    }

    public void Dispose()
    {
        if (_display != 0 && _window != 0)
        {
            XDestroyWindow(_display, _window);
            _window = 0;
        }

        if (_display != 0)
        {
            XCloseDisplay(_display);
            _display = 0;
        }
    }

    [DllImport(X11, EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(nint displayName);

    [DllImport(X11, EntryPoint = "XDefaultScreen")]
    private static extern int XDefaultScreen(nint display);

    [DllImport(X11, EntryPoint = "XRootWindow")]
    private static extern nint XRootWindow(nint display, int screen);

    [DllImport(X11, EntryPoint = "XCreateSimpleWindow")]
    private static extern nint XCreateSimpleWindow(
        nint display,
        nint parent,
        int x,
        int y,
        uint width,
        uint height,
        uint borderWidth,
        nuint border,
        nuint background);

    [DllImport(X11, EntryPoint = "XStoreName")]
    private static extern int XStoreName(nint display, nint window, string windowName);

    [DllImport(X11, EntryPoint = "XSelectInput")]
    private static extern int XSelectInput(nint display, nint window, long eventMask);

    [DllImport(X11, EntryPoint = "XMapWindow")]
    private static extern int XMapWindow(nint display, nint window);

    [DllImport(X11, EntryPoint = "XFlush")]
    private static extern int XFlush(nint display);

    [DllImport(X11, EntryPoint = "XPending")]
    private static extern int XPending(nint display);

    [DllImport(X11, EntryPoint = "XNextEvent")]
    private static extern int XNextEvent(nint display, out XEvent xEvent);

    [DllImport(X11, EntryPoint = "XDestroyWindow")]
    private static extern int XDestroyWindow(nint display, nint window);

    [DllImport(X11, EntryPoint = "XCloseDisplay")]
    private static extern int XCloseDisplay(nint display);
}
