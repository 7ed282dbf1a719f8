/*
 * Sets up the Vulkan side of the renderer: it creates an instance, an optional window surface and
 * a logical device with a single queue, then records the device name, timestamp period,
 * capabilities and output format. CreateDevice must run before CreateSwapchainResources. The
 * swapchain code reads the surface, physical device, logical device and swapchain loader that
 * CreateDevice stores in the partial class's fields. The small query helpers (queue families,
 * present support, device extensions) call the standard two-step Vulkan enumeration: ask for a
 * count, then fill a buffer of that size. Without a window handle only the device path runs, and
 * the swapchain method returns at once.
 */
using BraraTec.Video;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace BraraTec.Video.Vulkan;

/// <summary>Instance, device and swapchain creation for <see cref="VulkanOffscreenRenderer"/>.</summary>
public sealed unsafe partial class VulkanOffscreenRenderer
{
    /// <summary>
    /// Creates the instance, the window surface when a handle was given, and a logical device with
    /// one graphics queue (that can also present to the surface). Sets the device name, timestamp
    /// period, capabilities and output format that the rest of Initialize relies on.
    /// </summary>
    private void CreateDevice()
    {
        // An already assigned API object is reused, so a repeated call does not load a second one.
        _vk ??= CreateVkApi();
        var extensions = GetInstanceExtensions();
        // Vulkan reads these UTF-8 strings only during vkCreateInstance, so the finally block
        // below can free them on every way out of the try.
        var appName = (byte*)SilkMarshal.StringToPtr("BraraTec", NativeStringEncoding.UTF8);
        var extensionNames = (byte**)SilkMarshal.StringArrayToPtr(extensions, NativeStringEncoding.UTF8);
        try
        {
            var app = new ApplicationInfo
            {
                SType = StructureType.ApplicationInfo,
                PApplicationName = appName,
                PEngineName = appName,
                ApiVersion = Vk.Version11,
            };
            var instanceInfo = new InstanceCreateInfo
            {
                SType = StructureType.InstanceCreateInfo,
                PApplicationInfo = &app,
                EnabledExtensionCount = (uint)extensions.Length,
                PpEnabledExtensionNames = extensionNames,
                // MoltenVK is a portability implementation; without this flag the loader hides it.
                Flags = OperatingSystem.IsMacOS() ? InstanceCreateFlags.EnumeratePortabilityBitKhr : 0,
            };
            // The create info points at the stack locals app and the name arrays, so they must
            // stay alive until this call returns.
            Check(_vk.CreateInstance(in instanceInfo, null, out _instance), "vkCreateInstance");
        }
        finally
        {
            SilkMarshal.Free((nint)appName);
            SilkMarshal.Free((nint)extensionNames);
        }

        // This has to follow instance creation and come before device selection, because
        // CanPresent, which FindQueueFamily calls, queries _surface.
        CreateSurface();

        uint count = 0;
        // The first call only fills count; a count of zero throws before the stackalloc below
        // would get an empty buffer.
        Check(_vk.EnumeratePhysicalDevices(_instance, &count, null), "vkEnumeratePhysicalDevices");
        if (count == 0)
        {
            throw new NotSupportedException("No Vulkan device is available.");
        }
        var devices = stackalloc PhysicalDevice[(int)count];
        Check(_vk.EnumeratePhysicalDevices(_instance, &count, devices), "vkEnumeratePhysicalDevices");
        // A window handle switches to a selector that is given the same device list; either way
        // the result becomes the device that every later query uses.
        _physicalDevice = _windowHandle != 0
            ? SelectSurfacePhysicalDevice(_vk, devices, count)
            : SelectPhysicalDevice(_vk, devices, count);

        // Present support is demanded only when there is a window, so offscreen use can take any
        // family with graphics support.
        var queueFamily = FindQueueFamily(_vk, _physicalDevice, _windowHandle != 0);
        if (queueFamily < 0)
        {
            throw new NotSupportedException(_windowHandle != 0
                ? "The Vulkan device has no graphics queue that can present to the window."
                : "The Vulkan device has no graphics queue.");
        }
        _queueFamily = (uint)queueFamily;

        var properties = _vk.GetPhysicalDeviceProperties(_physicalDevice);
        // DeviceName is a fixed native buffer; a null conversion falls back to "Vulkan".
        _deviceName = SilkMarshal.PtrToString((nint)properties.DeviceName) ?? "Vulkan";
        // Timestamps count only when the chosen queue family writes them.
        _timestampPeriod = QueueFamilyProperties(_vk, _physicalDevice)[queueFamily].TimestampValidBits > 0
            ? properties.Limits.TimestampPeriod
            : 0f;
        // ApiVersion packs the major version in bits 22–28 and the minor in bits 12–21; for
        // example (1 << 22) | (3 << 12) | 250 decodes to major 1, minor 3, with the patch bits
        // ignored.
        _capabilities = new RendererCapabilities(
            Name,
            (int)((properties.ApiVersion >> 22) & 0x7F),
            (int)((properties.ApiVersion >> 12) & 0x3FF),
            (int)properties.Limits.MaxImageDimension2D,
            SupportsIntegerTextures: true,
            SupportsVsync: _windowHandle != 0,
            Api: RendererApi.Vulkan);

        // All three source formats are checked before SelectOutputFormat runs.
        EnsureSourceFormat(Format.R16Uint);
        EnsureSourceFormat(Format.R8G8B8A8Unorm);
        EnsureSourceFormat(Format.R32G32Uint);
        _outputFormat = SelectOutputFormat();
        // The flag is set only when the chosen output format is exactly R8G8B8A8Unorm.
        _swizzleReadback = _outputFormat == Format.R8G8B8A8Unorm;

        var deviceExtensions = GetDeviceExtensions();
        var deviceExtensionNames = (byte**)SilkMarshal.StringArrayToPtr(deviceExtensions, NativeStringEncoding.UTF8);
        try
        {
            // Priority 1.0 is the top of Vulkan's 0–1 range; its address is taken, so it must
            // outlive the vkCreateDevice call.
            var priority = 1f;
            var queueInfo = new DeviceQueueCreateInfo
            {
                SType = StructureType.DeviceQueueCreateInfo,
                QueueFamilyIndex = _queueFamily,
                QueueCount = 1,
                PQueuePriorities = &priority,
            };
            // A zero-initialised struct enables no optional device features.
            var features = new PhysicalDeviceFeatures();
            var deviceInfo = new DeviceCreateInfo
            {
                SType = StructureType.DeviceCreateInfo,
                QueueCreateInfoCount = 1,
                PQueueCreateInfos = &queueInfo,
                EnabledExtensionCount = (uint)deviceExtensions.Length,
                PpEnabledExtensionNames = deviceExtensionNames,
                PEnabledFeatures = &features,
            };
            Check(_vk.CreateDevice(_physicalDevice, in deviceInfo, null, out _device), "vkCreateDevice");
        }
        finally
        {
            SilkMarshal.Free((nint)deviceExtensionNames);
        }
        // Index 0 is the only queue, because QueueCount is 1 above.
        _vk.GetDeviceQueue(_device, _queueFamily, 0, out _queue);

        if (_windowHandle != 0)
        {
            // The swapchain loader is fetched only for a window; offscreen, _khrSwapchain is left
            // as is, and CreateSwapchainResources returns early when it is null.
            if (!_vk.TryGetDeviceExtension(_instance, _device, out KhrSwapchain swapchain))
            {
                throw new NotSupportedException("VK_KHR_swapchain is unavailable.");
            }
            _khrSwapchain = swapchain;
        }
    }

