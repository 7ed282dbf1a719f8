/*
 * Keeps the active achievements and leaderboards, each stored with a numeric id and the definition
 * string it was parsed from, plus at most one rich presence script. The Activate methods parse a
 * definition, store the result and reset it. Activating again with the same text only resets the
 * existing instance, while different text replaces it. DoFrame evaluates every achievement trigger
 * and leaderboard against memory read through the supplied RcPeek and turns their state changes
 * into RcRuntimeEvent callbacks, then updates rich presence last. Reset returns every stored item
 * to its starting state but keeps all definitions.
 */
using System;
using System.Collections.Generic;

namespace BraraTec.Achievements.Rcheevos;

internal sealed class RcRuntime
{
    /// <summary>
    /// ActivateAchievement removes any entry with the same id before adding one, so entries added
    /// only through it are unique per id.
    /// </summary>
    private readonly List<RcAchievement> _achievements = new();
    private readonly List<RcLeaderboardEntry> _leaderboards = new();
    /// <summary>
    /// Set together with _richPresenceDefinition after a successful parse, and cleared together
    /// when a parse fails.
    /// </summary>
    private RcRichPresence? _richPresence;
    private string? _richPresenceDefinition;

    public IReadOnlyList<RcAchievement> Achievements => _achievements;
    public IReadOnlyList<RcLeaderboardEntry> Leaderboards => _leaderboards;

    /// <summary>
    /// Returns a parse error code instead of throwing. When the id exists with different text, the
    /// old entry is removed before parsing, so a failed parse leaves no entry for that id.
    /// </summary>
    internal RcError ActivateAchievement(uint id, string? memaddr)
    {
        foreach (var achievement in _achievements)
        {
            if (achievement.Id == id)
            {
                // Identical text keeps the already parsed trigger and only resets its progress.
                if (string.Equals(achievement.Definition, memaddr, StringComparison.Ordinal))
                {
                    achievement.Trigger.ResetTrigger();
                    return RcError.Ok;
                }

                // The loop must stop here because the list was just modified, and continuing a
                // foreach over it would throw InvalidOperationException.
                DeactivateAchievement(id);
                break;
            }
        }

        try
        {
            // Syntax errors surface as RcParseException, whose Error code is returned by the catch
            // below.
            var trigger = RcTrigger.Parse(memaddr!);
            _achievements.Add(new RcAchievement
            {
                Id = id,
                Definition = memaddr,
                Trigger = trigger,
            });
            // Resetting puts the new trigger in Waiting, so conditions that already hold on the
            // first evaluation cannot award it until they have been false once.
            trigger.ResetTrigger();
            return RcError.Ok;
        }
        catch (RcParseException exception)
        {
            return exception.Error;
        }
    }

    internal void DeactivateAchievement(uint id)
    {
        // Walking backwards keeps RemoveAt from shifting unvisited items, and removes every entry
        // with the id rather than only the first.
        for (var i = _achievements.Count - 1; i >= 0; i--)
        {
            if (_achievements[i].Id == id)
                _achievements.RemoveAt(i);
        }
    }

    /// <summary>
    /// Linear search that returns the first match, or null when the id is not active.
    /// </summary>
    internal RcAchievement? GetAchievement(uint id)
    {
        foreach (var achievement in _achievements)
        {
            if (achievement.Id == id)
                return achievement;
        }

        return null;
    }

    /// <summary>
    /// Returns false only for an unknown id. A known achievement in a non-active state reports 0 of
    /// 0, and an unobserved value (MeasuredUnknown) reports 0, so a target of 10 with nothing
    /// measured yet gives 0 of 10.
    /// </summary>
    internal bool GetAchievementMeasured(uint id, out uint measuredValue, out uint measuredTarget)
    {
        var achievement = GetAchievement(id);
        if (achievement is null)
        {
            measuredValue = 0;
            measuredTarget = 0;
            return false;
        }

        var trigger = achievement.Trigger;
        if (RcTrigger.IsActiveState(trigger.State))
        {
            measuredValue = trigger.MeasuredValue == RcTrigger.MeasuredUnknown ? 0 : trigger.MeasuredValue;
            measuredTarget = trigger.MeasuredTarget;
        }
        else
        {
            measuredValue = 0;
            measuredTarget = 0;
        }

        return true;
    }

