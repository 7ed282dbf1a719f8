/*
 * Shows RetroAchievements sign-in, options and progress for a service and saves option changes
 * through a caller-supplied callback. The constructor fills the controls from the given settings,
 * subscribes to the service's StateChanged and Notification events, and draws the current state at
 * once. Service events are posted to the UI thread and drawn by Update. A change to any option
 * builds a new settings object from the controls, keeping the token and host from the service's
 * current settings. OnClosed sets _closed and unsubscribes, and every delayed path checks _closed
 * before touching controls.
 */
using System.Globalization;
using BraraTec.Achievements;
using BraraTec.Achievements.Models;
using BraraTec.Host;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
namespace BraraTec.Frontend.Avalonia.Views;

/// <summary>RetroAchievements account, options, and progress.</summary>
public partial class RetroAchievementsWindow : Window
{
    private readonly RetroAchievementsService _service;
    private readonly Action<RetroAchievementsSettings> _persist;
    /// <summary>
    /// True while code is setting controls, so OnOptionsChanged ignores the change events this
    /// raises instead of saving half-loaded values.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Set once in OnClosed, and checked by code that runs after an await or from a posted
    /// callback, which can run after the window has closed.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Builds its own service with default settings and a callback that does nothing, so the window
    /// can be created without a host.
    /// </summary>
    public RetroAchievementsWindow()
        : this(
            new RetroAchievementsService(new ZeroAchievementMemory(), new RetroAchievementsSettings(), null, null),
            new RetroAchievementsSettings(),
            static _ => { })
    {
    }

