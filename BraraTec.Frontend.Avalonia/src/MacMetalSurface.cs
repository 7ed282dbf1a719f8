/*
 * Embeds a Metal-backed view in a macOS window and exposes its layer as a VulkanSurface, talking
 * to AppKit, Metal and QuartzCore through raw Objective-C message sends. MacMetalSurface creates a
 * Metal device, a CAMetalLayer and a host NSView, inserts the view into the window's content view,
 * and maps top-left coordinates into that view's own coordinate system on every resize. MacObjC
 * looks up selectors and classes once in static initializers and reuses the single objc_msgSend
 * export through one delegate type per call signature. MacProbeWindow combines both to open a
 * standalone window, attach a full-size surface and drain the event queue whenever its owner pumps
 * messages.
 */
using System;
using System.Runtime.InteropServices;
using BraraTec.Video.Vulkan;

namespace BraraTec.Frontend.Avalonia;

/// <summary>
/// Owns three retained native objects (device, layer, host view) and borrows the content view. The
/// view starts hidden, so callers must call SetVisible(true) before anything shows.
/// </summary>
internal sealed class MacMetalSurface : IDisposable
{
	/// <summary>
	/// Borrowed from the window and never released; Dispose only clears it.
	/// </summary>
	private nint _contentView;
	private nint _view;
	private nint _layer;
	private nint _device;
	/// <summary>
	/// Set before any release in Dispose, so every later call to the other methods throws
	/// ObjectDisposedException.
	/// </summary>
	private bool _disposed;

	/// <summary>
	/// Arguments are checked before any native call. A NaN or non-positive width or height is
	/// rejected, and x and y are measured from the top-left of the content view.
	/// </summary>
	internal MacMetalSurface(nint windowOrView, double x, double y, double width, double height, double scale)
	{
		ArgumentOutOfRangeException.ThrowIfZero(windowOrView);
		if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(width), "The surface needs a positive size.");
		}

		if (!OperatingSystem.IsMacOS())
		{
			throw new PlatformNotSupportedException("The Metal surface is macOS-only.");
		}

		// A window handle resolves to its contentView, while an object without that selector is
		// used directly as the parent view.
		_contentView = MacObjC.ResolveContentView(windowOrView);
		if (_contentView == 0)
		{
			throw new InvalidOperationException("The macOS window has no content view.");
		}

		// If any step fails, Dispose releases whatever was already created; each field is checked
		// for zero, so a partly built surface is also cleaned up.
		try
		{
			_device = MacObjC.CreateSystemDefaultDevice();
			_layer = MacObjC.CreateMetalLayer(_device);
			_view = MacObjC.CreateMetalView(_layer);
			MacObjC.AddSubview(_contentView, _view);
			SetBounds(x, y, width, height, scale);
			// Hidden right after insertion, so nothing is drawn until the owner asks for it.
			MacObjC.SetHidden(_view, true);
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	internal nint Layer => _layer;

	/// <summary>
	/// Builds a fresh VulkanSurface from the current layer handle on each read.
	/// </summary>
	internal VulkanSurface Surface => VulkanSurface.ForMetal(_layer);

	/// <summary>
	/// Clamps width and height to at least 1 point and converts y into native coordinates. In an
	/// unflipped content view 600 points high, y = 20 with height = 100 gives nativeY = 600 - 20 -
	/// 100 = 480. Because of the Math.Max, a rect that would extend below the bottom edge is pinned
	/// at 0.
	/// </summary>
	internal void SetBounds(double x, double y, double width, double height, double scale)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		double contentHeight = MacObjC.GetBoundsHeight(_contentView);
		// Flipped views already have their origin at the top-left, so y passes through unchanged.
		double nativeY = MacObjC.GetIsFlipped(_contentView) ? y : Math.Max(0, contentHeight - y - height);
		MacObjC.SetFrame(_view, x, nativeY, width, height);
		// A scale of zero or below falls back to 1, so the drawable size in pixels is never zero.
		MacObjC.SetDrawable(_layer, width, height, scale <= 0 ? 1 : scale);
	}

	internal void SetVisible(bool visible)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		MacObjC.SetHidden(_view, !visible);
	}

	/// <summary>
	/// Re-adding an existing subview positioned above with no reference view moves it to the front
	/// of its siblings.
	/// </summary>
	internal void Raise()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		MacObjC.AddSubview(_contentView, _view);
	}

	/// <summary>
	/// Idempotent. The view is detached from its superview before it is released, then the layer
	/// and finally the device are released.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		if (_view != 0)
		{
			MacObjC.RemoveFromSuperview(_view);
			MacObjC.Release(_view);
			_view = 0;
		}

		if (_layer != 0)
		{
			MacObjC.Release(_layer);
			_layer = 0;
		}

		if (_device != 0)
		{
			MacObjC.Release(_device);
			_device = 0;
		}

		_contentView = 0;
	}
}