    /// <summary>
    /// Unknown ids give an empty string, the same result as an achievement without a measured
    /// target.
    /// </summary>
    internal string FormatAchievementMeasured(uint id)
    {
        return GetAchievement(id)?.Trigger.FormatMeasured() ?? string.Empty;
    }

    internal RcError ActivateLeaderboard(uint id, string? memaddr)
    {
        // Unlike achievements, null or empty leaderboard definitions are rejected before any
        // existing entry is touched.
        if (string.IsNullOrEmpty(memaddr))
            return RcError.InvalidMemoryOperand;

        foreach (var entry in _leaderboards)
        {
            if (entry.Id == id)
            {
                if (string.Equals(entry.Definition, memaddr, StringComparison.Ordinal))
                {
                    entry.Leaderboard.Reset();
                    return RcError.Ok;
                }

                DeactivateLeaderboard(id);
                break;
            }
        }

        try
        {
            var leaderboard = RcLeaderboard.Parse(memaddr);
            _leaderboards.Add(new RcLeaderboardEntry
            {
                Id = id,
                Definition = memaddr,
                Leaderboard = leaderboard,
            });
            leaderboard.Reset();
            return RcError.Ok;
        }
        catch (RcParseException exception)
        {
            return exception.Error;
        }
    }

    internal void DeactivateLeaderboard(uint id)
    {
        for (var i = _leaderboards.Count - 1; i >= 0; i--)
        {
            if (_leaderboards[i].Id == id)
                _leaderboards.RemoveAt(i);
        }
    }

    internal RcLeaderboardEntry? GetLeaderboard(uint id)
    {
        foreach (var leaderboard in _leaderboards)
        {
            if (leaderboard.Id == id)
                return leaderboard;
        }

        return null;
    }

    /// <summary>
    /// Null and null compare equal here, so passing null when nothing is loaded just returns Ok. A
    /// failed parse discards the previously loaded script as well.
    /// </summary>
    internal RcError ActivateRichPresence(string? script)
    {
        if (string.Equals(_richPresenceDefinition, script, StringComparison.Ordinal))
        {
            _richPresence?.Reset();
            return RcError.Ok;
        }

        try
        {
            _richPresence = RcRichPresence.Parse(script!);
            _richPresenceDefinition = script;
            _richPresence.Reset();
            return RcError.Ok;
        }
        catch (RcParseException exception)
        {
            _richPresence = null;
            _richPresenceDefinition = null;
            return exception.Error;
        }
    }

    /// <summary>
    /// Empty when no script is loaded or the last activation failed.
    /// </summary>
    internal string GetRichPresence(RcPeek peek, object? userData)
    {
        return _richPresence?.GetDisplayString(peek, userData) ?? string.Empty;
    }

    public string? RichPresenceDefinition => _richPresenceDefinition;

    internal void DoFrame(RcPeek peek, object? userData, Action<RcRuntimeEvent>? eventHandler)
    {
        // Indexing from the end lets an event handler remove the entry currently being processed
        // without disturbing the entries still to come.
        for (var i = _achievements.Count - 1; i >= 0; i--)
        {
            var entry = _achievements[i];
            var trigger = entry.Trigger;
            var oldMeasuredValue = trigger.MeasuredValue;
            var oldState = trigger.State;
            var newState = trigger.Evaluate(peek, userData);
            if (newState == RcTriggerState.Reset)
            {
                eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementReset));
                // Evaluate returns Reset as a one-off signal and never stores it, so the stored
                // state is read back for the transition checks below.
                newState = trigger.State;
            }

