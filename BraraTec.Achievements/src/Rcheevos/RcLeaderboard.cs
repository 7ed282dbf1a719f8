/*
 * Parses a leaderboard definition string into start, cancel and submit triggers plus a value and
 * an optional progress value, then runs them as a state machine once per frame. Parse builds a
 * cursor and parse state, and ParseInternal reads the "::"-separated fields into the components.
 * All components then share the parse state's memory-reference list. Evaluate refreshes that
 * shared list through UpdateMemRefs, tests the three triggers and moves State forward. It reports
 * the value that belongs to the new state.
 */
using System.Diagnostics.CodeAnalysis;
using static BraraTec.Achievements.Rcheevos.RcMemRefHelpers;
using static BraraTec.Achievements.Rcheevos.RcTrigger;

namespace BraraTec.Achievements.Rcheevos
{
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Part of external API.")]
    internal sealed class RcLeaderboard
    {
        public RcTrigger Start = new RcTrigger();
        public RcTrigger Cancel = new RcTrigger();
        public RcTrigger Submit = new RcTrigger();
        public RcValue Value = new RcValue();
        /// <summary>
        /// Optional: it stays null unless a non-empty "pro:" field is parsed, and when set it
        /// supplies the reported value while the leaderboard is Started.
        /// </summary>
        public RcValue? Progress;
        public RcLeaderboardState State = RcLeaderboardState.Waiting;
        /// <summary>
        /// Holds the same list object as the RcParseState used to parse this leaderboard, so
        /// Evaluate can refresh every reference the triggers and values read in one call.
        /// </summary>
        internal List<RcMemRefBase> MemRefs { get; private set; } = [];

        internal static RcLeaderboard Parse(string memaddr)
        {
            // A fresh cursor and parse state per call gives each leaderboard parsed this way its
            // own memory-reference list.
            RcCursor cursor = new RcCursor(memaddr);
            RcParseState parse = new RcParseState();

            return Parse(cursor, parse);
        }

        internal static RcLeaderboard Parse(RcCursor cursor, RcParseState parse)
        {
            RcLeaderboard self = new RcLeaderboard();
            ParseInternal(self, cursor, parse);
            // Parsing has to finish before the shared list is handed out, because each field adds
            // its references to parse.MemRefs as it is read.
            self.MemRefs = parse.MemRefs;
            self.Start.UseMemRefs(parse.MemRefs);
            self.Cancel.UseMemRefs(parse.MemRefs);
            self.Submit.UseMemRefs(parse.MemRefs);
            self.Value.UseMemRefs(parse.MemRefs);
            self.Progress?.UseMemRefs(parse.MemRefs);
            // Every component's own UpdateMemRefsEnabled flag is cleared. Evaluate updates the
            // shared list itself through UpdateMemRefs before any component is tested.
            self.Start.UpdateMemRefsEnabled = false;
            self.Cancel.UpdateMemRefsEnabled = false;
            self.Submit.UpdateMemRefsEnabled = false;
            self.Value.UpdateMemRefsEnabled = false;
            if (self.Progress != null)
            {
                self.Progress.UpdateMemRefsEnabled = false;
            }
            return self;
        }

        private static void ParseInternal(RcLeaderboard self, RcCursor cursor, RcParseState parse)
        {
            // Bit flags for the fields seen so far: 1 start, 2 cancel, 4 submit, 8 value, 16
            // progress. A flag is set only when the field has a body, so an empty field neither
            // counts as present nor blocks a later duplicate.
            int has_required = 0;

            while (true)
            {
                // The match is case-insensitive, so "STA:" is accepted as well. The field order in
                // the string is free.
                if (StartsWith(cursor, "sta:"))
                {
                    if ((has_required & 1) != 0)
                    {
                        throw new RcParseException(RcError.DuplicatedStart, null, 0);
                    }
                    cursor.Skip(4);
                    // An empty body, such as "sta:" followed directly by "::", skips parsing and
                    // leaves the default component in place.
                    if (!cursor.End && cursor.Current != ':')
                    {
                        has_required |= 1;
                        self.Start = RcTrigger.Parse(cursor, parse);
                    }
                }
                else if (StartsWith(cursor, "can:"))
                {
                    if ((has_required & 2) != 0)
                    {
                        throw new RcParseException(RcError.DuplicatedCancel, null, 0);
                    }
                    cursor.Skip(4);
                    if (!cursor.End && cursor.Current != ':')
                    {
                        has_required |= 2;
                        self.Cancel = RcTrigger.Parse(cursor, parse);
                    }
                }
                else if (StartsWith(cursor, "sub:"))
                {
                    if ((has_required & 4) != 0)
                    {
                        throw new RcParseException(RcError.DuplicatedSubmit, null, 0);
                    }
                    cursor.Skip(4);
                    if (!cursor.End && cursor.Current != ':')
                    {
                        has_required |= 4;
                        self.Submit = RcTrigger.Parse(cursor, parse);
                    }
                }
                else if (StartsWith(cursor, "val:"))
                {
                    if ((has_required & 8) != 0)
                    {
                        throw new RcParseException(RcError.DuplicatedValue, null, 0);
                    }
                    cursor.Skip(4);
                    if (!cursor.End && cursor.Current != ':')
                    {
                        has_required |= 8;
                        self.Value = RcValue.Parse(cursor, parse);
                    }
                }
                else if (StartsWith(cursor, "pro:"))
                {
                    if ((has_required & 16) != 0)
                    {
                        throw new RcParseException(RcError.DuplicatedProgress, null, 0);
                    }
                    cursor.Skip(4);
                    if (!cursor.End && cursor.Current != ':')
                    {
                        has_required |= 16;
                        self.Progress = RcValue.Parse(cursor, parse);
                    }
                }

                // A closing double quote ends the definition just like the end of the text. This
                // lets the cursor sit inside a larger quoted string.
                if (cursor.End || cursor.Current == '"')
                {
                    break;
                }

                // expect separator
                if (cursor.Current != ':' || cursor.CharAt(1) != ':')
                {
                    // This also catches any text that starts with none of the five known prefixes,
                    // because no branch above consumes it.
                    throw new RcParseException(RcError.InvalidLboardField, null, 0);
                }

                cursor.Skip(2);
            }

            // 15 covers only the four required fields, so progress may be absent. When several
            // fields are missing, only the first is reported, in the order start, cancel, submit,
            // value.
            if ((has_required & 15) != 15)
            {
                if ((has_required & 1) == 0)
                {
                    throw new RcParseException(RcError.MissingStart, null, 0);
                }
                if ((has_required & 2) == 0)
                {
                    throw new RcParseException(RcError.MissingCancel, null, 0);
                }
                if ((has_required & 4) == 0)
                {
                    throw new RcParseException(RcError.MissingSubmit, null, 0);
                }

                throw new RcParseException(RcError.MissingValue, null, 0);
            }

            self.State = RcLeaderboardState.Waiting;
        }