    /// <param name="persist">Save changed options to user settings.</param>
    public RetroAchievementsWindow(
        RetroAchievementsService service,
        RetroAchievementsSettings settings,
        Action<RetroAchievementsSettings> persist)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(persist);
        _service = service;
        _persist = persist;
        // Raised before InitializeComponent because setting the check boxes below fires
        // OnOptionsChanged, which would otherwise save settings.
        _initializing = true;
        InitializeComponent(true);
        UsernameBox.Text = settings.Username;
        EnabledCheck.IsChecked = settings.Enabled;
        HardcoreCheck.IsChecked = settings.Hardcore;
        UnlockNotificationsCheck.IsChecked = settings.ShowNotifications;
        ProgressNotificationsCheck.IsChecked = settings.ShowProgressNotifications;
        LeaderboardNotificationsCheck.IsChecked = settings.ShowLeaderboardNotifications;
        RichPresenceCheck.IsChecked = settings.ShowRichPresence;
        // The token option always starts unchecked, whatever the stored settings hold.
        UseTokenCheck.IsChecked = false;
        _initializing = false;
        UpdateHardcoreNote();
        _service.StateChanged += OnStateChanged;
        _service.Notification += OnNotification;
        // Draws the current state now rather than waiting for the service's first StateChanged.
        Update(_service.State);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before unsubscribing so callbacks already posted to the dispatcher return early.
        _closed = true;
        _service.StateChanged -= OnStateChanged;
        _service.Notification -= OnNotification;
        base.OnClosed(e);
    }

    private void OnLogin(object? sender, RoutedEventArgs e) =>
        AsyncEvent.Run(LoginAsync, "signing in to RetroAchievements");

    /// <summary>
    /// An empty secret box falls back to the stored ApiToken and forces token mode. For example, an
    /// empty box with a stored token signs in with that token and asToken set to true.
    /// </summary>
    private async Task LoginAsync()
    {
        var username = UsernameBox.Text?.Trim() ?? string.Empty;
        if (username.Length == 0)
        {
            StatusText.Text = "Enter a RetroAchievements username.";
            return;
        }

        var secret = SecretBox.Text ?? string.Empty;
        var asToken = UseTokenCheck.IsChecked == true;
        if (secret.Length == 0)
        {
            var settings = _service.Settings;
            if (string.IsNullOrEmpty(settings.ApiToken))
            {
                StatusText.Text = "Enter a password or API token.";
                return;
            }

            secret = settings.ApiToken;
            asToken = true;
        }

        LoginButton.IsEnabled = false;
        StatusText.Text = "Signing in...";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the control updates below
            // stay on the UI thread. The window may have closed while the call was waiting.
            var result = await _service.LoginAsync(username, secret, asToken).ConfigureAwait(true);
            if (_closed)
            {
                return;
            }

            if (result.Success)
            {
                SecretBox.Text = string.Empty;
                StatusText.Text = $"Signed in as {result.DisplayName}.";
                // Saves the options on success. The saved token comes from the service's settings,
                // not from the secret box.
                PersistFromInputs();
            }
            else
            {
                StatusText.Text = string.IsNullOrWhiteSpace(result.Error)
                    ? "Sign in failed."
                    : $"Sign in failed: {result.Error}";
            }
        }
        catch (ArgumentException ex)
        {
            if (!_closed)
            {
                StatusText.Text = $"Sign in failed: {ex.Message}";
            }
        }
        catch (InvalidOperationException ex)
        {
            if (!_closed)
            {
                StatusText.Text = $"Sign in failed: {ex.Message}";
            }
        }
        finally
        {
            if (!_closed)
            {
                LoginButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Clears ApiToken on the service's own settings object and saves it, so a later login cannot
    /// fall back to the old token.
    /// </summary>
    private void OnLogout(object? sender, RoutedEventArgs e)
    {
        _service.Logout();
        var settings = _service.Settings;
        settings.ApiToken = string.Empty;
        _persist(settings);
        SecretBox.Text = string.Empty;
        StatusText.Text = "Signed out.";
    }

    private void OnOptionsChanged(object? sender, RoutedEventArgs e)
    {
        if (_initializing)
        {
            return;
        }

        // Hardcore forces rich presence on and locks its check box; PersistFromInputs applies the
        // same rule to the saved value.
        var hardcore = HardcoreCheck.IsChecked == true;
        RichPresenceCheck.IsEnabled = !hardcore;
        if (hardcore)
        {
            RichPresenceCheck.IsChecked = true;
        }

        UpdateHardcoreNote();
        PersistFromInputs();
    }

    private void UpdateHardcoreNote()
    {
        // The note shows only when hardcore is checked and the compliance flag is false.
        var blocked = HardcoreCheck.IsChecked == true && !RetroAchievementsCompliance.HardcoreApproved;
        HardcoreNote.IsVisible = blocked;
        HardcoreNote.Text = blocked
            ? "Hardcore is pending RetroAchievements client approval. Until 5DO is recognized, the server treats hardcore unlocks as casual. Enabling it resets the current game."
            : string.Empty;
    }

    private void PersistFromInputs()
    {
        var previous = _service.Settings;
        var hardcore = HardcoreCheck.IsChecked == true;
        // Username falls back to the previous value only when Text is null; a box that is empty or
        // holds only spaces saves an empty string.
        var next = new RetroAchievementsSettings
        {
            Enabled = EnabledCheck.IsChecked == true,
            Username = UsernameBox.Text?.Trim() ?? previous.Username,
            ApiToken = previous.ApiToken,
            Hardcore = hardcore,
            ShowNotifications = UnlockNotificationsCheck.IsChecked == true,
            ShowProgressNotifications = ProgressNotificationsCheck.IsChecked == true,
            ShowRichPresence = hardcore || RichPresenceCheck.IsChecked == true,
            ShowLeaderboardNotifications = LeaderboardNotificationsCheck.IsChecked == true,
            Host = previous.Host,
        };
        _persist(next);
    }

    private void OnStateChanged(object? sender, RetroAchievementsStateEventArgs e)
    {
        if (_closed)
        {
            return;
        }

        // Posting lets this handler run on any thread, while Update runs on the UI thread.
        Dispatcher.UIThread.Post(() => Update(e.State));
    }

    private void OnNotification(object? sender, AchievementNotificationEventArgs e)
    {
        // Only error notifications reach the window, and they go to the status line.
        if (_closed || e.Notification.Kind != AchievementNotificationKind.Error)
        {
            return;
        }

        Dispatcher.UIThread.Post(() => StatusText.Text = e.Notification.Message);
    }

    private void Update(RetroAchievementsState state)
    {
        if (_closed)
        {
            return;
        }

        // Guarded so that the check box writes below are not saved back as user edits.
        _initializing = true;
        EnabledCheck.IsChecked = state.Enabled;
        HardcoreCheck.IsChecked = state.Hardcore;
        RichPresenceCheck.IsEnabled = !state.Hardcore;
        if (state.Hardcore)
        {
            RichPresenceCheck.IsChecked = true;
        }

        // Keeps the typed username when the state has none.
        UsernameBox.Text = string.IsNullOrWhiteSpace(state.Username) ? UsernameBox.Text : state.Username;
        _initializing = false;
        UpdateHardcoreNote();

        StatusText.Text = string.IsNullOrWhiteSpace(state.Error)
            ? state.Status
            : $"{state.Status} {state.Error}";
        // InvariantCulture formats the count; for example, 3 pending unlocks adds the line "3
        // pending sync".
        var pendingText = state.PendingUnlocks > 0
            ? string.Create(CultureInfo.InvariantCulture, $"\n{state.PendingUnlocks} pending sync")
            : string.Empty;
        // With a game loaded, this shows "12/40 unlocked" and "50/400 pts"; if signed in with no
        // game loaded, it shows the hardcore and softcore scores; otherwise it stays empty.
        TotalsText.Text = state.GameLoaded
            ? $"{state.UnlockedAchievements}/{state.TotalAchievements} unlocked\n{state.UnlockedPoints}/{state.TotalPoints} pts{pendingText}"
            : state.LoggedIn
                ? $"{state.Score} hardcore\n{state.SoftcoreScore} softcore{pendingText}"
                : string.Empty;
        RichPresenceText.Text = state.Enabled && RichPresenceCheck.IsChecked == true
            ? state.RichPresence
            : string.Empty;
        AchievementsList.ItemsSource = state.Achievements;
        // Falls back to the disc hash alone when a hash exists but no game is loaded.
        FooterText.Text = state.GameLoaded
            ? $"Game {state.GameId}: {state.GameTitle} | hash {state.GameHash}"
            : string.IsNullOrEmpty(state.GameHash)
                ? "No game has been hashed yet."
                : $"Disc hash {state.GameHash}";
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