            // Progress is reported only when the value really changed, the previous value was
            // already known, so the first reading after a reset stays silent, a target exists, the
            // value does not exceed it, and the trigger is in a state where progress matters.
            if (trigger.MeasuredValue != oldMeasuredValue
                && oldMeasuredValue != RcTrigger.MeasuredUnknown
                && trigger.MeasuredTarget != 0
                && trigger.MeasuredValue <= trigger.MeasuredTarget
                && newState is not RcTriggerState.Inactive
                && newState is not RcTriggerState.Waiting
                && newState is not RcTriggerState.Triggered)
            {
                if (trigger.MeasuredAsPercent)
                {
                    // With target 200, moving from 3 to 4 gives 1% and 2%, so an event with 2
                    // fires, while moving from 2 to 3 stays at 1% and stays silent. The 100UL
                    // keeps the multiplication from overflowing 32 bits.
                    var oldValue = (uint)(oldMeasuredValue * 100UL / trigger.MeasuredTarget);
                    var newValue = (uint)(trigger.MeasuredValue * 100UL / trigger.MeasuredTarget);
                    if (oldValue != newValue && eventHandler is not null)
                    {
                        eventHandler(new RcRuntimeEvent(entry.Id, (int)newValue, RcRuntimeEventType.AchievementProgressUpdated));
                    }
                }
                else if (eventHandler is not null)
                {
                    eventHandler(new RcRuntimeEvent(entry.Id, (int)trigger.MeasuredValue, RcRuntimeEventType.AchievementProgressUpdated));
                }
            }

            if (newState != oldState)
            {
                // Leaving Primed is reported before the event for the new state.
                if (oldState == RcTriggerState.Primed)
                {
                    eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementUnprimed));
                }

                switch (newState)
                {
                    case RcTriggerState.Triggered:
                        eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementTriggered));
                        break;
                    case RcTriggerState.Paused:
                        eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementPaused));
                        break;
                    case RcTriggerState.Primed:
                        eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementPrimed));
                        break;
                    case RcTriggerState.Active:
                        // Primed to Active produces only the Unprimed event above. Activated is
                        // reserved for leaving Waiting or Paused.
                        if (oldState is RcTriggerState.Waiting or RcTriggerState.Paused)
                        {
                            eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, 0, RcRuntimeEventType.AchievementActivated));
                        }

                        break;
                }
            }
        }

        for (var i = _leaderboards.Count - 1; i >= 0; i--)
        {
            var entry = _leaderboards[i];
            var oldState = entry.Leaderboard.State;
            var newState = entry.Leaderboard.Evaluate(out var value, peek, userData);
            // entry.Value caches the last reported value, so Updated fires only when a started
            // leaderboard's value changes. Canceled and Triggered fire once on entry to that
            // state, and other states produce no event.
            switch (newState)
            {
                case RcLeaderboardState.Started:
                    if (oldState != RcLeaderboardState.Started)
                    {
                        entry.Value = value;
                        eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, value, RcRuntimeEventType.LeaderboardStarted));
                    }
                    else if (value != entry.Value)
                    {
                        entry.Value = value;
                        eventHandler?.Invoke(new RcRuntimeEvent(entry.Id, value, RcRuntimeEventType.LeaderboardUpdated));
                    }

                    break;
                case RcLeaderboardState.Canceled:
                    if (oldState != RcLeaderboardState.Canceled && eventHandler is not null)
                    {
                        eventHandler(new RcRuntimeEvent(entry.Id, value, RcRuntimeEventType.LeaderboardCanceled));
                    }

                    break;
                case RcLeaderboardState.Triggered:
                    if (oldState != RcLeaderboardState.Triggered && eventHandler is not null)
                    {
                        eventHandler(new RcRuntimeEvent(entry.Id, value, RcRuntimeEventType.LeaderboardTriggered));
                    }

                    break;
            }
        }

        _richPresence?.Update(peek, userData);
    }

    /// <summary>
    /// Definitions and parsed objects are kept. Only hit counts, states and measured values start
    /// over.
    /// </summary>
    internal void Reset()
    {
        foreach (var achievement in _achievements)
            achievement.Trigger.ResetTrigger();

        foreach (var leaderboard in _leaderboards)
            leaderboard.Leaderboard.Reset();

        _richPresence?.Reset();
    }
}
