/*
 * Turns a value expression into a linked chain of condition sets and evaluates it against memory
 * each frame. Parse handles two syntaxes: a flag-and-colon form parsed directly as conditions, and
 * a legacy arithmetic form rewritten term by term into condition text first. Evaluation refreshes
 * the memory references collected during parsing, tests every set and keeps the largest measured
 * value. The result is stored in the inherited Value so that it persists. Reset clears the sets
 * and that stored value together.
 */
namespace BraraTec.Achievements.Rcheevos;

internal sealed class RcValue : RcMemRefBase {
	public string Name = string.Empty;
	public RcCondSet? Conditions;
	public RcValue? Next;

	/// <summary>
	/// Holds the parse state's reference list; UseMemRefs swaps it out. When UpdateMemRefsEnabled
	/// is false, the caller must refresh the references before evaluating.
	/// </summary>
	internal List<RcMemRefBase> MemRefs { get; private set; } = [];
	internal bool UpdateMemRefsEnabled { get; set; } = true;

	internal void UseMemRefs(List<RcMemRefBase> memrefs) { MemRefs = memrefs; }

	/// <summary>
	/// Starts with a fresh cursor and parse state, so the references collected belong to this value
	/// alone.
	/// </summary>
	internal static RcValue Parse(string memaddr) {
		var cursor = new RcCursor(memaddr);
		var parse = new RcParseState();
		return Parse(cursor, parse);
	}

	internal static RcValue Parse(RcCursor cursor, RcParseState parse) {
		var self = new RcValue();

		ParseInternal(self, cursor, parse);

		// Takes the references the conditions registered, so EvaluateTyped refreshes exactly what
		// they read.
		self.MemRefs = parse.MemRefs;

		return self;
	}

	static void ParseInternal(RcValue self, RcCursor cursor, RcParseState parse) {
		// IsValue is set for the nested condition parsing and restored at the end so an enclosing
		// parse keeps its own mode.
		var oldIsValue = parse.IsValue;
		parse.IsValue = true;

		// A colon in the second position, as in "M:0xH10", marks the condition syntax; a legacy
		// term like "0xH10*2" has none there.
		if (cursor.CharAt(1) is ':')
			ParseCondValue(self, cursor, parse);
		else
			ParseLegacyValue(self, cursor, parse);

		// if this is a conditional value, synthesize the legacy value fields
		if (self.Conditions is not null) {
			self.Name = "(unnamed)";
			self.Value.Value = 0;
			self.Value.Prior = 0;
			self.Value.MemRefType = RcMemRefType.Value;
			self.Value.Changed = false;

			// if it's floating, we actually need a float valuetype
			for (var condset = self.Conditions; condset is not null; condset = condset.Next) {
				foreach (var condition in condset.AllConditions()) {
					if (condition.Type is RcConditionType.Measured) {
						if (condition.Operand1.IsFloat) {
							self.Value.Size = RcMemSize.Float;
							self.Value.Type = RcValueType.Float;
							break;
						}
						else {
							self.Value.Size = RcMemSize.Bits32;
							self.Value.Type = RcValueType.Unsigned;
							break;
						}
					}
				}
			}
		}

		parse.IsValue = oldIsValue;
	}

	static void ParseCondValue(RcValue self, RcCursor cursor, RcParseState parse) {
		RcCondSet? last = null;

		while (true) {
			// Cleared for each set so that the check below applies to every alternative on its
			// own.
			parse.MeasuredTarget = 0;

			var cond_set = RcCondSet.Parse(cursor, parse);
			if (last is null)
				self.Conditions = cond_set;
			else
				last.Next = cond_set;

			var flag = cursor.Current;
			// A value allows no 'S' alternative groups after a set.
			if (flag is 'S' or 's')
				throw new RcParseException(RcError.InvalidValueFlag);

			// A set that left MeasuredTarget at 0 is rejected.
			if (parse.MeasuredTarget is 0)
				throw new RcParseException(RcError.MissingValueMeasured);

			last = cond_set;

			// '$' separates sets; "M:0xH10$M:0xH20" yields two linked sets.
			if (cursor.Current is not '$')
				break;

			cursor.Advance();
		}

		last!.Next = null;
	}

