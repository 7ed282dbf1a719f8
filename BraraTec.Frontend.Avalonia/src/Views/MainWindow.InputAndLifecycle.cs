/*
 * Runs the window's display pacing, NVRAM persistence, shutdown order, pointer and keyboard input,
 * hotkeys, and the netplay menu entry points. Pointer events record button flags, and
 * UpdatePointerState maps the host position through the computed viewport into source coordinates
 * and writes it to each routed port's device. Key events are resolved through HotkeyRouter and
 * either run a hotkey action or reach the emulated keyboard. The compositor-driven display loop
 * stops when StopDisplayRefresh bumps a shared generation counter. Shutdown runs at most once, and
 * Dispose wraps it so failures are logged rather than thrown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Threading.Channels;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Machine;
using BraraTec.Host.Netplay;
using BraraTec.Video;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia;

namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>
/// Desktop shell around the BraraTec machine.
/// </summary>
public partial class MainWindow : Window, IDisposable
{
  private void SetFrameInterpolationState(BraraTec.Host.AppSettings effective, int rate)
  {
    // Interpolation needs a display rate above 60 Hz and a setting that resolves to on; at 60 Hz
    // or below it stays off whatever the setting says.
    bool active = rate > 60 && effective.ResolveFrameInterpolation();
    // Comparing against the previous state makes the Information messages appear only when the
    // state changes, not on every call.
    if (active != _frameInterpolationWasActive)
    {
      if (active)
      {
        _logger.ForCategory(LogCategory.Video).Information(
   "Frame interpolation enabled: blending the last two completed frames at {Rate} Hz. Emulation, audio, and frame hashes stay at the native rate; the visible output lags the newest field by up to one field.",
   rate);
      }
      else
      {
        _logger.ForCategory(LogCategory.Video).Information(
   "Frame interpolation disabled; presenting the latest completed frame.");
      }

      _frameInterpolationWasActive = active;
    }
    else if (!active && effective.FrameInterpolation)
    {
      // This branch runs whenever the state is unchanged, so with the setting on and the
      // conditions unmet the debug message repeats on each call.
      _logger.ForCategory(LogCategory.Video).Debug(
   "Frame interpolation was requested but needs a fixed display rate above 60 Hz and VRR off.");
    }

    // The live flag is assigned on every call, while _frameInterpolationWasActive only tracks the
    // last logged state.
    _frameInterpolationActive = active;
  }

  /// <summary>
  /// Demand-driven display loop. Each request waits for the next compositor frame and presents
  /// the latest completed emulator frame.
  /// </summary>
  private void RequestDisplayFrame(int generation)
  {
    // StopDisplayRefresh increments _displayFrameGeneration, so a callback queued by an earlier
    // loop sees a stale generation and ends here instead of re-arming. For example, a loop started
    // at generation 3 stops once a stop moves the counter to 4.
    if (!_displayFrameLoop || generation != _displayFrameGeneration) return;
    PresentLatestFrame();
    // The loop re-arms itself once per compositor frame; if the control has no TopLevel, the chain
    // ends after this present.
    TopLevel.GetTopLevel(this)?.RequestAnimationFrame(_ =>
    {
      RequestDisplayFrame(generation);
    });
  }

  private void PresentLatestFrame()
  {
    if (!_running) return;

    // Take a redraw only when the chosen surface is both active and eligible.
    if (_direct3DPresenter)
    {
      Direct3DVideo.RequestRedraw();
      return;
    }

    if (_vulkanPresenter)
    {
      VulkanVideo.RequestRedraw();
      return;
    }

    if (Video.IsVisible) Video.RequestRedraw();
  }

  private void StopDisplayRefresh()
  {
    _displayTimer?.Stop();
    _displayTimer = null;
    _displayFrameLoop = false;
    // Bumping the generation ends any pending RequestDisplayFrame callback from the old loop.
    _displayFrameGeneration++;
  }

  private NvramStore CreateNvramStore(string? gameId)
  {
    // Any ArgumentException from the per-game path falls back to a shared nvram.ram in the
    // resolved NVRAM directory.
    try { return _settings.CreateEffectiveForGame(gameId).CreateNvramStore(gameId); }
    catch (ArgumentException ex)
    {
      _logger.ForCategory(LogCategory.Machine).Debug(ex, "Per-game NVRAM store requested without a game ID; using the shared image.");
      return new NvramStore(Path.Combine(_settings.ResolveNvramDirectory(), "nvram.ram"));
    }
  }

  private void FlushNvram()
  {
    if (_machine is not null) PersistNvram(_machine);
  }

  private void PersistNvram(BraraTecMachine machine)
  {
    // The snapshot is taken into a fresh buffer of the fixed NVRAM size, marked changed, and
    // flushed at once.
    var nvram = new byte[EmulatorConstants.NvramSize];
    machine.CopyNvram(nvram);
    _nvramStore.MarkChanged(nvram);
    _nvramStore.Flush();
  }

  private void ReplaceNvramStore(string? gameId)
  {
    var previous = _nvramStore;
    // The new store is created before the old one is disposed, so _nvramStore never points at a
    // disposed store. A null game ID is recorded as an empty string along with the settings the
    // store was built from.
    _nvramStore = CreateNvramStore(gameId);
    _nvramGameId = gameId ?? string.Empty;
    _nvramMode = _settings.NvramStorageMode;
    _nvramVersion = _settings.NvramVersion;
    _nvramDirectory = _settings.NvramDirectory;
    previous.Dispose();
  }

  private void Shutdown()
  {
    // Shutdown can be reached more than once, for example through Dispose; the flag makes later
    // calls do nothing.
    if (_shuttingDown) return;
    _shuttingDown = true;
    _displaySleep.Release();
    StopDisplayRefresh();
    StopOpenGlRecoveryWatchdog();
    _libraryScanCts?.Cancel();
    CancelLibraryPageQueue();
    _playtime.Stop();
    // Input recording and the movie are stopped with save: true, so their data is written rather
    // than dropped.
    StopInputRecording(save: true);
    _logTimer.Stop();
    _movieTimer?.Stop();
    _movieTimer = null;
    StopAudioRecording();
    StopGifRecording();
    StopMp4Recording();
    StopMovie(save: true);
    _coverCts?.Cancel();
    _coverCts?.Dispose();
    _coverCts = null;
    _coverService.Dispose();
    // The auto-save is written while the runner and machine still exist; it has to stay ahead of
    // the runner disposal below.
    WriteAutoSave("exit");
    // Netplay peers get a normal bye before the runner is disposed, and the session itself is
    // disposed only after the runner.
    _netplay?.Session.RequestStop(NetplayByeReason.Normal);
    _runner?.Dispose();
    _netplay?.Session.Dispose();
    _netplay = null;
    _netplayListener?.Dispose();
    _netplayListener = null;
    _runner = null;
    _achievements?.Dispose();
    _achievements = null;
    // NVRAM is flushed after the runner is gone but before _nvramStore is disposed further down.
    FlushNvram();
    AppSettingsStore.Save(_settings);
    // Audio statistics are read here because _audio is disposed later in this method.
    if (_audio is not null)
      _logger.ForCategory(LogCategory.Audio).Information(
     "OpenAL statistics: pushed {Pushed}, dropped {Dropped}, underruns {Underruns}, buffered {Buffered} frames, queued {Queued} frames, OpenAL errors {Errors} ({LastError}), tap {Tap} ({TapError}).",
     _audio.SamplesPushed, _audio.SamplesDropped, _audio.UnderrunBuffers, _audio.BufferedFrames, _audio.QueuedFrames, _audio.AlErrors, _audio.LastAlError ?? "none", _audio.TapEnabled ? _audio.TapPath : "off", _audio.TapError ?? "none");
    _disc?.Dispose();
    _cpuTimer?.Stop(); _cpuTimer = null;
    _cpuVideo?.Dispose(); _cpuVideo = null;
    VulkanVideo.Dispose();
    Direct3DVideo.Dispose();
    _nvramStore.Dispose();
    _audio?.Dispose();
    _gamepad?.Dispose();
    _libraryScanCts?.Dispose(); _libraryScanCts = null;
    ClearLibraryItems();
    _logger.ForCategory(LogCategory.Host).Information("Desktop shell shut down.");
  }

  // --- Input & shortcuts --------------------------------------------------

  private void OnVideoPointerMoved(object? sender, global::Avalonia.Input.PointerEventArgs e)
  {
    // While the quick menu is open, pointer motion does not reach the emulated devices.
    if (_quickMenuOpen) return;
    UpdatePointerState(e.GetPosition(VideoSurfaceHost));
  }

  private void OnVideoPointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
  {
    if (_quickMenuOpen) return;
    // Focusing the window keeps later key presses flowing to OnKeyDown after a click on the video
    // surface.
    FocusManager.Focus(this);
    var properties = e.GetCurrentPoint(VideoSurfaceHost).Properties;
    // Button states come from the current pointer properties, not from which button changed, so
    // several held buttons are tracked together.
    _pointerLeftDown = properties.IsLeftButtonPressed;
    _pointerMiddleDown = properties.IsMiddleButtonPressed;
    _pointerRightDown = properties.IsRightButtonPressed;
    UpdatePointerState(e.GetPosition(VideoSurfaceHost));
    e.Handled = true;
  }

  private void OnVideoPointerReleased(object? sender, global::Avalonia.Input.PointerReleasedEventArgs e)
  {
    if (_quickMenuOpen) return;
    var properties = e.GetCurrentPoint(VideoSurfaceHost).Properties;
    _pointerLeftDown = properties.IsLeftButtonPressed;
    _pointerMiddleDown = properties.IsMiddleButtonPressed;
    _pointerRightDown = properties.IsRightButtonPressed;
    UpdatePointerState(e.GetPosition(VideoSurfaceHost));
    e.Handled = true;
  }

  private void OnVideoPointerExited(object? sender, global::Avalonia.Input.PointerEventArgs e)
  {
    // Clearing the last position makes the next entry start with zero delta instead of a jump from
    // where the pointer left.
    _lastPointerPosition = null;
    _pointerLeftDown = false;
    _pointerMiddleDown = false;
    _pointerRightDown = false;
    // Unlike UpdatePointerState, this releases lightguns, marks them off-screen and zeroes mouse
    // deltas on every port, routed or not.
    for (var index = 0; index < PbusEncoder.MaxPorts; index++)
    {
      if (_input.Devices.GetDevice(index) == InputDeviceType.Lightgun)
      {
        var current = _input.Devices.GetLightgun(index);
        _input.Devices.SetLightgun(index, current with { Trigger = false, Reload = false, OffScreen = true });
      }
      else if (_input.Devices.GetDevice(index) == InputDeviceType.ArcadeLightgun)
      {
        var current = _input.Devices.GetArcadeLightgun(index);
        _input.Devices.SetArcadeLightgun(index, current with { Trigger = false, Holster = false, OffScreen = true });
      }
      else if (_input.Devices.GetDevice(index) == InputDeviceType.Mouse)
      {
        var current = _input.Devices.GetMouse(index);
        _input.Devices.SetMouse(index, current with { DeltaX = 0, DeltaY = 0 });
      }
    }

    LightgunOverlay.IsVisible = false;
  }

  private void UpdatePointerState(global::Avalonia.Point position)
  {
    var width = VideoSurfaceHost.Bounds.Width;
    var height = VideoSurfaceHost.Bounds.Height;
    // With no laid-out size there is no viewport to map into, so the event is ignored.
    if (width <= 0 || height <= 0) return;
    var source = _overscanFrame;
    // Source size falls back from the overscan frame to the machine frame to the default video
    // size, and non-positive values are replaced below.
    var sourceWidth = source?.SourceWidth ?? _machine?.Frame.SourceWidth ?? EmulatorConstants.VideoWidth;
    var sourceHeight = source?.SourceHeight ?? _machine?.Frame.SourceHeight ?? EmulatorConstants.VideoHeight;
    if (sourceWidth <= 0) sourceWidth = EmulatorConstants.VideoWidth;
    if (sourceHeight <= 0) sourceHeight = EmulatorConstants.VideoHeight;
    var renderer = _settings.ToRendererSettings(_gameId);
    var pixelAspect = source?.PixelAspect ?? _machine?.Frame.PixelAspect ?? 1;
    // Host sizes are rounded and kept at least 1 so the viewport calculation never receives zero.
    var viewport = ViewportCalculator.Compute(sourceWidth, sourceHeight, Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height)), renderer, pixelAspect);
    // Positions are normalised to the picture area and clamped, so the letterbox bars map to the
    // edges. For example, with viewport X 80 and width 480, a pointer at 320 gives (320-80)/480 =
    // 0.5.
    var normalizedX = viewport.Width > 0 ? Math.Clamp((position.X - viewport.X) / viewport.Width, 0, 1) : 0;
    var normalizedY = viewport.Height > 0 ? Math.Clamp((position.Y - viewport.Y) / viewport.Height, 0, 1) : 0;
    var (pointerX, pointerY) = _settings.MapPointer(normalizedX, normalizedY, sourceWidth, sourceHeight);
    var deltaX = 0;
    var deltaY = 0;
    if (_lastPointerPosition is { } previous)
    {
      // Deltas are converted from host pixels to source units. A 320-wide source shown 640 pixels
      // wide gives 0.5 units per pixel, so a 10-pixel move with PointerScale 1 yields 5.
      var unitsPerPixelX = viewport.Width > 0 ? (double)sourceWidth / viewport.Width : 1;
      var unitsPerPixelY = viewport.Height > 0 ? (double)sourceHeight / viewport.Height : 1;
      deltaX = (int)Math.Round((position.X - previous.X) * unitsPerPixelX * _settings.PointerScale);
      deltaY = (int)Math.Round((position.Y - previous.Y) * unitsPerPixelY * _settings.PointerScale);
    }

    // The position is stored only after the delta is computed from the previous one.
    _lastPointerPosition = position;
    var hasLightgun = false;
    for (var port = 0; port < PbusEncoder.MaxPorts; port++)
    {
      // RoutesPointerTo takes a 1-based port number, while the device table is 0-based.
      if (!_settings.RoutesPointerTo(port + 1)) continue;
      var device = _input.Devices.GetDevice(port);
      if (device == InputDeviceType.Mouse)
      {
        var current = _input.Devices.GetMouse(port);
        // Mouse deltas are added to the delta already stored for the port rather than replacing
        // it.
        _input.Devices.SetMouse(port, new MouseState(current.DeltaX + deltaX, current.DeltaY + deltaY, _pointerLeftDown, _pointerMiddleDown, _pointerRightDown, false));
      }
      else if (device == InputDeviceType.Lightgun)
      {
        _input.Devices.SetLightgun(port, new LightgunState(pointerX, pointerY, _pointerLeftDown, _pointerRightDown, _pointerMiddleDown, false));
        hasLightgun = true;
      }
      else if (device == InputDeviceType.ArcadeLightgun)
      {
        _input.Devices.SetArcadeLightgun(port, new ArcadeLightgunState(pointerX, pointerY, _pointerLeftDown, false, _pointerRightDown, _pointerMiddleDown, false, false));
        hasLightgun = true;
      }
      else if (device == InputDeviceType.OrbatakTrackball)
      {
        var current = _input.Devices.GetTrackball(port);
        // Each event's contribution is clamped to ±24 before being added; a delta of 40 adds 24.
        _input.Devices.SetTrackball(port, new OrbatakTrackballState(current.DeltaX + Math.Clamp(deltaX, -24, 24), current.DeltaY + Math.Clamp(deltaY, -24, 24)));
      }
    }

    // The crosshair is drawn in host coordinates: the dot is offset by 3, and each line spans 8
    // units either side of the pointer.
    if (hasLightgun && !_settings.HideLightgunCrosshair)
    {
      LightgunOverlay.IsVisible = true;
      Canvas.SetLeft(LightgunDot, position.X - 3);
      Canvas.SetTop(LightgunDot, position.Y - 3);
      LightgunHorizontal.StartPoint = new global::Avalonia.Point(position.X - 8, position.Y);
      LightgunHorizontal.EndPoint = new global::Avalonia.Point(position.X + 8, position.Y);
      LightgunVertical.StartPoint = new global::Avalonia.Point(position.X, position.Y - 8);
      LightgunVertical.EndPoint = new global::Avalonia.Point(position.X, position.Y + 8);
    }
    else
    {
      LightgunOverlay.IsVisible = false;
    }
  }

  private void OnPreviewKeyDownForFullscreen(object? sender, global::Avalonia.Input.KeyEventArgs e)
  {
    // The fullscreen shortcut is handled in preview as well as in OnKeyDown, and both mark the
    // event handled.
    if (IsFullscreenShortcut(e.Key, e.KeyModifiers))
    {
      ToggleFullscreen();
      e.Handled = true;
    }
  }

  protected override void OnKeyDown(global::Avalonia.Input.KeyEventArgs e)
  {
    if (IsFullscreenShortcut(e.Key, e.KeyModifiers))
    {
      ToggleFullscreen();
      e.Handled = true;
      return;
    }

    // The key's enum name serves as the binding for both the hotkey lookup and the emulated
    // keyboard.
    var binding = e.Key.ToString();
    var action = HotkeyRouter.Resolve(_settings.Input, binding);

    // With the quick menu open, only close and navigation keys are handled; other keys go to the
    // base handler and never reach hotkeys or the emulated keyboard.
    if (_quickMenuOpen)
    {
      if (action == HotkeyAction.QuickMenu || e.Key == Key.Escape)
      {
        CloseQuickMenu(true);
        e.Handled = true;
        return;
      }
      if (e.Key == Key.Up)
      {
        MoveQuickMenuFocus(-1);
        e.Handled = true;
        return;
      }
      if (e.Key == Key.Down)
      {
        MoveQuickMenuFocus(1);
        e.Handled = true;
        return;
      }
      if (e.Key == Key.Home)
      {
        _quickMenuButtons[0].Focus();
        e.Handled = true;
        return;
      }
      if (e.Key == Key.End)
      {
        _quickMenuButtons[^1].Focus();
        e.Handled = true;
        return;
      }
      base.OnKeyDown(e);
      return;
    }

    if (action == HotkeyAction.Fullscreen)
    {
      ToggleFullscreen();
      e.Handled = true;
      return;
    }

    // Escape in fullscreen leaves fullscreen first; HandleEscape still gets a chance, and the key
    // is consumed either way.
    var leavingFullscreen = e.Key == Key.Escape && WindowState == WindowState.FullScreen;
    if (leavingFullscreen) ToggleFullscreen();
    if (e.Key == Key.Escape && HandleEscape()) { e.Handled = true; return; }
    if (leavingFullscreen) { e.Handled = true; return; }

    // While the library is shown or a text box has focus, keys skip hotkeys and the emulated
    // keyboard.
    if (LibraryView.IsVisible || FocusManager?.GetFocusedElement() is TextBox)
    {
      base.OnKeyDown(e);
      return;
    }

    // Shift+F9 is checked before hotkey dispatch, so it rewinds one frame even if F9 has a
    // binding.
    if (e.Key == Key.F9 && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
    {
      RewindFrames(1);
      e.Handled = true;
      return;
    }

    // HashSet.Add returns false for a key already held, so auto-repeat toggles these actions only
    // once per press; OnKeyUp removes the key.
    if ((action == HotkeyAction.Pause || action == HotkeyAction.ToggleFastForward || action == HotkeyAction.ToggleGamegun)
      && !_heldToggleKeys.Add(e.Key))
    {
      e.Handled = true;
      return;
    }

    if (action != HotkeyAction.None)
    {
      HandleHotkey(action);
      e.Handled = true;
      return;
    }

    // SetKey reports whether the key maps to the emulated keyboard; the event is passed to the
    // base handler in both cases.
    if (_input.Keyboard.SetKey(binding, true))
    {
      e.Handled = true;
    }

    base.OnKeyDown(e);
  }

  private void HandleHotkey(BraraTec.Input.HotkeyAction action)
  {
    switch (action)
    {
      case HotkeyAction.SaveState: SaveStateToCurrentSlot(); break;
      case HotkeyAction.LoadState: LoadStateFromCurrentSlot(); break;
      case HotkeyAction.Screenshot: CaptureScreenshot(); break;
      case HotkeyAction.Fullscreen: ToggleFullscreen(); break;
      case HotkeyAction.Pause: TogglePlayPause(); break;
      case HotkeyAction.Reset: ResetMachine(); break;
      case HotkeyAction.SlotPrevious: SelectPreviousSlot(); break;
      case HotkeyAction.SlotNext: SelectNextSlot(); break;
      case HotkeyAction.FrameAdvance: AdvanceFrame(); break;
      case HotkeyAction.Rewind: RewindSeconds(1); break;
      case HotkeyAction.FastForward: StartFastForward(); break;
      case HotkeyAction.ToggleFastForward: ToggleFastForward(); break;
      case HotkeyAction.ToggleGamegun: ToggleGamegun(); break;
      case HotkeyAction.QuickMenu: ToggleQuickMenu(); break;
      case HotkeyAction.SwapDisc: AsyncEvent.Run(SwapDiscAsync, "swapping discs"); break;
      case HotkeyAction.ToggleInputDisplay: ToggleInputDisplay(); break;
    }
  }

  private void AdvanceFrame()
  {
    if (IsHardcoreBlocked("Frame advance")) return;
    if (_machine is null || _runner is null)
    {
      StatusText.Text = "Open a 3DO BIOS before advancing a frame.";
      return;
    }

    // Stepping always leaves emulation paused.
    if (_running) PauseEmulation(showLibrary: false);
    _runner.StepFrame();
    ResetFrameInterpolation();
    StatusText.Text = $"Advanced to frame {_machine.FramesExecuted}.";
  }

  /// <summary>
  /// A second is taken as 60 frames, so RewindSeconds(1) rewinds 60.
  /// </summary>
  private void RewindSeconds(int seconds) => RewindFrames(seconds * 60);

  private void RewindFrames(int frames)
  {
    if (IsRetroAchievementsHardcore)
    {
      StatusText.Text = "Rewind is disabled in RetroAchievements hardcore mode.";
      ShowOsd("Rewind is disabled in RetroAchievements hardcore mode.", OsdSeverity.Warning);
      return;
    }
    if (_machine is null || _runner is null)
    {
      StatusText.Text = "Open a 3DO BIOS before rewinding.";
      ShowOsd("Boot a disc before rewinding.", OsdSeverity.Warning);
      return;
    }

    // Fast-forward is cancelled before the run-ahead check, so even a refused rewind returns to
    // normal speed.
    CancelFastForward();
    if (_runner.RunAhead > 0)
    {
      StatusText.Text = "Rewind is unavailable while run-ahead is active.";
      ShowOsd("Rewind is unavailable while run-ahead is active.", OsdSeverity.Warning);
      return;
    }

    // An active MP4 recording is stopped before the rewind.
    if (_mp4Recorder is not null)
    {
      StopMp4Recording();
      ShowOsd("MP4 recording stopped for rewind.", OsdSeverity.Warning);
    }

    if (_runner.Rewind(frames))
    {
      // After a successful rewind, the input recorder's timeline restarts at the new frame, and
      // the achievements runtime is reset on the runner via Invoke.
      _inputRecorder?.ResetTimeline(_machine.FramesExecuted);
      _runner.Invoke(() => _achievements?.ResetRuntime());
      ResetFrameInterpolation();
      StatusText.Text = $"Rewound to frame {_machine.FramesExecuted}.";
      ShowOsd($"Rewound to frame {_machine.FramesExecuted}", OsdSeverity.Info);
    }
    else
    {
      StatusText.Text = "No rewind history is available yet.";
      ShowOsd("No rewind history is available yet.", OsdSeverity.Warning);
    }
  }

  private void StartFastForward()
  {
    // Repeated starts while held do nothing, so the speed is not reapplied.
    if (_fastForwardHeld) return;

    if (_runner is null)
    {
      StatusText.Text = "Open a 3DO BIOS before fast-forwarding.";
      return;
    }

    _fastForwardHeld = true;

    if (_mp4Recorder is not null)
    {
      StopMp4Recording();
      ShowOsd("MP4 recording stopped for fast-forward.", OsdSeverity.Warning);
    }

    // An out-of-range multiplier in settings falls back to 4x.
    try { _runner.SpeedMultiplier = _settings.ResolveFastForwardMultiplier(); }
    catch (ArgumentOutOfRangeException ex) { _logger.ForCategory(LogCategory.Host).Debug(ex, "Fast-forward multiplier in settings is invalid; using 4x."); _runner.SpeedMultiplier = 4; }

    if (FastForwardMenuItem is not null)
      FastForwardMenuItem.IsChecked = true;

    StatusText.Text = $"Fast-forward {_runner.SpeedMultiplier}x.";
    ShowOsd($"Fast-forward {_runner.SpeedMultiplier}x", OsdSeverity.Info);
  }

  private void ToggleFastForward()
  {
    if (_fastForwardHeld)
    {
      StopFastForward();
      return;
    }

    StartFastForward();
  }

  private void ToggleGamegun()
  {
    if (_machine is null)
    {
      StatusText.Text = "Boot a disc before connecting a Gamegun.";
      ShowOsd("Boot a disc before connecting a Gamegun.", OsdSeverity.Warning);
      return;
    }

    // The stored port is clamped to 0–7 before use.
    var port = Math.Clamp(_gamegunPort, 0, 7);
    var current = _input.Devices.GetDevice(port);
    if (current == InputDeviceType.Lightgun || current == InputDeviceType.ArcadeLightgun)
    {
      // On disconnect, the lightgun kind is remembered so reconnecting restores the same kind.
      _gamegunDevice = current;
      _input.Devices.SetDevice(port, InputDeviceType.None);
      StatusText.Text = $"Gamegun disconnected from port {port + 1}.";
      _logger.ForCategory(LogCategory.Input).Information("Gamegun disconnected from port {Port}.", port + 1);
      ShowOsd($"Gamegun disconnected from port {port + 1}. Keyboard and gamepad remain active.", OsdSeverity.Info);
    }
    else
    {
      // Connecting replaces whatever device currently occupies the port, including a mouse or pad.
      _input.SetDevice(port, _gamegunDevice);
      StatusText.Text = $"Gamegun connected on port {port + 1}.";
      _logger.ForCategory(LogCategory.Input).Information("Gamegun connected on port {Port}.", port + 1);
      ShowOsd($"Gamegun connected on port {port + 1}. Move the mouse to aim; left click fires, right click is the option button.", OsdSeverity.Info);
    }

    UpdateQuickMenuState();
  }

  private void StopFastForward()
  {
    // CancelFastForward resets speed silently; a message is shown only while emulation is running.
    CancelFastForward();
    if (_running) { StatusText.Text = "Emulation running."; ShowOsd("Fast-forward off.", OsdSeverity.Info); }
  }

  private void CancelFastForward()
  {
    _fastForwardHeld = false;

    if (FastForwardMenuItem is not null)
      FastForwardMenuItem.IsChecked = false;

    if (_runner is not null)
      _runner.SpeedMultiplier = 1;
  }

  protected override void OnKeyUp(global::Avalonia.Input.KeyEventArgs e)
  {
    // The held key is removed before any early return, so the next press can toggle again.
    _heldToggleKeys.Remove(e.Key);
    if (_quickMenuOpen) { base.OnKeyUp(e); return; }
    // Fast-forward is cancelled here so a held fast-forward does not stick after focus moves to
    // the library or a text box.
    if (LibraryView.IsVisible || FocusManager?.GetFocusedElement() is TextBox) { CancelFastForward(); base.OnKeyUp(e); return; }
    var action = HotkeyRouter.Resolve(_settings.Input, e.Key.ToString());

    // Releasing the hold key restores normal speed without passing the release to the keyboard input device.
    if (action == HotkeyAction.FastForward)
    {
      StopFastForward();
      e.Handled = true;
      return;
    }

    // Key releases reach the emulated keyboard, except the hold-to-fast-forward key handled above.
    if (_input.Keyboard.SetKey(e.Key.ToString(), false))
    {
      e.Handled = true;
    }

    base.OnKeyUp(e);
  }

  // --- Lifecycle ----------------------------------------------------------

  public void Dispose()
  {
    // Dispose runs once; exceptions from Shutdown are logged, not rethrown, and SuppressFinalize
    // runs in every case.
    if (_disposed) return;
    _disposed = true;

    try
    {
      Shutdown();
    }
    catch (Exception ex)
    {
      _logger.ForCategory(LogCategory.Host).Error(ex, "Desktop shell dispose failed.");
    }
    finally
    {
      GC.SuppressFinalize(this);
    }
  }

  private void OnNetplayHostAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    => AsyncEvent.Run(() => StartNetplayAsync(host: true, reconnect: false, autoStart: false), "hosting netplay");

  private void TryStartAutomatedNetplay()
  {
    // Automated netplay starts only when the program is in host mode or has a non-blank join
    // address.
    if (!Program.NetplayHostMode && string.IsNullOrWhiteSpace(Program.NetplayJoinAddress))
    {
      return;
    }

    // The join address is used only when not hosting, and the lobby URL overrides the current one
    // only when supplied.
    if (!Program.NetplayHostMode)
      _netplayHost = Program.NetplayJoinAddress!;
    _netplayUseLobby = Program.NetplayUseLobby;
    if (Program.NetplayLobbyUrl is not null)
      _netplayLobbyUrl = Program.NetplayLobbyUrl;
    _netplayPort = Program.NetplayPort;
    _netplayInputDelay = Program.NetplayDelay;

    _logger.ForCategory(LogCategory.Host).Information(
      "Automated netplay requested: host={Host}, address={Address}, port={Port}, delay={Delay}.",
      Program.NetplayHostMode, Program.NetplayJoinAddress, Program.NetplayPort, Program.NetplayDelay);
    // autoStart: true distinguishes this start from the menu-driven ones.
    AsyncEvent.Run(
      () => StartNetplayAsync(host: Program.NetplayHostMode, reconnect: false, autoStart: true),
      "starting automated netplay");
  }

  private void OnNetplayJoinAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    => AsyncEvent.Run(() => StartNetplayAsync(host: false, reconnect: false, autoStart: false), "joining netplay");

  /// <summary>
  /// keepListener: false makes the menu stop tear down the listener as well as the session.
  /// </summary>
  private void OnNetplayStopAsync(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    => AsyncEvent.Run(() => StopNetplaySessionAsync(keepListener: false), "stopping netplay");
}
