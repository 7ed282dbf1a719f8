using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using BraraTec.Host;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Only this class can set it.
    /// </summary>
    internal bool CoversChanged { get; private set; }

    // Selectable video backends for this OS (RendererOption is declared in SettingsWindow.OptionRecords.axaml.cs).
    /// <summary>
    /// The Windows list adds Direct3D11 second, after OpenGL; every other OS gets the same list
    /// without it, so indices differ between platforms.
    /// </summary>
    private static RendererOption[] CreateRendererOptions()
        => OperatingSystem.IsWindows()
            ? new[]
            {
                new RendererOption(VideoRendererKind.OpenGl, "OpenGL (recommended)"),
                new RendererOption(VideoRendererKind.Direct3D11, "DirectX 11 (Windows)"),
                new RendererOption(VideoRendererKind.Vulkan, "Vulkan"),
                new RendererOption(VideoRendererKind.Software, "Software (CPU)"),
            }
            : new[]
            {
                new RendererOption(VideoRendererKind.OpenGl, "OpenGL (recommended)"),
                new RendererOption(VideoRendererKind.Vulkan, "Vulkan"),
                new RendererOption(VideoRendererKind.Software, "Software (CPU)"),
            };

    // "System" first, then each available language with its display name and locale
    // (LanguageOption is declared in SettingsWindow.OptionRecords.axaml.cs).

    private static LanguageOption[] CreateLanguageOptions()
    {
        List<LanguageOption> options = new()
        {
            new LanguageOption("system", "System default (" + BraraTec.Localization.Localizer.ResolveSystemLocale() + ")"),
        };
        // Catalogs follow the "system" entry in the order Localizer.Available yields them.
        foreach (BraraTec.Localization.LocalizationCatalog catalog in BraraTec.Localization.Localizer.Available)
        {
            options.Add(new LanguageOption(catalog.Locale, catalog.DisplayName + " (" + catalog.Locale + ")"));
        }

        return options.ToArray();
    }

    /// <summary>
    /// The parameterless constructor opens with the stored user settings; both other arguments are
    /// passed as null.
    /// </summary>
    public SettingsWindow() : this(AppSettingsStore.Load(null), null, null) { }
}