	/// <summary>
	/// Each '_'-separated legacy term becomes "A:" text and the final term becomes "M:". For
	/// example, "0xH10*2_0xH20" becomes "A:0xH10*2" then "M:0xH20".
	/// </summary>
	static void ParseLegacyValue(RcValue self, RcCursor cursor, RcParseState parse) {
		RcCondSet? last = null;

		// Returns '\0' past the end, so lookahead near the end of the text ends like a terminator
		// instead of throwing.
		static char index(RcCursor cur, int position) {
			// Simulate a null terminator past the end of the string.
			if ((uint)position >= (uint)cur.Text.Length)
				return '\0';
			return cur.Text[position];
		}

		while (true) {
			List<RcCondition> conditions = [];

			// The first two characters hold the flag and colon, so a term longer than 62
			// characters raises InvalidValue.
			Span<char> condSource = stackalloc char[64];
			condSource[0] = 'A';
			condSource[1] = ':';

			while (true) {
				condSource[0] = 'A';
				var condIdx = 2;
				var copying = true;

				// Copy the condition source into the buffer using the char '*'
				// literally everywhere that could contain such an operator.
				while (copying) {
					if (condIdx == condSource.Length)
						throw new RcParseException(RcError.InvalidValue);

					var c = cursor.Current;
					switch (c) {
					case '*':
						condSource[condIdx++] = '*';
						var nextPos = cursor.Position + 1;
						var next = index(cursor, nextPos);
						// "*-" consumes the '-' and switches the flag to 'B', so "0xH10*-2"
						// becomes "B:0xH10*2". A '+' is skipped only in the lookahead and is then
						// copied as an ordinary character.
						if (next is '-') {
							condSource[0] = 'B';
							cursor.Advance();
							nextPos++;
						} else if (next is '+') {
							nextPos++;
						}

						while (RcText.IsDigit(index(cursor, nextPos))) {
							nextPos++;
						}

						// A decimal point after the digits marks a float literal by inserting 'f'.
						// For example, "0xH10*1.5" becomes "A:0xH10*f1.5".
						if (index(cursor, nextPos) is '.') {
							condSource[condIdx++] = 'f';
						}
						cursor.Advance();
						continue;

					// The cursor stays on '_' here; it is consumed after the condition is parsed.
					case '_':
						copying = false;
						break;

					case '\0':
					case '$':
					case ')':
					case ':':
						// Only an 'A' term turns into Measured; a final 'B' term stays, and the
						// synthetic "M:0" below completes the value.
						if (condSource[0] is 'A')
							condSource[0] = 'M';
						copying = false;
						break;

					default:
						condSource[condIdx++] = c;
						cursor.Advance();
						break;
					}
				}

				var condSourceStr = new string(condSource[..condIdx]);
				RcCursor condCursor = new(condSourceStr);
				var condition = RcCondition.Parse(condCursor, parse);

				// Any text left unread in the rebuilt term makes the whole value invalid.
				if (condCursor.Position != condSourceStr.Length)
					throw new RcParseException(RcError.InvalidValue);

				// This is an optimization to ensure we don't preload comparisons for these
				if (condition.Type is RcConditionType.Measured && !RcCondition.IsModifying(condition.Oper))
					condition.Oper = RcOperator.None;

				RcCondition.UpdateParseState(condition, parse);

				conditions.Add(condition);

				if (cursor.Current is not '_')
					break;
				cursor.Advance();
			}

			if (conditions.Count is 0 || conditions[^1].Type is not RcConditionType.Measured) {
				// This value does not end with a Measured condition. Add a synthetic
				// "Mem = 0" condition to the end to force it to Measured.
				RcCursor condCursor = new("M:0");
				conditions.Add(RcCondition.Parse(condCursor, parse));
			}


			var cond_set = RcCondSet.FromLegacyValue(conditions);
			if (last is null)
				self.Conditions = cond_set;
			else
				last.Next = cond_set;

			last = cond_set;

			if (cursor.Current is not '$')
				break;

			cursor.Advance();
		}

		last!.Next = null;
	}

	/// <summary>
	/// Returns false when no unpaused set produced a measured value; result then stays a signed 0.
	/// </summary>
	internal bool EvaluateTyped(out RcTypedValue result, RcPeek? peek, object? userData) {
		if (UpdateMemRefsEnabled)
			RcMemRefHelpers.UpdateMemRefs(MemRefs, peek, userData!);

		result = RcTypedValue.FromSigned(0);
		var bFirstMeasure = false;

		for (var condset = Conditions; condset is not null; condset = condset.Next) {
			// Each set gets a fresh state, so a reset signalled by one set does not carry into the
			// next.
			var evalstate = new RcEvalState {
				Peek = peek,
				PeekUserData = userData,
			};

			RcCondSet.Test(condset, evalstate);

			// A paused set is neither reset nor counted toward the result.
			if (condset.IsPaused)
				continue;

			if (evalstate.WasReset)
				condset.Reset();

			// set the value to be the maximal measured value across AltGroups
			if (evalstate.MeasuredValue.Type is not RcValueType.None) {
				// The first measurement is taken as it is and later ones replace it only when
				// greater; sets measuring 5 and 9 give 9.
				if (!bFirstMeasure) {
					result = evalstate.MeasuredValue;
					bFirstMeasure = true;
				}
				else if (RcTypedValue.Compare(evalstate.MeasuredValue, result, RcOperator.Gt))
					result = evalstate.MeasuredValue;
			}
		}

		return bFirstMeasure;
	}

	internal int Evaluate(RcPeek? peek, object? userData) {
		// When nothing was measured, the previously stored value is returned again, so the last
		// result holds.
		if (EvaluateTyped(out var result, peek, userData)) {
			// Convert the value to unsigned and update the underlying uint32
			// value for debugging
			RcTypedValue.Convert(ref result, RcValueType.Unsigned);

			RcMemRefHelpers.UpdateValue(ref Value, result.U32);
		}
		else {
			result = RcTypedValue.FromUnsigned(Value.Value);
		}

		// Convert the result back to signed for the caller.
		RcTypedValue.Convert(ref result, RcValueType.Signed);
		return result.I32;
	}

	internal void Reset() {
		for (var condset = Conditions; condset is not null; condset = condset.Next)
			condset.Reset();

		Value.Value = 0;
		Value.Prior = 0;
		Value.Changed = false;
	}

	/// <summary>
	/// Only the first Measured condition found across the sets decides; it reports whether that
	/// condition requires hits.
	/// </summary>
	internal bool IsMeasuredFromHits() {
		for (var condset = Conditions; condset is not null; condset = condset.Next)
			foreach (var condition in condset.AllConditions())
				if (condition.Type is RcConditionType.Measured)
					return condition.RequiredHits is not 0;
		return false;
	}
}
