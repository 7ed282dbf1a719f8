using System;
using System.Runtime.InteropServices;

namespace BraraTec.Video.OpenGL;

/// <summary>
/// A vsync (swap-interval) control backend selected from the function table
/// of the shim's <em>current</em> OpenGL / GLES context.  Swap interval is a
/// property of the current drawable on every supported platform (WGL, GLX,
/// EGL), so backends resolve the "current display" through the current
/// context rather than assuming one — which keeps this correct on the
/// offscreen test surface as well as on a presenting window.
/// </summary>
public interface ISwapIntervalBackend
{
    /// <summary>Which extension the backend was built from (e.g. <c>WGL_EXT_swap_control</c>).</summary>
    string Name { get; }

    /// <summary>
    /// Apply the given interval (0 = immediate/no vsync, 1 = sync to one
    /// vertical blank).  Returns <c>false</c> when the call could not take
    /// effect (no bound context or drawable).
    /// </summary>
    bool Apply(int interval);
}

/// <summary>
/// Resolves and builds swap-interval backends against the <b>current</b>
/// context's function table.  The resolver is the injectable seam: tests
/// supply a dictionary, CI supplies a real process address lookup.
/// </summary>
public static class SwapInterval
{
    /// <summary>
    /// Build the best available swap-interval backend, resolving every
    /// function through <paramref name="getProcAddress"/> against the
    /// current context — exactly the resolver the device was given.
    /// Returns <c>null</c> when no extension is present (e.g. software GL).
    /// </summary>
    public static ISwapIntervalBackend? TryCreate(Func<string, nint> getProcAddress)
        => TryCreate(getProcAddress, OperatingSystem.IsWindows());

    /// <summary>
    /// Build a backend with an explicit platform flag — the testable seam
    /// behind <see cref="TryCreate(Func{string, nint})"/>.
    /// </summary>
    internal static ISwapIntervalBackend? TryCreate(
        Func<string, nint> getProcAddress, bool isWindows)
    {
        // This throws before any lookup, so a null resolver never yields a null backend by
        // mistake.
        ArgumentNullException.ThrowIfNull(getProcAddress);

        // When wglSwapIntervalEXT is absent on Windows, control still falls through to the GLX and
        // EGL probes, so a Windows host exposing EGL can still get a backend.
        if (isWindows)
        {
            // WGL needs no display/drawable pair: the current DC is ambient,
            // so the extension stands alone.
            var wgl = getProcAddress("wglSwapIntervalEXT");
            if (wgl != 0)
                return new WglSwapIntervalBackend(wgl);
        }

        // GLX: glXSwapIntervalEXT needs the current display and drawable.
        // Keep each probe strict when this extension is present, but fall
        // back when it is absent: Mesa commonly leaves the core
        // glXGetCurrentDisplay address unresolved while still exporting
        // GLX_MESA_swap_control and/or GLX_SGI_swap_control.
        var glxExt = getProcAddress("glXSwapIntervalEXT");
        // Both helpers are looked up even when glxExt is zero. That costs two extra resolver calls
        // but keeps the three-way check in one place.
        var glxCurDisplay = getProcAddress("glXGetCurrentDisplay");
        var glxCurDrawable = getProcAddress("glXGetCurrentDrawable");
        // All three addresses must resolve before the EXT backend is chosen. If any one is
        // missing, the probes fall through to MESA, then SGI, then EGL, rather than giving up on
        // GLX.
        if (glxExt != 0 && glxCurDisplay != 0 && glxCurDrawable != 0)
            return new GlxExtSwapIntervalBackend(glxExt, glxCurDisplay, glxCurDrawable);

        var glxMesa = getProcAddress("glXSwapIntervalMESA");
        if (glxMesa != 0)
            return new GlxSimpleSwapIntervalBackend("GLX_MESA_swap_control", glxMesa, zeroIsSuccess: true);

        // SGI retains the historical "nonzero on error" return convention.
        var glxSgi = getProcAddress("glXSwapIntervalSGI");
        if (glxSgi != 0)
            return new GlxSimpleSwapIntervalBackend("GLX_SGI_swap_control", glxSgi, zeroIsSuccess: true);

        // EGL: eglSwapInterval needs the current display.
        var egl = getProcAddress("eglSwapInterval");
        var eglDisplay = getProcAddress("eglGetCurrentDisplay");
        if (egl != 0 && eglDisplay != 0)
            return new EglSwapIntervalBackend(egl, eglDisplay);

        // Null means no probe matched, for example under software GL. Callers must treat vsync as
        // uncontrollable rather than retry with the same resolver.
        return null;
    }

