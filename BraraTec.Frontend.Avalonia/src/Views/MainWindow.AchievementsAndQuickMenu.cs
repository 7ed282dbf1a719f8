/*
 * Wires the emulator window's side services: OpenAL audio output, machine restarts after option
 * changes, the on-screen message overlay, RetroAchievements sessions and their status text, the
 * pause-style quick menu, and the per-update performance readouts. ApplyAudioSettings and
 * EnsureAudioInitialized read the per-game effective settings and reopen the audio output only
 * when its device, buffer or sync target changes, routing the machine's sink to the live output.
 * RecreateMachine stops recordings, resolves the BIOS, stops the core thread and then reopens BIOS
 * and disc. Achievement notifications and UI actions go through ShowOsd into _osdNotifications,
 * which SyncOsdEntries mirrors into _osdEntries while a 200 ms timer expires old messages. The
 * quick menu remembers whether emulation was running when opened so CloseQuickMenu can resume it,
 * and OnCoreStatus polls the gamepad toggle and refreshes the menu and the frame-rate and overlay
 * text on each status update.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BraraTec.Achievements;
using BraraTec.Achievements.Models;
using BraraTec.Audio;
using BraraTec.Cheats;
using BraraTec.Core;
using BraraTec.Diagnostics.Logging;
using BraraTec.Frontend.Avalonia.ViewModels;
using BraraTec.Host;
using BraraTec.Host.Osd;
using BraraTec.Input;
using BraraTec.Localization;
using BraraTec.Lobby.Protocol;
using BraraTec.Machine;
using BraraTec.Storage;
using BraraTec.Tas;
using BraraTec.Video;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace BraraTec.Frontend.Avalonia.Views;

public partial class MainWindow
{
    /// <summary>
    /// Applies the per-game effective audio settings; EnsureAudioInitialized runs even with no
    /// machine, so the output can exist before a game boots.
    /// </summary>
    private void ApplyAudioSettings()
    {
        AppSettings effective = _settings.CreateEffectiveForGame(_gameId);
        // The change is measured before the field is overwritten; afterwards the two values always
        // match.
        bool channelSwapChanged = _audioChannelSwap != effective.AudioChannelSwap;
        _audioChannelSwap = effective.AudioChannelSwap;
        if (_machine is not null)
        {
            _machine.CdAudioVolume = effective.CdAudioVolume;
            _machine.CdAudioMuted = effective.CdAudioMuted;
        }

        EnsureAudioInitialized(effective);
        // A channel-swap flip needs the sink rebuilt; when the output itself is replaced,
        // EnsureAudioInitialized has already called UpdateAudioSink, so both changes together
        // rebuild it twice.
        if (channelSwapChanged && _machine is not null)
            UpdateAudioSink();
    }

    /// <summary>
    /// Has three outcomes: disabled disposes the output and detaches the sink; an unchanged target
    /// with a live output only updates volume; otherwise a replacement is opened, and on failure
    /// the previous output stays in place.
    /// </summary>
    private void EnsureAudioInitialized(AppSettings effective)
    {
        // After disposal _audio is null, so UpdateAudioSink runs with no output and the machine is
        // left without a live sink.
        if (!effective.AudioEnabled)
        {
            _audio?.Dispose();
            _audio = null;
            if (_machine is not null)
                UpdateAudioSink();
            return;
        }

        // Device names are compared ordinally, so a case-only difference counts as a change.
        // Example: buffer 60 to 80 ms on the same device reopens the output, while a volume change
        // alone does not. A null _audio also falls through to creation, so a previously failed
        // open is retried.
        bool targetChanged = !string.Equals(_audioDevice, effective.AudioDevice, StringComparison.Ordinal) ||
            _audioBufferMilliseconds != effective.AudioBufferMilliseconds ||
            _audioSyncMilliseconds != effective.AudioSyncMilliseconds;
        if (_audio is not null && !targetChanged)
        {
            _audio.Volume = effective.Volume;
            return;
        }

        // The old output stays live until the replacement has opened successfully.
        OpenAlAudioOutput? previous = _audio;
        OpenAlAudioOutput? replacement = OpenAlAudioOutput.TryCreate(
            effective.AudioBufferMilliseconds,
            effective.AudioDevice,
            effective.AudioSyncMilliseconds,
            out string? error);
        // The recorded device, buffer and sync fields are updated only on success, so after a
        // failure they still describe the output that is actually in use.
        if (replacement is not null)
        {
            replacement.Volume = effective.Volume;
            _audio = replacement;
            _audioDevice = effective.AudioDevice;
            _audioBufferMilliseconds = effective.AudioBufferMilliseconds;
            _audioSyncMilliseconds = effective.AudioSyncMilliseconds;
            // The sink is switched to the replacement before the previous output is disposed, so
            // the machine never holds a disposed output.
            if (_machine is not null)
                UpdateAudioSink();
            previous?.Dispose();
            _logger.ForCategory(LogCategory.Audio).Information(
                "OpenAL audio ready ({SampleRate} Hz stereo, {BufferMs} ms, sync {SyncMs} ms, device {Device}).",
                OpenAlAudioOutput.OutputSampleRate,
                _audioBufferMilliseconds,
                _audioSyncMilliseconds,
                string.IsNullOrWhiteSpace(_audioDevice) ? "default" : _audioDevice);
        }
        else
        {
            // On failure emulation keeps running without sound; the error text falls back to
            // "unknown error" when TryCreate gave none.
            _logger.ForCategory(LogCategory.Audio).WithoutBugReport().Warning(
                "OpenAL audio is unavailable; emulation continues silently ({Error}).",
                error ?? "unknown error");
            // _audio was not reassigned on this path, so any previous output stays in use; with
            // none, audio stays off until a later call succeeds.
            if (previous is not null)
                _audio = previous;
        }
    }

    /// <summary>
    /// Menu handler: returns early when the checkbox already matches the setting, saves before any
    /// restart, and restarts a running machine so the new mode takes effect.
    /// </summary>
    private void OnHighResChanged(object? sender, RoutedEventArgs e)
    {
        bool highResolution = HighResMenuItem.IsChecked;
        if (_settings.HighResolution == highResolution)
            return;

        _settings.HighResolution = highResolution;
        // Turning high resolution off also clears TrueHighResolution; turning it on leaves
        // TrueHighResolution unchanged.
        if (!highResolution)
            _settings.TrueHighResolution = false;
        AppSettingsStore.Save(_settings);

        if (highResolution)
            _logger.ForCategory(LogCategory.Video).Information("High-resolution mode enabled.");
        else
            _logger.ForCategory(LogCategory.Video).Information("High-resolution mode disabled.");

        // With no machine the setting simply waits for the next boot.
        if (_machine is null)
        {
            StatusText.Text = highResolution
                ? "High-resolution mode enabled for the next game."
                : "High-resolution mode disabled.";
            return;
        }

        RecreateMachine();
    }

    /// <summary>
    /// Recordings and the movie are stopped and saved first, since they depend on the running
    /// machine. NVRAM is flushed unless the caller passes false.
    /// </summary>
    private void RecreateMachine(bool flushNvram = true)
    {
        StopInputRecording(save: true);
        StopAudioRecording();
        StopGifRecording();
        StopMp4Recording();
        StopMovie(save: true);
        if (flushNvram)
            FlushNvram();
        string discPath = _settings.DiscPath;
        // The game database is queried only for a non-empty game id; otherwise null is passed to
        // the resolver.
        GameRecord? known = _gameId.Length > 0 ? GameDatabase.Default.FindByChecksum(_gameId) : null;
        ResolvedBios resolved = BiosResolver.Resolve(
            _settings.CreateEffectiveForGame(_gameId),
            _gameId,
            known,
            discPath);
        // The BIOS is checked before the running machine is touched, so a missing file leaves the
        // current game running, although its recordings have already been stopped.
        if (!resolved.HasPrimary || !File.Exists(resolved.PrimaryPath))
        {
            StatusText.Text = "Reload the BIOS to apply the emulation mode: " + resolved.Reason;
            return;
        }

        // Play state is cleared before the runner is stopped.
        _running = false;
        SetPlayState(false);
        if (_runner is not null)
        {
            // If the core thread does not stop, the method returns with the runner still in place
            // and the machine not rebuilt, but already paused.
            if (!_runner.StopAndWait())
            {
                StatusText.Text = "The core thread did not stop; the machine was not restarted.";
                _logger.ForCategory(LogCategory.Ui).Warning(
                    "Emulation option change could not stop the core thread; the machine was not restarted.");
                return;
            }

            _runner.Dispose();
            _runner = null;
        }

        // Achievements, machine reference and disc are dropped, and the BIOS hashes and selection
        // reason are cleared, so OpenBiosPath starts from an empty state.
        _achievements?.Dispose();
        _achievements = null;
        _machine = null;
        _disc?.Dispose();
        _disc = null;
        _biosLoaded = false;
        _biosMd5 = string.Empty;
        _bios2Md5 = string.Empty;
        _biosSelectionReason = string.Empty;
        OpenBiosPath(resolved.PrimaryPath, resolved.SecondaryPath, false, resolved.Reason);
        // The disc is reopened only if its path is set and the file still exists; otherwise the
        // rebuilt machine has only the BIOS.
        if (!string.IsNullOrWhiteSpace(discPath) && File.Exists(discPath))
            OpenDiscPath(discPath, false, false);
        ShowLibraryView();
        StatusText.Text = "Emulation options changed; machine restarted.";
    }

    /// <summary>
    /// ToOsdOptions can throw ArgumentOutOfRangeException for invalid settings; the default
    /// OsdOptions are used instead and a warning is logged.
    /// </summary>
    private void ApplyOsdSettings()
    {
        OsdOptions options;
        try
        {
            options = _settings.ToOsdOptions();
        }
        catch (ArgumentOutOfRangeException exception)
        {
            _logger.ForCategory(LogCategory.Ui).Warning(
                exception,
                "Invalid OSD settings; using defaults.");
            options = new OsdOptions();
        }

        OsdList.IsVisible = options.Enabled;
        OsdList.Opacity = options.Opacity;
        // The left positions map to Left and the center positions to Center; any other value,
        // including the right positions, maps to Right.
        OsdList.HorizontalAlignment = options.Position switch
        {
            OsdPosition.TopLeft or OsdPosition.BottomLeft => global::Avalonia.Layout.HorizontalAlignment.Left,
            OsdPosition.TopCenter or OsdPosition.BottomCenter => global::Avalonia.Layout.HorizontalAlignment.Center,
            _ => global::Avalonia.Layout.HorizontalAlignment.Right
        };
        // Only the three Top positions align to the top; for example, BottomCenter becomes
        // centered at the bottom.
        OsdList.VerticalAlignment = options.Position is OsdPosition.TopLeft or OsdPosition.TopCenter or OsdPosition.TopRight
            ? global::Avalonia.Layout.VerticalAlignment.Top
            : global::Avalonia.Layout.VerticalAlignment.Bottom;
        _osdNotifications.Lifetime = TimeSpan.FromMilliseconds(options.DurationMilliseconds);
        // When the overlay is disabled, queued messages are dropped, the bound list is emptied and
        // the expiry timer is stopped.
        if (!options.Enabled)
        {
            _osdNotifications.Clear();
            SyncOsdEntries();
            _osdTimer?.Stop();
        }
    }
    /// <summary>
    /// Builds the service from a fresh snapshot of the current settings, with its pending-data file
    /// stored in the settings directory.
    /// </summary>
    private RetroAchievementsService CreateAchievementsService(IAchievementMemory memory)
    {
        return new RetroAchievementsService(
            memory,
            _settings.CreateRetroAchievementsSettings(),
            null,
            Path.Combine(AppSettingsStore.DefaultDirectory, "retroachievements-pending.json"));
    }

    /// <summary>
    /// Copies the settings held by the service after login back into the app settings and saves
    /// them. If hardcore is on and a game is running, the game is restarted.
    /// </summary>
    private void OnRetroAchievementsLogin()
    {
        if (_achievements is null)
            return;

        _settings.ApplyRetroAchievementsSettings(_achievements.Settings);
        AppSettingsStore.Save(_settings);
        _logger.ForCategory(LogCategory.Ui).Information("RetroAchievements login succeeded.");
        if (_settings.RetroAchievementsEnabled &&
            _settings.RetroAchievementsHardcore &&
            _disc is not null &&
            _machine is not null &&
            _runner is not null)
        {
            // A local copy is used so that BeginGame, after the reset, runs on the same service
            // instance the reset used.
            RetroAchievementsService achievements = _achievements;
            // The reset runs on the core thread through the runner, so it does not race the
            // emulation loop.
            _runner.Invoke(() =>
            {
                _machine.Reset();
                achievements.ResetRuntime();
            });
            RetroAchievementsState state = achievements.State;
            // The game session restarts only if the state has a non-blank game hash.
            if (!string.IsNullOrWhiteSpace(state.GameHash))
                achievements.BeginGame(state.GameHash, state.GameTitle);

            StatusText.Text = "RetroAchievements hardcore session started: game reset.";
            ShowOsd("Hardcore session started. The game was reset.", OsdSeverity.Warning);
        }
    }

    /// <summary>
    /// Starts the dialog through AsyncEvent.Run, so the event handler itself does not await it.
    /// </summary>
    private void OnRetroAchievementsAsync(object? sender, RoutedEventArgs e)
    {
        AsyncEvent.Run(ShowRetroAchievementsAsync, "showing RetroAchievements");
    }

    private async Task ShowRetroAchievementsAsync()
    {
        // With no game loaded, a service backed by a ZeroAchievementMemory instance is created, so
        // the window still has a service to work with.
        _achievements ??= CreateAchievementsService(new ZeroAchievementMemory());
        var window = new RetroAchievementsWindow(
            _achievements,
            _settings.CreateRetroAchievementsSettings(),
            settings => ApplyRetroAchievementsSettings(settings));
        await window.ShowDialog(this).ConfigureAwait(true);
    }

    /// <summary>
    /// hardcoreEnabled is true only on a transition into hardcore. Example: with no service, or a
    /// service in softcore, and new settings Enabled=true, Hardcore=true, the hardcore entry runs
    /// once; if the service is already enabled and hardcore, nothing is reset.
    /// </summary>
    private void ApplyRetroAchievementsSettings(RetroAchievementsSettings settings, bool save = true)
    {
        RetroAchievementsService? achievements = _achievements;
        bool hardcoreEnabled = !(achievements is { State.Enabled: true, State.Hardcore: true }) &&
            settings.Enabled &&
            settings.Hardcore;
        // Hardcore entry runs before the new settings are stored and handed to the service.
        if (hardcoreEnabled)
            EnterRetroAchievementsHardcore();

        _settings.ApplyRetroAchievementsSettings(settings);
        _achievements?.ApplySettings(settings);
        UpdateAutoSaveMenu();
        // Saving is skipped when save is false; a failed save is reported in the status bar
        // instead of being thrown.
        if (save && !AppSettingsStore.Save(_settings))
            StatusText.Text = "RetroAchievements settings could not be saved; check the data folder permissions.";
    }

    /// <summary>
    /// Stops and saves input recording and movie playback and cancels fast-forward before any
    /// reset. The machine and achievement runtime are reset on the core thread only when a disc,
    /// machine and runner all exist; otherwise only the message is shown.
    /// </summary>
    private void EnterRetroAchievementsHardcore()
    {
        StopInputRecording(save: true);
        StopMovie(save: true);
        CancelFastForward();
        if (_disc is not null && _machine is not null && _runner is not null)
        {
            _runner.Invoke(() =>
            {
                _machine.Reset();
                _achievements?.ResetRuntime();
            });
            StatusText.Text = "RetroAchievements hardcore enabled: game reset.";
            ShowOsd("Hardcore enabled. The game was reset.", OsdSeverity.Warning);
        }
        else
        {
            StatusText.Text = "RetroAchievements hardcore enabled.";
            ShowOsd("Hardcore mode enabled.", OsdSeverity.Warning);
        }
    }

    /// <summary>
    /// Filters in two stages: nothing passes while RetroAchievements is disabled, and then each
    /// kind has its own setting.
    /// </summary>
    private void OnRetroAchievementsNotification(AchievementNotification notification)
    {
        if (!_settings.RetroAchievementsEnabled)
            return;

        bool include = notification.Kind switch
        {
            AchievementNotificationKind.AchievementUnlocked => _settings.RetroAchievementsShowNotifications,
            AchievementNotificationKind.AchievementProgress => _settings.RetroAchievementsShowProgressNotifications,
            AchievementNotificationKind.LeaderboardStarted or
                AchievementNotificationKind.LeaderboardCanceled or
                AchievementNotificationKind.LeaderboardSubmitted =>
                    _settings.RetroAchievementsShowLeaderboardNotifications,
            AchievementNotificationKind.GameIdentified =>
                _settings.RetroAchievementsShowNotifications && !_retroAchievementsGameNotified,
            AchievementNotificationKind.Error => _settings.RetroAchievementsShowNotifications,
            AchievementNotificationKind.GameNotIdentified => true,
            _ => false
        };
        if (!include)
            return;

        if (notification.Kind == AchievementNotificationKind.GameIdentified)
            _retroAchievementsGameNotified = true;

        // Example: an unlock titled "First Blood" worth 10 points becomes "Achievement unlocked:
        // First Blood (10 pts)", formatted with the invariant culture.
        string message = notification.Kind switch
        {
            AchievementNotificationKind.AchievementUnlocked =>
                FormattableString.Invariant($"Achievement unlocked: {notification.Title} ({notification.Points} pts)"),
            AchievementNotificationKind.AchievementProgress => $"{notification.Title}: {notification.Message}",
            AchievementNotificationKind.LeaderboardStarted => $"Leaderboard: {notification.Title} started.",
            AchievementNotificationKind.LeaderboardCanceled => $"Leaderboard: {notification.Title} canceled.",
            AchievementNotificationKind.LeaderboardSubmitted => $"Leaderboard: {notification.Message}",
            AchievementNotificationKind.GameIdentified when notification.Hardcore =>
                notification.Message + " Hardcore mode active.",
            _ => notification.Message
        };
        // Unlocks and identification are shown as success, errors and unidentified games as
        // warnings, and everything else as info.
        OsdSeverity severity = notification.Kind switch
        {
            AchievementNotificationKind.AchievementUnlocked => OsdSeverity.Success,
            AchievementNotificationKind.GameIdentified => OsdSeverity.Success,
            AchievementNotificationKind.Error => OsdSeverity.Warning,
            AchievementNotificationKind.GameNotIdentified => OsdSeverity.Warning,
            _ => OsdSeverity.Info
        };
        // ShowOsd can still drop the message if the overlay itself is disabled.
        ShowOsd(message, severity);
    }

    /// <summary>
    /// Builds the status-bar label from the service state: empty when disabled, a sign-in hint when
    /// signed out, counts when a game is loaded, and otherwise the username.
    /// </summary>
    private void OnRetroAchievementsStateChanged(RetroAchievementsState state)
    {
        if (RetroAchievementsText is null)
            return;

        if (!state.Enabled)
        {
            RetroAchievementsText.Text = string.Empty;
            ToolTip.SetTip(RetroAchievementsText, "RetroAchievements is disabled.");
            return;
        }

        if (!state.LoggedIn)
        {
            RetroAchievementsText.Text = "RA: signed out";
            ToolTip.SetTip(RetroAchievementsText, "Sign in from Configuration > RetroAchievements.");
            return;
        }

        if (state.GameLoaded)
        {
            // Hardcore is labeled "(pending)" unless RetroAchievementsCompliance.HardcoreApproved
            // is set. Example: approved hardcore, 12/40 achievements, 55/400 points and 2 pending
            // gives "RA hardcore: 12/40 · 55/400 pts · 2 pending".
            string mode = state.Hardcore
                ? RetroAchievementsCompliance.HardcoreApproved ? " hardcore" : " hardcore (pending)"
                : " softcore";
            string pending = state.PendingUnlocks > 0
                ? FormattableString.Invariant($" · {state.PendingUnlocks} pending")
                : string.Empty;
            RetroAchievementsText.Text = FormattableString.Invariant(
                $"RA{mode}: {state.UnlockedAchievements}/{state.TotalAchievements} · {state.UnlockedPoints}/{state.TotalPoints} pts{pending}");
        }
        else
        {
            // Without a loaded game, softcore gets no mode label and only the username is shown.
            string mode = state.Hardcore
                ? RetroAchievementsCompliance.HardcoreApproved ? " hardcore" : " hardcore (pending)"
                : string.Empty;
            string pending = state.PendingUnlocks > 0
                ? FormattableString.Invariant($" · {state.PendingUnlocks} pending")
                : string.Empty;
            RetroAchievementsText.Text = $"RA{mode}: {state.Username}{pending}";
        }

        // The tooltip shows the status, followed by rich presence on a second line when rich
        // presence is not blank.
        ToolTip.SetTip(
            RetroAchievementsText,
            string.IsNullOrWhiteSpace(state.RichPresence)
                ? state.Status
                : state.Status + "\n" + state.RichPresence);
    }

    /// <summary>
    /// Adds a message to the overlay queue; a null result from Enqueue means nothing was added, so
    /// the list and timer are left alone.
    /// </summary>
    private void ShowOsd(string text, OsdSeverity severity = OsdSeverity.Info)
    {
        if (!_settings.OsdEnabled)
            return;

        OsdMessage? added = _osdNotifications.Enqueue(text, severity, DateTimeOffset.UtcNow);
        if (added is null)
            return;

        SyncOsdEntries();
        // The timer is created once. Each 200 ms tick removes expired messages, resyncs only when
        // some were removed, and stops itself when the queue is empty.
        if (_osdTimer is null)
        {
            _osdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _osdTimer.Tick += (_, _) =>
            {
                if (_osdNotifications.RemoveExpired(DateTimeOffset.UtcNow) > 0)
                    SyncOsdEntries();
                if (_osdNotifications.Count == 0)
                    _osdTimer?.Stop();
            };
        }
        // Start is called on every added message, so a timer that stopped on an empty queue runs
        // again.
        _osdTimer.Start();
    }

    /// <summary>
    /// Rebuilds the bound list wholesale in queue order, so it always mirrors the queue exactly.
    /// </summary>
    private void SyncOsdEntries()
    {
        _osdEntries.Clear();
        foreach (OsdMessage message in _osdNotifications.Messages)
            _osdEntries.Add(new OsdEntry(message.Text, message.Severity));
    }

    /// <summary>
    /// Opening first checks that the menu is enabled and that a game is on screen. On open, it
    /// disarms the escape-to-quit state, pauses emulation and resets keyboard and hotkey state, so
    /// keys held while opening do not carry over.
    /// </summary>
    private void ToggleQuickMenu()
    {
        if (_quickMenuOpen)
        {
            CloseQuickMenu(resume: true);
            return;
        }
        if (!_settings.QuickMenuEnabled)
        {
            StatusText.Text = "The quick menu is disabled in Settings.";
            ShowOsd("The quick menu is disabled in Settings.", OsdSeverity.Warning);
            return;
        }
        if (!EmulationView.IsVisible || _machine is null)
        {
            StatusText.Text = "Boot a disc before opening the quick menu.";
            ShowOsd("Boot a disc before opening the quick menu.", OsdSeverity.Warning);
            return;
        }

        _quickMenuOpen = true;
        _escapeQuit.Disarm();
        // The running state is captured before pausing, so CloseQuickMenu knows whether to resume.
        _quickMenuResumeAfterClose = _running;
        if (_running)
            PauseEmulation(false);
        UpdateQuickMenuState();
        QuickMenuPanel.IsVisible = true;
        _input.Keyboard.Reset();
        _input.ResetKeyboardHotkeys();
        QuickMenuResumeButton.Focus();
    }

    /// <summary>
    /// Resumes only if the caller asks, emulation was running when the menu opened, a machine
    /// exists, and either the BIOS is loaded or a movie is playing. The remembered state is cleared
    /// either way.
    /// </summary>
    private void CloseQuickMenu(bool resume = true)
    {
        if (!_quickMenuOpen)
            return;

        _quickMenuOpen = false;
        QuickMenuPanel.IsVisible = false;
        bool shouldResume = resume && _quickMenuResumeAfterClose && _machine is not null && (_biosLoaded || _moviePlayback is not null);
        _quickMenuResumeAfterClose = false;
        if (shouldResume)
            StartEmulation(false);
    }

    private void UpdateQuickMenuState()
    {
        // Falls back to a 4x label when the configured multiplier is out of range.
        int fastForwardMultiplier = 4;
        try
        {
            fastForwardMultiplier = _settings.ResolveFastForwardMultiplier();
        }
        catch (ArgumentOutOfRangeException exception)
        {
            _logger.ForCategory(LogCategory.Ui).Debug(
                exception,
                "Fast-forward multiplier in settings is invalid; using the default.");
        }

        QuickMenuResumeButton.Content = _running ? "Pause" : "Resume";
        QuickMenuFastForwardButton.Content = _fastForwardHeld
            ? "Stop Fast-Forward"
            : $"Fast-Forward ({fastForwardMultiplier}x)";
        // The port is clamped to 0..7 before lookup; for example, 9 reads port 7.
        InputDeviceType gunType = _input.Devices.GetDevice(Math.Clamp(_gamegunPort, 0, 7));
        QuickMenuGamegunButton.Content = gunType == InputDeviceType.Lightgun || gunType == InputDeviceType.ArcadeLightgun
            ? "Disconnect Gamegun"
            : "Connect Gamegun";
        QuickMenuSubtitleText.Text = _machine is null
            ? "No machine loaded."
            : $"{_gameName} · frame {_machine.FramesExecuted} · slot {_slots.CurrentSlot + 1}";
    }

    /// <summary>
    /// If focus is not on a quick-menu button, the first button gets it. Otherwise focus wraps:
    /// adding the length keeps the index non-negative, so with n buttons, index 0 and delta -1 give
    /// n-1.
    /// </summary>
    private void MoveQuickMenuFocus(int delta)
    {
        Button? current = FocusManager?.GetFocusedElement() as Button;
        int index = current is null ? -1 : Array.IndexOf(_quickMenuButtons, current);
        if (index < 0)
        {
            index = 0;
        }
        else
        {
            index = (index + delta + _quickMenuButtons.Length) % _quickMenuButtons.Length;
        }

        _quickMenuButtons[index].Focus();
    }

    /// <summary>
    /// Acts as a pause/resume toggle. It closes with resume:false because it sets the play state
    /// itself.
    /// </summary>
    private void OnQuickMenuResume(object? sender, RoutedEventArgs e)
    {
        if (_running)
        {
            PauseEmulation(false);
            CloseQuickMenu(resume: false);
            ShowOsd("Emulation paused.");
        }
        else
        {
            CloseQuickMenu(resume: false);
            StartEmulation(showGameView: false);
            ShowOsd("Emulation resumed.");
        }
    }

    /// <summary>
    /// Save, load, gamegun, screenshot and reset act first and then close with resume, so the
    /// action happens while paused.
    /// </summary>
    private void OnQuickMenuSave(object? sender, RoutedEventArgs e)
    {
        SaveStateToCurrentSlot();
        CloseQuickMenu(resume: true);
    }

    private void OnQuickMenuLoad(object? sender, RoutedEventArgs e)
    {
        LoadStateFromCurrentSlot();
        CloseQuickMenu(resume: true);
    }

    /// <summary>
    /// Closing first lets emulation resume before the one-second rewind is applied.
    /// </summary>
    private void OnQuickMenuRewind(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: true);
        RewindSeconds(1);
    }

    /// <summary>
    /// Fast-forward starts emulation even if it was paused when the menu opened.
    /// </summary>
    private void OnQuickMenuFastForward(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: true);
        if (!_running)
            StartEmulation(showGameView: false);
        StartFastForward();
    }

    private void OnQuickMenuGamegun(object? sender, RoutedEventArgs e)
    {
        ToggleGamegun();
        CloseQuickMenu(resume: true);
    }

    private void OnQuickMenuScreenshot(object? sender, RoutedEventArgs e)
    {
        CaptureScreenshot();
        CloseQuickMenu(resume: true);
    }

    private void OnQuickMenuReset(object? sender, RoutedEventArgs e)
    {
        ResetMachine();
        CloseQuickMenu(resume: true);
    }

    /// <summary>
    /// Dialog actions close without resuming, so the game stays paused while the dialog is open.
    /// </summary>
    private void OnQuickMenuCheats(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: false);
        AsyncEvent.Run(ShowCheatsAsync, "showing cheats");
    }

    private void OnQuickMenuSettings(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: false);
        AsyncEvent.Run(ShowSettingsAsync, "showing settings");
    }

    /// <summary>
    /// Closes without resuming, since emulation is being stopped anyway.
    /// </summary>
    private void OnQuickMenuStop(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: false);
        StopEmulation();
    }

    private void OnQuickMenuClose(object? sender, RoutedEventArgs e)
    {
        CloseQuickMenu(resume: true);
    }

    /// <summary>
    /// Resets interpolation on all three presenters, whichever one is active.
    /// </summary>
    private void ResetFrameInterpolation()
    {
        Video.ResetInterpolation();
        Direct3DVideo.ResetInterpolation();
        VulkanVideo.ResetInterpolation();
    }

    /// <summary>
    /// The gamepad toggle is consumed on every update; when the quick menu is disabled, the
    /// consumed toggle is discarded.
    /// </summary>
    private void OnCoreStatus(CoreStatus status)
    {
        if ((_gamepad?.ConsumeQuickMenuToggle() ?? false) && _settings.QuickMenuEnabled)
            ToggleQuickMenu();
        if (_quickMenuOpen)
            UpdateQuickMenuState();
        // The run-ahead warning is shown at most once, guarded by _runAheadAutoDisabledShown.
        if (status.RunAheadAutoDisabled && !_runAheadAutoDisabledShown)
        {
            _runAheadAutoDisabledShown = true;
            ShowOsd("Run-ahead disabled automatically (frame budget or incompatible state).", OsdSeverity.Warning);
        }

        // The present counter and start timestamp are reset on each update, so the rate covers
        // only the interval since the last status. Example: 120 presents over 1.0 s shows "display
        // 120 Hz"; a zero interval shows 0.
        long presents = _displayPresents;
        _displayPresents = 0L;
        long now = Stopwatch.GetTimestamp();
        double seconds = (double)(now - _presentRateStartTicks) / Stopwatch.Frequency;
        _presentRateStartTicks = now;
        string refreshLabel = _settings.DisplayRefreshRate == 60
            ? string.Empty
            : $"  display {(seconds > 0 ? presents / seconds : 0):F0} Hz" +
                (_frameInterpolationActive ? " interp" : string.Empty);
        // A frame-skip label appears when skipping is not Off or the cadence is above 1.
        string frameSkipLabel = status.FrameSkipMode != FrameSkipMode.Off || status.FrameSkipCadence > 1
            ? " (" + FrameSkipPolicy.Describe(status.FrameSkipMode, status.FrameSkipCadence) + ")"
            : string.Empty;
        // The fps value is padded to width 5 with one decimal, so 59.9 shows as " 59.9 fps".
        FpsText.Text = $"{status.FramesPerSecond,5:F1} fps{refreshLabel}{frameSkipLabel}";
        if (OverlayPanel.IsVisible)
        {
            // Direct3D is checked first, then Vulkan, then the default presenter. A null GPU time
            // omits the gpu figure.
            double? gpuMs = _direct3DPresenter
                ? Direct3DVideo.GpuMilliseconds
                : _vulkanPresenter ? VulkanVideo.GpuMilliseconds : Video.GpuMilliseconds;
            double presentMs = _direct3DPresenter
                ? Direct3DVideo.PresentMilliseconds
                : _vulkanPresenter ? VulkanVideo.PresentMilliseconds : Video.PresentMilliseconds;
            string metrics = gpuMs is null
                ? $"present {presentMs:F2} ms"
                : $"gpu {gpuMs.Value:F2} ms  present {presentMs:F2} ms";
            // Audio statistics, including the peak-level meter, are read only while the overlay is
            // visible.
            string audio = _audio is null
                ? string.Empty
                : $"  audio {_audio.LatencyMilliseconds:F0}ms {_audio.BufferedFrames}f q{_audio.QueuedBuffers} u{_audio.UnderrunBuffers} " +
                  $"d{_audio.SamplesDropped} {FormatAudioMeter(_audio.TakePeakLevel())}";
            // "shown" appears only if presented fps is above 0 and more than 0.5 below emulated
            // fps: 60 emulated and 59.6 presented hides it, while 55 presented shows it.
            string shown = status.PresentedFramesPerSecond > 0 &&
                status.PresentedFramesPerSecond < status.FramesPerSecond - 0.5
                    ? $"  shown {status.PresentedFramesPerSecond:F1}"
                    : string.Empty;
            string latency = status.LatencySamples > 0
                ? $"  in {status.InputLatencyMilliseconds:F1}/{status.InputLatencyMaxMilliseconds:F1}ms"
                : string.Empty;
            // Shows the run-ahead frame count, or "ra-off" if run-ahead was auto-disabled; a frame
            // delay is appended after either.
            string runAhead = status.RunAheadFrames > 0
                ? $"  ra{status.RunAheadFrames}"
                : status.RunAheadAutoDisabled
                    ? "  ra-off"
                    : string.Empty;
            if (status.FrameDelayFrames > 0)
                runAhead += $" fd{status.FrameDelayFrames}";
            // The program counter is printed as 8 lowercase hex digits and the cycle count is
            // padded to width 6.
            OverlayText.Text = $"{status.FramesPerSecond,5:F1}/{status.TargetFramesPerSecond:F2} fps{refreshLabel}{shown}{frameSkipLabel}  " +
                $"{status.Cycles,6} cyc  PC 0x{status.ProgramCounter:x8}  {metrics}{audio}{latency}{runAhead}";
        }
        if (InputDisplayPanel.IsVisible)
        {
            // Disc presence takes precedence over the tray state.
            string discState = status.DiscPresent ? "disc" : status.TrayOpen ? "tray open" : "no disc";
            InputFrameText.Text =
                $"frame {status.Frames} · lag {status.LagFrames}" +
                (status.IsLagFrame ? " LAG" : string.Empty) +
                $" · skip {status.SkippedFrames} · {discState}";
            InputButtonsText.Text = $"P{status.InputPlayer} {PbusDecoder.FormatButtons(status.Player1)}";
        }
    }
    /// <summary>
    /// Follows the menu checkbox, while ToggleInputDisplay inverts the saved setting.
    /// </summary>
    private void OnInputDisplayChanged(object? sender, RoutedEventArgs e)
    {
        SetInputDisplay(InputDisplayMenuItem.IsChecked);
    }

    private void ToggleInputDisplay()
    {
        SetInputDisplay(!_settings.ShowInputDisplay);
    }
}