    /// <summary>
    /// Returns an array indexed by queue family index; CreateDevice reads its TimestampValidBits
    /// entry with that same index.
    /// </summary>
    private static QueueFamilyProperties[] QueueFamilyProperties(Vk vk, PhysicalDevice device)
    {
        uint count = 0;
        vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, null);
        var families = new QueueFamilyProperties[count];
        // The managed array is pinned so that Vulkan can write the properties straight into it.
        fixed (QueueFamilyProperties* pointer = families)
        {
            vk.GetPhysicalDeviceQueueFamilyProperties(device, &count, pointer);
        }
        return families;
    }

    /// <summary>
    /// First queue family with graphics support, and with present support for the surface when
    /// <paramref name="present"/> is set; -1 when there is none.
    /// </summary>
    private int FindQueueFamily(Vk vk, PhysicalDevice device, bool present)
    {
        // The families are scanned in index order, so the lowest qualifying index wins; the index
        // is cast to uint by the caller only after the -1 check.
        var families = QueueFamilyProperties(vk, device);
        for (var i = 0; i < families.Length; i++)
        {
            if ((families[i].QueueFlags & QueueFlags.GraphicsBit) == 0)
            {
                continue;
            }
            if (present && !CanPresent(device, (uint)i))
            {
                continue;
            }
            return i;
        }
        return -1;
    }

    private bool CanPresent(PhysicalDevice device, uint queueFamily)
    {
        // With no surface loader or a null surface every family counts as unable to present, so a
        // present search then yields -1.
        if (_khrSurface == null || _surface.Handle == 0)
        {
            return false;
        }
        // A failed query is treated the same as no support rather than throwing.
        return _khrSurface.GetPhysicalDeviceSurfaceSupport(device, queueFamily, _surface, out var supported) == Result.Success
            && supported;
    }

    private static bool HasGraphicsQueue(Vk vk, PhysicalDevice device)
    {
        // True as soon as any family has the graphics bit; present support is not checked here.
        foreach (var family in QueueFamilyProperties(vk, device))
        {
            if ((family.QueueFlags & QueueFlags.GraphicsBit) != 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same rule as FindQueueFamily with present required, reduced to a yes/no answer.
    /// </summary>
    private bool HasSurfaceQueue(Vk vk, PhysicalDevice device) => FindQueueFamily(vk, device, present: true) >= 0;

    /// <summary>Whether the selected physical device offers the named device extension.</summary>
    private bool SupportsDeviceExtension(string name)
    {
        uint count = 0;
        // This reads _physicalDevice, so it gives a meaningful answer only after CreateDevice has
        // chosen a device; a failed query or zero extensions returns false.
        if (_vk!.EnumerateDeviceExtensionProperties(_physicalDevice, (byte*)null, &count, null) != Result.Success || count == 0)
        {
            return false;
        }
        var extensions = new ExtensionProperties[count];
        fixed (ExtensionProperties* pointer = extensions)
        {
            if (_vk.EnumerateDeviceExtensionProperties(_physicalDevice, (byte*)null, &count, pointer) != Result.Success)
            {
                return false;
            }
            for (var i = 0; i < count; i++)
            {
                // The names are compared with ordinal string equality, so the match is exact and
                // case-sensitive.
                if (SilkMarshal.PtrToString((nint)pointer[i].ExtensionName) == name)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the swapchain that PresentSwapchain blits the output into. Does nothing without a
    /// window surface, or while the surface has a zero extent (a minimised window); the renderer
    /// then stays offscreen until the next rebuild.
    /// </summary>
    private void CreateSwapchainResources()
    {
        if (_windowHandle == 0 || _surface.Handle == 0 || _khrSurface == null || _khrSwapchain == null || _vk == null)
        {
            return;
        }
        Check(_khrSurface.GetPhysicalDeviceSurfaceCapabilities(_physicalDevice, _surface, out var capabilities), "vkGetPhysicalDeviceSurfaceCapabilitiesKHR");
        // The output is blitted into swapchain images, so a surface without transfer-destination
        // usage cannot be used at all.
        if ((capabilities.SupportedUsageFlags & ImageUsageFlags.TransferDstBit) == 0)
        {
            throw new NotSupportedException("The Vulkan surface does not accept transfer writes, which the output blit needs.");
        }

        uint formatCount = 0;
        Check(_khrSurface.GetPhysicalDeviceSurfaceFormats(_physicalDevice, _surface, &formatCount, null), "vkGetPhysicalDeviceSurfaceFormatsKHR");
        if (formatCount == 0)
        {
            throw new NotSupportedException("The Vulkan surface reports no formats.");
        }
        var formats = stackalloc SurfaceFormatKHR[(int)formatCount];
        Check(_khrSurface.GetPhysicalDeviceSurfaceFormats(_physicalDevice, _surface, &formatCount, formats), "vkGetPhysicalDeviceSurfaceFormatsKHR");
        // The output image is UNORM, so a UNORM swapchain keeps the blit a plain copy; the first
        // reported format is the fallback.
        var surfaceFormat = formats[0];
        for (var i = 0; i < formatCount; i++)
        {
            if (formats[i].Format is Format.B8G8R8A8Unorm or Format.R8G8B8A8Unorm)
            {
                surfaceFormat = formats[i];
                break;
            }
        }

        uint modeCount = 0;
        Check(_khrSurface.GetPhysicalDeviceSurfacePresentModes(_physicalDevice, _surface, &modeCount, null), "vkGetPhysicalDeviceSurfacePresentModesKHR");
        // The buffer holds at least one entry even when modeCount is 0; the loop below then checks
        // nothing and FIFO stays.
        var modes = stackalloc PresentModeKHR[(int)Math.Max(1u, modeCount)];
        Check(_khrSurface.GetPhysicalDeviceSurfacePresentModes(_physicalDevice, _surface, &modeCount, modes), "vkGetPhysicalDeviceSurfacePresentModesKHR");
        // FIFO is always available and is the vsync mode; without vsync, immediate is taken when
        // offered.
        var presentMode = PresentModeKHR.FifoKhr;
        if (!_swapchainVsync)
        {
            for (var i = 0; i < modeCount; i++)
            {
                if (modes[i] == PresentModeKHR.ImmediateKhr)
                {
                    presentMode = PresentModeKHR.ImmediateKhr;
                    break;
                }
            }
        }

        // A current extent of 0xFFFFFFFF means the window takes whatever size the swapchain has.
        Extent2D extent;
        if (capabilities.CurrentExtent.Width != uint.MaxValue)
        {
            extent = capabilities.CurrentExtent;
        }
        else
        {
            // An explicit swapchain size takes precedence over the output size; for example with
            // _swapchainWidth 0, _outputWidth 1920 and a maximum width of 4096, the width becomes
            // 1920.
            var width = _swapchainWidth > 0 ? _swapchainWidth : _outputWidth;
            var height = _swapchainHeight > 0 ? _swapchainHeight : _outputHeight;
            extent = new Extent2D(
                Math.Clamp((uint)width, capabilities.MinImageExtent.Width, capabilities.MaxImageExtent.Width),
                Math.Clamp((uint)height, capabilities.MinImageExtent.Height, capabilities.MaxImageExtent.Height));
        }
        // No swapchain, views or semaphores are made here, and _swapchainValid is not set, so
        // later presents have nothing to use until the next rebuild.
        if (extent.Width == 0 || extent.Height == 0)
        {
            return;
        }

        // One image beyond the minimum: a minimum of 2 asks for 3, while a maximum of 2 caps it
        // back to 2; a maximum of 0 means Vulkan sets no upper limit.
        var imageCount = capabilities.MinImageCount + 1;
        if (capabilities.MaxImageCount > 0 && imageCount > capabilities.MaxImageCount)
        {
            imageCount = capabilities.MaxImageCount;
        }
        // Opaque compositing is preferred; otherwise the choice is left to the platform through
        // the inherit bit.
        var compositeAlpha = (capabilities.SupportedCompositeAlpha & CompositeAlphaFlagsKHR.OpaqueBitKhr) != 0
            ? CompositeAlphaFlagsKHR.OpaqueBitKhr
            : CompositeAlphaFlagsKHR.InheritBitKhr;
        // Exclusive sharing works because one queue family both draws and presents; Clipped lets
        // the driver skip pixels hidden by other windows.
        var createInfo = new SwapchainCreateInfoKHR
        {
            SType = StructureType.SwapchainCreateInfoKhr,
            Surface = _surface,
            MinImageCount = imageCount,
            ImageFormat = surfaceFormat.Format,
            ImageColorSpace = surfaceFormat.ColorSpace,
            ImageExtent = extent,
            ImageArrayLayers = 1,
            ImageUsage = ImageUsageFlags.TransferDstBit | ImageUsageFlags.ColorAttachmentBit,
            ImageSharingMode = SharingMode.Exclusive,
            PreTransform = capabilities.CurrentTransform,
            CompositeAlpha = compositeAlpha,
            PresentMode = presentMode,
            Clipped = true,
        };
        Check(_khrSwapchain.CreateSwapchain(_device, in createInfo, null, out _swapchain), "vkCreateSwapchainKHR");

        uint imageTotal = 0;
        // The driver may create more images than MinImageCount, so the real count is queried and
        // used to size both arrays.
        Check(_khrSwapchain.GetSwapchainImages(_device, _swapchain, &imageTotal, null), "vkGetSwapchainImagesKHR");
        var images = new Image[imageTotal];
        fixed (Image* pointer = images)
        {
            Check(_khrSwapchain.GetSwapchainImages(_device, _swapchain, &imageTotal, pointer), "vkGetSwapchainImagesKHR");
        }
        _swapchainImages = images;
        _swapchainImageViews = new ImageView[imageTotal];
        // Each swapchain image gets one 2D colour view in the surface format, covering a single
        // mip level and a single layer.
        for (var i = 0; i < imageTotal; i++)
        {
            var viewInfo = new ImageViewCreateInfo
            {
                SType = StructureType.ImageViewCreateInfo,
                Image = images[i],
                ViewType = ImageViewType.Type2D,
                Format = surfaceFormat.Format,
                SubresourceRange = new ImageSubresourceRange { AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0, LayerCount = 1 },
            };
            Check(_vk.CreateImageView(_device, in viewInfo, null, out _swapchainImageViews[i]), "vkCreateImageView(swapchain)");
        }

        var semaphoreInfo = new SemaphoreCreateInfo { SType = StructureType.SemaphoreCreateInfo };
        // Both semaphores are created once per swapchain build, after every image view exists.
        Check(_vk.CreateSemaphore(_device, in semaphoreInfo, null, out _imageAvailableSemaphore), "vkCreateSemaphore");
        Check(_vk.CreateSemaphore(_device, in semaphoreInfo, null, out _renderFinishedSemaphore), "vkCreateSemaphore");
        _swapchainFormat = surfaceFormat.Format;
        // The extent actually used is stored back, so a later rebuild requests this size again
        // when the surface leaves the size open.
        _swapchainWidth = (int)extent.Width;
        _swapchainHeight = (int)extent.Height;
        _swapchainFifo = presentMode == PresentModeKHR.FifoKhr;
        // Set last, so the swapchain counts as usable only when every step above has returned.
        _swapchainValid = true;
    }
}