    // ---- backends ---------------------------------------------------------

    private sealed class WglSwapIntervalBackend : ISwapIntervalBackend
    {
        private readonly WglSwapInterval _swap;

        /// <summary>
        /// The address is turned into a delegate once, so the backend stays bound to whatever the
        /// resolver returned at construction time.
        /// </summary>
        public WglSwapIntervalBackend(nint address)
            => _swap = Marshal.GetDelegateForFunctionPointer<WglSwapInterval>(address);

        public string Name => "WGL_EXT_swap_control";

        /// <summary>
        /// The WGL result is a BOOL, where nonzero means success. The target is the ambient current
        /// DC, so applying with no current context depends on the driver's return value.
        /// </summary>
        public bool Apply(int interval) => _swap(interval) != 0;

        /// <summary>
        /// Winapi maps to stdcall on 32-bit x86 and to the platform default elsewhere, which
        /// matches WGL's WINAPI entry point.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int WglSwapInterval(int interval);   // BOOL WINAPI (HDC is ambient)
    }

    private sealed class GlxExtSwapIntervalBackend : ISwapIntervalBackend
    {
        private readonly GlxSwapIntervalExt _swap;
        private readonly GlxGetCurrentDisplay _getDisplay;
        private readonly GlxGetCurrentDrawable _getDrawable;

        public GlxExtSwapIntervalBackend(nint address, nint displayAddress, nint drawableAddress)
        {
            _swap = Marshal.GetDelegateForFunctionPointer<GlxSwapIntervalExt>(address);
            _getDisplay = Marshal.GetDelegateForFunctionPointer<GlxGetCurrentDisplay>(displayAddress);
            _getDrawable = Marshal.GetDelegateForFunctionPointer<GlxGetCurrentDrawable>(drawableAddress);
        }

        public string Name => "GLX_EXT_swap_control";

        public bool Apply(int interval)
        {
            var display = _getDisplay();
            var drawable = _getDrawable();
            // With no current context or drawable, this returns false without calling into GLX, so
            // the extension never sees a null display.
            if (display == 0 || drawable == 0) return false;
            // glXSwapIntervalEXT returns void, so success is assumed once the call returns; this
            // backend cannot report a driver-side rejection.
            _swap(display, drawable, interval);
            return true;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GlxGetCurrentDisplay();          // Display* (nullptr when no GLX context is current)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint GlxGetCurrentDrawable();         // GLXDrawable (0 = none)
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void GlxSwapIntervalExt(nint display, nint drawable, int interval);
    }

    private sealed class GlxSimpleSwapIntervalBackend : ISwapIntervalBackend
    {
        private readonly GlxSwapInterval _swap;
        /// <summary>
        /// This flag selects which return value counts as success, because the GLX variants differ
        /// in how they report it.
        /// </summary>
        private readonly bool _zeroIsSuccess;

        public GlxSimpleSwapIntervalBackend(string name, nint address, bool zeroIsSuccess)
        {
            _zeroIsSuccess = zeroIsSuccess;
            _swap = Marshal.GetDelegateForFunctionPointer<GlxSwapInterval>(address);
            Name = name;
        }

        public string Name { get; }

        public bool Apply(int interval)
        {
            var status = _swap(interval);
            // With zeroIsSuccess true, a status of 0 means applied and any other value means
            // failed. Both MESA and SGI are built that way, so the != 0 branch is not taken by the
            // probes in TryCreate.
            return _zeroIsSuccess ? status == 0 : status != 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GlxSwapInterval(int interval);
    }

    private sealed class EglSwapIntervalBackend : ISwapIntervalBackend
    {
        private readonly EglSwapInterval _swap;
        private readonly EglGetCurrentDisplay _getDisplay;

        public EglSwapIntervalBackend(nint swapAddress, nint displayAddress)
        {
            _swap = Marshal.GetDelegateForFunctionPointer<EglSwapInterval>(swapAddress);
            _getDisplay = Marshal.GetDelegateForFunctionPointer<EglGetCurrentDisplay>(displayAddress);
        }

        public string Name => "EGL_KHR_swap_interval";

        public bool Apply(int interval)
        {
            var display = _getDisplay();
            // The && short-circuits, so eglSwapInterval is never called with a zero display. An
            // EGL_FALSE result and a missing display both give false.
            return display != 0 && _swap(display, interval) != 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate nint EglGetCurrentDisplay();          // EGLDisplay
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EglSwapInterval(nint display, int interval);  // EGLBoolean
    }
}