        /// <summary>
        /// Call this once per frame. It returns the state after this frame, and through value it
        /// returns the progress or final value, or 0 when nothing is running.
        /// </summary>
        internal RcLeaderboardState Evaluate(out int value, RcPeek peek, object userData)
        {
            // References are refreshed even when the leaderboard is inactive or disabled, so that
            // delta and prior readings stay current for the next active frame.
            UpdateMemRefs(MemRefs, peek, userData);

            switch (State)
            {
                // Inactive and Disabled never change here. They always report Inactive with value
                // 0.
                case RcLeaderboardState.Inactive:
                case RcLeaderboardState.Disabled:
                    value = 0;
                    return RcLeaderboardState.Inactive;
                default:
                    break;
            }

            bool is_active = Start.Test(peek, userData);
            bool is_cancel = Cancel.Test(peek, userData);
            bool is_submit = Submit.Test(peek, userData);

            switch (State)
            {
                // This is the re-arm rule. For example, after a Triggered frame, if start is still
                // true on the next frame, State stays Triggered and Inactive is returned. Only a
                // frame with start false moves State to Active.
                case RcLeaderboardState.Waiting:
                case RcLeaderboardState.Canceled:
                case RcLeaderboardState.Triggered:
                    // can't start until start trigger goes inactive again
                    if (is_active)
                    {
                        value = 0;
                        return RcLeaderboardState.Inactive;
                    }

                    State = RcLeaderboardState.Active;
                    break;
                case RcLeaderboardState.Active:
                    // From Active, a start that holds without cancel on the same frame either
                    // submits immediately (when submit is also true) or begins tracking (Started).
                    // Either way the progress and value accumulators are reset so counting begins
                    // fresh.
                    if (is_active && !is_cancel)
                    {
                        if (is_submit)
                        {
                            State = RcLeaderboardState.Triggered;
                        }
                        else if (!Start.IsEmpty)
                        {
                            State = RcLeaderboardState.Started;
                        }

                        Progress?.Reset();
                        Value.Reset();
                    }
                    break;
                case RcLeaderboardState.Started:
                    // Cancel is checked before submit, so a frame where both are true cancels the
                    // attempt.
                    if (is_cancel)
                    {
                        State = RcLeaderboardState.Canceled;
                    }
                    else if (is_submit)
                    {
                        State = RcLeaderboardState.Triggered;
                    }
                    break;
            }

            switch (State)
            {
                // While Started, progress is reported when present, otherwise the running value.
                // Triggered always reports Value.
                case RcLeaderboardState.Started when Progress != null:
                    value = Progress.Evaluate(peek, userData);
                    break;
                case RcLeaderboardState.Started:
                case RcLeaderboardState.Triggered:
                    value = Value.Evaluate(peek, userData);
                    break;
                default:
                    value = 0;
                    break;
            }

            return State;
        }

        internal void Reset()
        {
            // Waiting needs one frame with start false before the leaderboard becomes Active
            // again.
            State = RcLeaderboardState.Waiting;
            Start.ResetTrigger();
            Submit.ResetTrigger();
            Cancel.ResetTrigger();
            Progress?.Reset();
            Value.Reset();
        }

        internal static bool IsActiveState(RcLeaderboardState state)
        {
            // Every state other than Inactive and Disabled counts as active, including Waiting,
            // Canceled and Triggered.
            return state != RcLeaderboardState.Inactive && state != RcLeaderboardState.Disabled;
        }

        private static bool StartsWith(RcCursor cursor, string prefix)
        {
            // This bounds check prevents indexing past the end of the text when fewer characters
            // remain than the prefix needs.
            if (cursor.Position + prefix.Length > cursor.Text.Length)
            {
                return false;
            }
            for (int i = 0; i < prefix.Length; i++)
            {
                // Only the text character is lowercased, so this comparison works only because
                // every prefix passed in is already lowercase.
                if (char.ToLowerInvariant(cursor.Text[cursor.Position + i]) != prefix[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
