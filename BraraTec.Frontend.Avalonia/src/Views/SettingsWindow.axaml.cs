/*
 * Keeps a settings window's state: a string id, an AppSettings reference, a string list and three
 * boolean flags.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BraraTec.Host;
using BraraTec.Input;
using BraraTec.Localization;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class SettingsWindow : Window
{
    private bool _coverBusy;
    private bool _coverCacheClearPending;

    private readonly string _gameId;
    private readonly AppSettings _settings;
    /// <summary>
    /// Readonly and created empty here, so it is never null.
    /// </summary>
    private readonly List<string> _libraryFolders = new();
    /// <summary>
    /// Starts true when the window is created.
    /// </summary>
    private bool _initializing = true;
}