/// <summary>
/// Static fields initialize in textual order, and that order matters. The selectors come first,
/// then the classes, whose first lookup loads AppKit and Foundation. The callback delegates must
/// exist before MetalHostViewClass is built, and MsgSendAddress before the send delegates.
/// RunLoopMode and DistantPast come last because they need SendPtr.
/// </summary>
internal static class MacObjC
{
	[DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
	private static extern nint ObjCGetClassNative(string name);

	[DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
	private static extern nint Sel(string name);

	[DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_allocateClassPair")]
	private static extern nint ObjCAllocateClassPair(nint superclass, string name, nint extraBytes);

	[DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_registerClassPair")]
	private static extern void ObjCRegisterClassPair(nint cls);

	[DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "class_addMethod")]
	private static extern bool ClassAddMethod(nint cls, nint name, nint implementation, string types);

	[DllImport("/System/Library/Frameworks/Metal.framework/Metal", EntryPoint = "MTLCreateSystemDefaultDevice")]
	private static extern nint MTLCreateSystemDefaultDevice();

	/// <summary>
	/// Each selector is registered once at type initialization and reused on every send.
	/// </summary>
	private static readonly nint AllocSelector = Sel("alloc");
	private static readonly nint NsApplicationSharedSelector = Sel("sharedApplication");
	private static readonly nint NsApplicationSetActivationSelector = Sel("setActivationPolicy:");
	private static readonly nint NsApplicationActivateSelector = Sel("activateIgnoringOtherApps:");
	private static readonly nint FinishLaunchingSelector = Sel("finishLaunching");
	private static readonly nint NsWindowInitSelector = Sel("initWithContentRect:styleMask:backing:defer:");
	private static readonly nint NsWindowSetTitleSelector = Sel("setTitle:");
	private static readonly nint NsWindowMakeKeySelector = Sel("makeKeyAndOrderFront:");
	private static readonly nint NsWindowCenterSelector = Sel("center");
	private static readonly nint NsWindowCloseSelector = Sel("close");
	private static readonly nint NsWindowSetReleasedSelector = Sel("setReleasedWhenClosed:");
	private static readonly nint ContentViewSelector = Sel("contentView");
	private static readonly nint RespondsToSelectorSelector = Sel("respondsToSelector:");
	private static readonly nint NsViewInitSelector = Sel("initWithFrame:");
	private static readonly nint SetWantsLayerSelector = Sel("setWantsLayer:");
	private static readonly nint SetLayerSelector = Sel("setLayer:");
	private static readonly nint AddSubviewSelector = Sel("addSubview:positioned:relativeTo:");
	private static readonly nint RemoveFromSuperviewSelector = Sel("removeFromSuperview");
	private static readonly nint SetHiddenSelector = Sel("setHidden:");
	private static readonly nint BoundsSelector = Sel("bounds");
	private static readonly nint IsFlippedSelector = Sel("isFlipped");
	private static readonly nint SetFrameSelector = Sel("setFrame:");
	private static readonly nint SetContentsScaleSelector = Sel("setContentsScale:");
	private static readonly nint SetDrawableSizeSelector = Sel("setDrawableSize:");
	private static readonly nint HitTestSelector = Sel("hitTest:");
	private static readonly nint SetOpaqueSelector = Sel("setOpaque:");
	private static readonly nint SetFramebufferOnlySelector = Sel("setFramebufferOnly:");
	private static readonly nint SetPixelFormatSelector = Sel("setPixelFormat:");
	private static readonly nint SetDeviceSelector = Sel("setDevice:");
	private static readonly nint LayerSelector = Sel("layer");
	private static readonly nint RetainSelector = Sel("retain");
	private static readonly nint ReleaseSelector = Sel("release");
	private static readonly nint NsStringSelector = Sel("stringWithUTF8String:");
	private static readonly nint NextEventSelector = Sel("nextEventMatchingMask:untilDate:inMode:dequeue:");
	private static readonly nint NsDateSelector = Sel("distantPast");
	private static readonly nint SendEventSelector = Sel("sendEvent:");

	/// <summary>
	/// The first ObjCGetClass call loads AppKit and Foundation, so these lookups can find their
	/// classes.
	/// </summary>
	private static readonly nint NsApplicationClass = ObjCGetClass("NSApplication");
	private static readonly nint NsWindowClass = ObjCGetClass("NSWindow");
	private static readonly nint NsViewClass = ObjCGetClass("NSView");
	private static readonly nint NsStringClass = ObjCGetClass("NSString");
	private static readonly nint NsDateClass = ObjCGetClass("NSDate");
	/// <summary>
	/// CAMetalLayer lives in QuartzCore, which is loaded first; this is 0 if the class still cannot
	/// be found, and CreateMetalLayer checks for that.
	/// </summary>
	private static readonly nint CaMetalLayerClass = LoadQuartzCoreClass("CAMetalLayer");
	/// <summary>
	/// Kept in static fields so the delegates stay alive while the runtime holds function pointers
	/// made from them.
	/// </summary>
	private static readonly HitTestDelegate HitTestCallback = HitTest;
	private static readonly AcceptsFirstResponderDelegate AcceptsFirstResponderCallback = AcceptsFirstResponder;
	/// <summary>
	/// Must follow the two callback fields, because CreateMetalHostViewClass reads them.
	/// </summary>
	private static readonly nint MetalHostViewClass = CreateMetalHostViewClass();

	/// <summary>
	/// Every Send* delegate wraps this same address; each delegate type fixes the argument and
	/// return layout for one message signature.
	/// </summary>
	private static readonly nint MsgSendAddress = LoadMsgSendAddress();
	private static readonly MsgSendPtr SendPtr = GetMsgSend<MsgSendPtr>();
	private static readonly MsgSendVoid SendVoid = GetMsgSend<MsgSendVoid>();
	private static readonly MsgSendPtrPtr SendPtrPtr = GetMsgSend<MsgSendPtrPtr>();
	private static readonly MsgSendVoidBool SendVoidBool = GetMsgSend<MsgSendVoidBool>();
	private static readonly MsgSendVoidPtr SendVoidPtr = GetMsgSend<MsgSendVoidPtr>();
	private static readonly MsgSendVoidDouble SendVoidDouble = GetMsgSend<MsgSendVoidDouble>();
	private static readonly MsgSendVoidUInt SendVoidUInt = GetMsgSend<MsgSendVoidUInt>();
	private static readonly MsgSendVoidSize SendVoidSize = GetMsgSend<MsgSendVoidSize>();
	private static readonly MsgSendRect SendRect = GetMsgSend<MsgSendRect>();
	private static readonly MsgSendVoidRect SendVoidRect = GetMsgSend<MsgSendVoidRect>();
	private static readonly MsgSendBool SendBool = GetMsgSend<MsgSendBool>();
	private static readonly MsgSendPtrRect SendPtrRect = GetMsgSend<MsgSendPtrRect>();
	private static readonly MsgSendPtrRectUIntUIntBool SendPtrRectUIntUIntBool = GetMsgSend<MsgSendPtrRectUIntUIntBool>();
	private static readonly MsgSendVoidPtrIntPtr SendVoidPtrIntPtr = GetMsgSend<MsgSendVoidPtrIntPtr>();
	private static readonly MsgSendPtrNIntPtrPtrBool SendPtrNIntPtrPtrBool = GetMsgSend<MsgSendPtrNIntPtrPtrBool>();
	private static readonly MsgSendBoolPtr SendBoolPtr = GetMsgSend<MsgSendBoolPtr>();
	private static readonly MsgSendIntPtr SendIntPtr = GetMsgSend<MsgSendIntPtr>();

	/// <summary>
	/// Retained so the string and the date outlive any autorelease pool and can be reused on every
	/// PumpEvents call.
	/// </summary>
	private static readonly nint RunLoopMode = SendPtr(CreateAutoreleasedString("kCFRunLoopDefaultMode"), RetainSelector);
	private static readonly nint DistantPast = SendPtr(SendPtr(NsDateClass, NsDateSelector), RetainSelector);

	private const string ObjC = "/usr/lib/libobjc.A.dylib";
	private const string Metal = "/System/Library/Frameworks/Metal.framework/Metal";
	private const string QuartzCore = "/System/Library/Frameworks/QuartzCore.framework/QuartzCore";
	/// <summary>
	/// Passed as the positioned: argument of addSubview:positioned:relativeTo:.
	/// </summary>
	private const nint NsWindowAbove = 1;
	private const uint MtlPixelFormatBgra8Unorm = 80;
	/// <summary>
	/// No initializer, so it stays false until the first ObjCGetClass call, regardless of field
	/// order.
	/// </summary>
	private static bool _frameworksLoaded;

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint MsgSendPtr(nint receiver, nint selector);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint MsgSendPtrPtr(nint receiver, nint selector, nint arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoid(nint receiver, nint selector);

	/// <summary>
	/// Objective-C BOOL values are passed and returned as a single byte, here and in the other
	/// bool-shaped delegates.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidBool(nint receiver, nint selector, byte arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidPtr(nint receiver, nint selector, nint arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidDouble(nint receiver, nint selector, double arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidUInt(nint receiver, nint selector, uint arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidSize(nint receiver, nint selector, CGSize arg1);

	/// <summary>
	/// Returns the CGRect struct by value; used for the bounds message.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate MacObjC.CGRect MsgSendRect(nint receiver, nint selector);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidRect(nint receiver, nint selector, CGRect arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate byte MsgSendBool(nint receiver, nint selector);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint MsgSendPtrRect(nint receiver, nint selector, CGRect arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint MsgSendPtrRectUIntUIntBool(nint receiver, nint selector, CGRect arg1, nuint arg2, nuint arg3, byte arg4);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void MsgSendVoidPtrIntPtr(nint receiver, nint selector, nint arg1, nint arg2, nint arg3);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint MsgSendPtrNIntPtrPtrBool(nint receiver, nint selector, nint arg1, nint arg2, nint arg3, byte arg4);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate byte MsgSendBoolPtr(nint receiver, nint selector, nint arg1);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate int MsgSendIntPtr(nint receiver, nint selector, nint arg1);

	/// <summary>
	/// Its signature matches the type encoding "@@:{CGPoint=dd}" that is registered for hitTest:.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate nint HitTestDelegate(nint self, nint selector, CGPoint point);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate byte AcceptsFirstResponderDelegate(nint self, nint selector);

	/// <summary>
	/// Two sequential doubles, matching the native struct layout for the message sends.
	/// </summary>
	internal readonly struct CGPoint
	{
		internal readonly double X;
		internal readonly double Y;

		public CGPoint(double x, double y)
		{
			X = x;
			Y = y;
		}
	}

	internal readonly struct CGSize
	{
		internal readonly double Width;
		internal readonly double Height;

		public CGSize(double width, double height)
		{
			Width = width;
			Height = height;
		}
	}

	/// <summary>
	/// A CGPoint followed by a CGSize, giving four doubles in x, y, width, height order.
	/// </summary>
	internal readonly struct CGRect
	{
		internal readonly CGPoint Origin;
		internal readonly CGSize Size;

		public CGRect(double x, double y, double width, double height)
		{
			Origin = new CGPoint(x, y);
			Size = new CGSize(width, height);
		}
	}

	/// <summary>
	/// Returns the shared application, creating it on first use. It sets the activation policy and
	/// calls finishLaunching only when asked and the instance exists.
	/// </summary>
	internal static nint EnsureApplication(bool finishLaunching)
	{
		nint application = SendPtr(NsApplicationClass, NsApplicationSharedSelector);
		if (finishLaunching && application != 0)
		{
			SendIntPtr(application, NsApplicationSetActivationSelector, 0);
			SendVoid(application, FinishLaunchingSelector);
		}

		return application;
	}

	/// <summary>
	/// The window is created at origin (0, 0) with the given content size, then titled, centered
	/// and brought to the front as the key window.
	/// </summary>
	internal static nint CreateWindow(string title, double width, double height)
	{
		nint window = SendPtrRectUIntUIntBool(SendPtr(NsWindowClass, AllocSelector), NsWindowInitSelector, new CGRect(0, 0, width, height), 15, 2, 0);
		if (window == 0)
		{
			throw new InvalidOperationException("NSWindow initialization failed.");
		}

		SendVoidPtr(window, NsWindowSetTitleSelector, CreateAutoreleasedString(title));
		// With released-when-closed turned off, the explicit Release in CloseWindow is the only
		// release that frees the window.
		SendVoidBool(window, NsWindowSetReleasedSelector, 0);
		SendVoid(window, NsWindowCenterSelector);
		SendVoidPtr(window, NsWindowMakeKeySelector, 0);
		return window;
	}

	internal static void CloseWindow(nint window)
	{
		if (window == 0)
		{
			return;
		}

		SendVoid(window, NsWindowCloseSelector);
		Release(window);
	}

	/// <summary>
	/// A mask of -1 matches every event type, and a distantPast deadline means no waiting. The loop
	/// therefore dispatches only events that are already queued, then returns how many it sent.
	/// </summary>
	internal static int PumpEvents(nint application)
	{
		int count = 0;
		while (true)
		{
			nint eventValue = SendPtrNIntPtrPtrBool(application, NextEventSelector, -1, DistantPast, RunLoopMode, 1);
			if (eventValue == 0)
			{
				break;
			}

			SendVoidPtr(application, SendEventSelector, eventValue);
			count++;
		}

		return count;
	}

	internal static void Activate(nint application)
	{
		if (application != 0)
		{
			SendVoidBool(application, NsApplicationActivateSelector, 1);
		}
	}

	/// <summary>
	/// The respondsToSelector: check lets one entry point accept either a window or a view.
	/// </summary>
	internal static nint ResolveContentView(nint windowOrView)
	{
		if (RespondsTo(windowOrView, ContentViewSelector))
		{
			return SendPtr(windowOrView, ContentViewSelector);
		}

		return windowOrView;
	}

	internal static nint CreateSystemDefaultDevice()
	{
		nint device = MTLCreateSystemDefaultDevice();
		if (device == 0)
		{
			throw new InvalidOperationException("MTLCreateSystemDefaultDevice returned no device.");
		}

		return device;
	}

	/// <summary>
	/// The class method layer returns an object the caller does not own, so it is retained here and
	/// balanced by the Release in MacMetalSurface.Dispose. The layer is then bound to the device,
	/// given the BGRA8 pixel format, marked opaque and set framebufferOnly = NO.
	/// </summary>
	internal static nint CreateMetalLayer(nint device)
	{
		if (CaMetalLayerClass == 0)
		{
			throw new InvalidOperationException("CAMetalLayer is unavailable.");
		}

		nint layer = SendPtr(CaMetalLayerClass, LayerSelector);
		if (layer == 0)
		{
			throw new InvalidOperationException("CAMetalLayer allocation failed.");
		}

		SendPtr(layer, RetainSelector);
		SendVoidPtr(layer, SetDeviceSelector, device);
		SendVoidUInt(layer, SetPixelFormatSelector, MtlPixelFormatBgra8Unorm);
		SendVoidBool(layer, SetOpaqueSelector, 1);
		SendVoidBool(layer, SetFramebufferOnlySelector, 0);
		return layer;
	}

	/// <summary>
	/// Uses the custom subclass when it was registered and falls back to plain NSView otherwise.
	/// alloc/init yields an owned 1x1 view that later gets its real frame from SetBounds.
	/// </summary>
	internal static nint CreateMetalView(nint layer)
	{
		nint viewClass = MetalHostViewClass != 0 ? MetalHostViewClass : NsViewClass;
		nint view = SendPtrRect(SendPtr(viewClass, AllocSelector), NsViewInitSelector, new CGRect(0, 0, 1, 1));
		if (view == 0)
		{
			throw new InvalidOperationException("NSView initialization failed.");
		}

		// setWantsLayer: precedes setLayer:, so the view becomes layer-backed and then hosts the
		// Metal layer.
		SendVoidBool(view, SetWantsLayerSelector, 1);
		SendVoidPtr(view, SetLayerSelector, layer);
		return view;
	}

	internal static void SetFrame(nint view, double x, double y, double width, double height)
	{
		SendVoidRect(view, SetFrameSelector, new CGRect(x, y, width, height));
	}

	internal static double GetBoundsHeight(nint view)
	{
		return SendRect(view, BoundsSelector).Size.Height;
	}

	internal static bool GetIsFlipped(nint view)
	{
		return SendBool(view, IsFlippedSelector) != 0;
	}

	/// <summary>
	/// The contents scale and drawable size go together; 800x600 points at scale 2 gives a
	/// 1600x1200 pixel drawable.
	/// </summary>
	internal static void SetDrawable(nint layer, double width, double height, double scale)
	{
		SendVoidDouble(layer, SetContentsScaleSelector, scale);
		SendVoidSize(layer, SetDrawableSizeSelector, new CGSize(width * scale, height * scale));
	}

	internal static void AddSubview(nint contentView, nint view)
	{
		SendVoidPtrIntPtr(contentView, AddSubviewSelector, view, NsWindowAbove, 0);
	}

	internal static void RemoveFromSuperview(nint view)
	{
		SendVoid(view, RemoveFromSuperviewSelector);
	}

	internal static void SetHidden(nint view, bool hidden)
	{
		SendVoidBool(view, SetHiddenSelector, (byte)(hidden ? 1 : 0));
	}

	/// <summary>
	/// Zero handles are ignored, so callers can release fields that were never set.
	/// </summary>
	internal static void Release(nint obj)
	{
		if (obj != 0)
		{
			SendVoid(obj, ReleaseSelector);
		}
	}

	/// <summary>
	/// The string is marshalled to a temporary native buffer, which is freed once
	/// stringWithUTF8String: returns.
	/// </summary>
	private static nint CreateAutoreleasedString(string value)
	{
		nint utf8 = Marshal.StringToHGlobalAnsi(value);
		try
		{
			return SendPtrPtr(NsStringClass, NsStringSelector, utf8);
		}
		finally
		{
			Marshal.FreeHGlobal(utf8);
		}
	}

	/// <summary>
	/// A zero handle answers false without sending anything.
	/// </summary>
	private static bool RespondsTo(nint obj, nint selector)
	{
		return obj != 0 && SendBoolPtr(obj, RespondsToSelectorSelector, selector) != 0;
	}

	/// <summary>
	/// Registers an NSView subclass whose hitTest: returns nil, so mouse events pass to views
	/// underneath, and whose acceptsFirstResponder returns NO, so it never takes keyboard focus. If
	/// allocation fails, for example when the class name is already registered, the existing class
	/// of that name is looked up instead.
	/// </summary>
	private static nint CreateMetalHostViewClass()
	{
		if (NsViewClass == 0)
		{
			return 0;
		}

		nint cls = ObjCAllocateClassPair(NsViewClass, "BraraTecMetalHostView", 0);
		if (cls == 0)
		{
			return ObjCGetClass("BraraTecMetalHostView");
		}

		ClassAddMethod(
			cls,
			HitTestSelector,
			Marshal.GetFunctionPointerForDelegate(HitTestCallback),
			"@@:{CGPoint=dd}");
		ClassAddMethod(
			cls,
			Sel("acceptsFirstResponder"),
			Marshal.GetFunctionPointerForDelegate(AcceptsFirstResponderCallback),
			"c@:");
		// Methods must be added before registration, so this comes last.
		ObjCRegisterClassPair(cls);
		return cls;
	}

	private static nint HitTest(nint self, nint selector, CGPoint point)
	{
		return 0;
	}

	private static byte AcceptsFirstResponder(nint self, nint selector)
	{
		return 0;
	}

	/// <summary>
	/// Wraps the shared objc_msgSend address in the delegate type T, which gives the call its
	/// argument and return layout.
	/// </summary>
	private static T GetMsgSend<T>() where T : Delegate
	{
		return Marshal.GetDelegateForFunctionPointer<T>(MsgSendAddress);
	}

	private static nint LoadMsgSendAddress()
	{
		nint library = NativeLibrary.Load(ObjC);
		return NativeLibrary.GetExport(library, "objc_msgSend");
	}

	/// <summary>
	/// The load result is ignored; a failed load shows up as a zero class handle.
	/// </summary>
	private static nint LoadQuartzCoreClass(string name)
	{
		NativeLibrary.TryLoad(QuartzCore, out _);
		return ObjCGetClass(name);
	}

	/// <summary>
	/// Returns the library handle, or 0 when TryLoad fails.
	/// </summary>
	private static nint LoadFramework(string name)
	{
		NativeLibrary.TryLoad($"/System/Library/Frameworks/{name}.framework/{name}", out nint library);
		return library;
	}

	/// <summary>
	/// The guard flag is set before loading, so the frameworks are loaded at most once per process.
	/// </summary>
	private static nint ObjCGetClass(string name)
	{
		if (!_frameworksLoaded)
		{
			_frameworksLoaded = true;
			LoadFramework("AppKit");
			LoadFramework("Foundation");
		}

		return ObjCGetClassNative(name);
	}
}

/// <summary>
/// A standalone window whose whole content area is one Metal surface, driven by explicit
/// PumpMessages calls.
/// </summary>
internal sealed class MacProbeWindow : IProbeWindow
{
	private nint _application;
	private nint _window;
	private MacMetalSurface? _surface;

	internal MacProbeWindow(int width, int height)
	{
		if (!OperatingSystem.IsMacOS())
		{
			throw new PlatformNotSupportedException("The macOS probe window is macOS-only.");
		}

		try
		{
			_application = MacObjC.EnsureApplication(finishLaunching: true);
			_window = MacObjC.CreateWindow("5DO Vulkan Window Probe", width, height);
			// The surface fills the content area at scale 1 and is made visible immediately, since
			// MacMetalSurface starts hidden.
			_surface = new MacMetalSurface(_window, 0, 0, width, height, 1);
			_surface.SetVisible(true);
			MacObjC.Activate(_application);
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	/// <summary>
	/// Throws once Dispose has cleared the surface or if construction never created one.
	/// </summary>
	public VulkanSurface Surface => _surface?.Surface ?? throw new ObjectDisposedException(nameof(MacProbeWindow));

	/// <summary>
	/// A zero application handle makes this a no-op, which happens after Dispose.
	/// </summary>
	public void PumpMessages()
	{
		if (_application == 0)
		{
			return;
		}

		MacObjC.PumpEvents(_application);
	}

	/// <summary>
	/// The surface goes first, because its view is a subview of the window's content view. The
	/// shared application is only forgotten, never released.
	/// </summary>
	public void Dispose()
	{
		_surface?.Dispose();
		_surface = null;
		if (_window != 0)
		{
			MacObjC.CloseWindow(_window);
			_window = 0;
		}

		_application = 0;
	}
}
