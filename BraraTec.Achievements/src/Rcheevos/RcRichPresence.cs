/*
 * Parses a rich-presence script into lookup tables, value formats and an ordered chain of
 * displays, then renders it to a string each frame. Parsing makes two passes: the first collects
 * Lookup: and Format: blocks and remembers where the Display: block starts, and the second rewinds
 * to that point to build conditional displays followed by one required unconditional display.
 * Macro arguments become RcValue objects shared through the parse state, one per distinct
 * expression text. Update must run before GetDisplayString, as Evaluate does, so memory
 * references, values and hit-counting triggers are current when the first triggered display, or
 * else the last one, is rendered.
 */
using System.Text;

namespace BraraTec.Achievements.Rcheevos;

/// <summary>
/// Node of a binary search tree of inclusive ranges First..Last, with lower ranges under Left and
/// higher ones under Right; ranges in one tree never overlap.
/// </summary>
internal sealed class RcRichPresenceLookupItem
{
	public uint First;
	public uint Last;
	public string Label = string.Empty;

	public RcRichPresenceLookupItem? Left;
	public RcRichPresenceLookupItem? Right;
}

/// <summary>
/// Lookups form a singly linked list through Next; DefaultLabel is rendered when no range in the
/// tree holds the value.
/// </summary>
internal sealed class RcRichPresenceLookup
{
	public RcRichPresenceLookupItem? Root;
	public RcRichPresenceLookup? Next;
	public RcFormat Format;
	public string Name = string.Empty;
	public string DefaultLabel = string.Empty;
}

/// <summary>
/// Parts of one display form a linked list, and DisplayType picks whether Text, a lookup label or
/// the formatted Value is rendered.
/// </summary>
internal sealed class RcRichPresenceDisplayPart
{
	public RcRichPresenceDisplayPart? Next;
	public RcRichPresenceLookup? Lookup;
	public string Text = string.Empty;
	public RcFormat DisplayType;
	public RcOperand Value = new();
}

/// <summary>
/// Displays whose trigger has required hits are tested every frame in Update so their hit counts
/// advance; the rest are tested only when GetDisplayString reaches them.
/// </summary>
internal sealed class RcRichPresenceDisplay
{
	public RcRichPresenceDisplay? Next;
	public RcRichPresenceDisplayPart? Display;
	public RcTrigger Trigger = new();
	public bool HasRequiredHits;
}

internal sealed class RcRichPresence
{
	public RcRichPresenceDisplay? FirstDisplay;
	public RcRichPresenceLookup? FirstLookup;

	/// <summary>
	/// Head of the same values as ValueList, chained through their Next fields.
	/// </summary>
	public RcValue? Values;
	internal List<RcValue> ValueList { get; } = [];

	internal List<RcMemRefBase> MemRefs { get; private set; } = [];

	internal static RcRichPresence Parse(string script)
	{
		var parse = new RcParseState();

		var presence = ParseInternal(script, parse);
		// Memory references gathered while parsing are kept so Update can refresh them once per
		// frame.
		presence.MemRefs = parse.MemRefs;

		return presence;
	}

	internal void Update(RcPeek peek, object? userData)
	{
		// Memory is refreshed first so the values and triggers evaluated below read this frame's
		// data.
		RcMemRefHelpers.UpdateMemRefs(MemRefs, peek, userData);

		foreach (var value in ValueList)
		{
			if (value.EvaluateTyped(out var storage, peek, userData))
			{
				// When evaluation fails the value keeps its previous contents.
				RcMemRefHelpers.UpdateValue(ref value.Value, storage.U32);
				value.Value.Type = storage.Type;
			}
		}

		for (var display = FirstDisplay; display != null; display = display.Next)
		{
			if (display.HasRequiredHits)
				display.Trigger.Test(peek, userData);
		}
	}

	internal string GetDisplayString(RcPeek peek, object? userData)
	{
		for (var display = FirstDisplay; display != null; display = display.Next)
		{
			// The last display is the unconditional one and is returned without testing its
			// trigger.
			if (display.Next == null)
				return EvaluateDisplay(display.Display!);

			// Triggers with required hits were already tested in Update this frame, so only their
			// state is read here.
			if (!display.HasRequiredHits)
				display.Trigger.Test(peek, userData);

			if (display.Trigger.State == RcTriggerState.Triggered)
				return EvaluateDisplay(display.Display!);
		}

		return string.Empty;
	}

	internal string Evaluate(RcPeek peek, object? userData)
	{
		Update(peek, userData);
		return GetDisplayString(peek, userData);
	}

	internal void Reset()
	{
		for (var display = FirstDisplay; display != null; display = display.Next)
			display.Trigger.ResetTrigger();

		foreach (var value in ValueList)
			value.Reset();
	}

	private static RcRichPresence ParseInternal(string script, RcParseState parse)
	{
		var presence = new RcRichPresence();
		var parser = new RcLineParser(script);
		RcRichPresenceLookup? firstLookup = null;
		RcRichPresenceLookup? nextLookup = null;
		var displayStart = -1;
		var displayStartLine = 0;
		// An empty script is rejected before any line is read.
		if (script.Length == 0)
			throw new RcParseException(RcError.MissingDisplayString);

		while (!parser.End)
		{
			var line = parser.NextLine();
			if (line.Text.StartsWith("Lookup:", StringComparison.Ordinal))
			{
				// The name is the text after the 7-character prefix, so "Lookup:Level" yields
				// "Level"; ParseLookup then consumes the entries that follow.
				var lookup = new RcRichPresenceLookup { Name = line.Text[7..], Format = RcFormat.Lookup };
				if (nextLookup == null)
					firstLookup = lookup;
				else
					nextLookup.Next = lookup;
				nextLookup = lookup;

				ParseLookup(lookup, parser);
			}
			else if (line.Text.StartsWith("Format:", StringComparison.Ordinal))
			{
				var format = line.Text.Substring(7);
				// "Format:Unformatted" adds no lookup and drops the next line, so an @Unformatted
				// macro still falls through to the built-in format.
				if (format.Length == 11 && string.Equals(format, "Unformatted", StringComparison.Ordinal))
				{
					parser.NextLine();
				}
				else
				{
					var lookup = new RcRichPresenceLookup { Name = format, Format = RcFormat.Value };
					if (nextLookup == null)
						firstLookup = lookup;
					else
						nextLookup.Next = lookup;
					nextLookup = lookup;

					// The following line is consumed either way; if it is not a FormatType= line,
					// the format stays Value.
					var formatType = parser.NextLine();
					if (formatType.Text.StartsWith("FormatType=", StringComparison.Ordinal))
					{
						var formatName = formatType.Text.Substring(11);
						if (formatName.Length > 63)
							formatName = formatName.Substring(0, 63);
						lookup.Format = RcFormatter.Parse(formatName);
					}
				}
			}
			else if (line.Text.StartsWith("Display:", StringComparison.Ordinal))
			{
				// Position now points at the first line after "Display:", which the second pass
				// rewinds to; the loop below only moves the first pass past the conditional and
				// comment lines and the unconditional line.
				displayStart = parser.Position;
				displayStartLine = parser.LinesRead;

				while (!parser.End)
				{
					var skipLine = parser.NextLine();
					if (!skipLine.Text.StartsWith('?') &&
						!skipLine.Text.StartsWith("//", StringComparison.Ordinal))
					{
						break;
					}
				}
			}
		}

		presence.FirstLookup = firstLookup;
		presence.Values = null;
		presence.ValueList.Clear();

		// Without a Display: block FirstDisplay stays null and parsing fails below.
		if (displayStart >= 0)
		{
			parser.Position = displayStart;
			parser.LinesRead = displayStartLine;
			var currentLine = displayStartLine;

			RcRichPresenceDisplay? nextDisplay = null;
			var hasUnconditional = false;

			var line = parser.NextLine();

			while (true)
			{
				if (line.Text.StartsWith('?'))
				{
					// The trigger lies between the first and second '?', the display text after
					// the second, so "?0xH1234=5?In menu" gives trigger "0xH1234=5" and text "In
					// menu"; a line with only one '?' is skipped.
					var triggerEnd = line.Text.IndexOf('?', 1);
					if (triggerEnd > 0)
					{
						var display = ParseDisplay(line.Text[(triggerEnd + 1)..], parse, firstLookup);
						var triggerCursor = new RcCursor(line.Text[1..]);
						display.Trigger = RcTrigger.Parse(triggerCursor, parse);
						// The cursor starts after the first '?', so the trigger must stop exactly
						// before the second one: in the example triggerEnd is 10 and the cursor
						// must end at 9.
						if (triggerCursor.Position != triggerEnd - 1)
							throw new RcParseException(RcError.InvalidOperator);

						display.HasRequiredHits = parse.HasRequiredHits;

						if (nextDisplay == null)
							presence.FirstDisplay = display;
						else
							nextDisplay.Next = display;
						nextDisplay = display;
					}
				}
				else if (!line.Text.StartsWith("//", StringComparison.Ordinal))
				{
					// The first line that is neither conditional nor a comment is the
					// unconditional display and ends the block; lines after it are not read here.
					hasUnconditional = true;
					break;
				}

				if (parser.End)
					break;

				line = parser.NextLine();
			}

			// Reaching the end of the script without such a line is an error.
			if (!hasUnconditional)
				throw new RcParseException(RcError.MissingDisplayString);

			var unconditional = ParseDisplay(line.Text, parse, firstLookup);
			if (nextDisplay == null)
				presence.FirstDisplay = unconditional;
			else
				nextDisplay.Next = unconditional;

			parser.LinesRead = currentLine;
		}

		if (presence.FirstDisplay == null)
			throw new RcParseException(RcError.MissingDisplayString);

		presence.Values = null;
		// Variables appear in the order AllocVariable first created them.
		foreach (var up in parse.Variables)
			presence.ValueList.Add(up);

		if (presence.ValueList.Count > 0)
		{
			presence.Values = presence.ValueList[0];

			for (var i = 0; i < presence.ValueList.Count - 1; ++i)
				presence.ValueList[i].Next = presence.ValueList[i + 1];

			presence.ValueList[^1].Next = null;
		}

		// Update refreshes the shared memory references itself before evaluating, so values and
		// triggers are told not to update them.
		foreach (var value in presence.ValueList)
			value.UpdateMemRefsEnabled = false;

		for (var display = presence.FirstDisplay; display != null; display = display.Next)
			display.Trigger.UpdateMemRefsEnabled = false;

		return presence;
	}

	/// <summary>
	/// Reads "keys=label" lines until a line shorter than two characters or the end; keys are
	/// decimal or 0x-hex numbers or ranges "a-b" separated by commas, so "1,3-5=Boss" adds 1 and
	/// 3..5 labelled "Boss", and "*=label" sets the default.
	/// </summary>
	private static void ParseLookup(RcRichPresenceLookup lookup, RcLineParser parser)
	{
		while (!parser.End)
		{
			var line = parser.NextLine();
			// A comment line is skipped; any other line shorter than two characters, including an
			// empty line, ends the lookup.
			if (line.Text.StartsWith("//", StringComparison.Ordinal))
				continue;
			if (line.Text.Length < 2)
				return;

			if (line.Text.StartsWith("*=", StringComparison.Ordinal))
			{
				lookup.DefaultLabel = line.Text[2..];
				continue;
			}

			var equals = line.Text.IndexOf('=');
			if (equals < 0)
				throw new RcParseException(RcError.MissingValue);

			// The label is everything after the first '=', while keys are parsed from the start of
			// the line.
			var label = line.Text[(equals + 1)..];
			var c = new RcCursor(line.Text);
			while (true)
			{
				var first = ParseLookupNumber(c);

				var last = first;
				if (c.Current == '-')
				{
					c.Advance();
					last = ParseLookupNumber(c);
				}

				// Spaces are skipped only after a key, before the ',' or '='.
				while (c.Current == ' ')
					c.Advance();

				if (c.Current == '=')
				{
					InsertLookupItem(lookup, first, last, label);
					break;
				}

				if (c.Current != ',')
					throw new RcParseException(RcError.InvalidConstOperand);

				InsertLookupItem(lookup, first, last, label);
				c.Advance();
			}

			continue;

			uint ParseLookupNumber(RcCursor cursor)
			{
				uint value;
				// Only a lowercase "0x" prefix selects hex; "0X" goes to the decimal parser.
				if (cursor.Current == '0' && cursor.CharAt(1) == 'x')
				{
					cursor.Skip(2);
					if (!RcText.TryParseUInt32(cursor, 16, out value, out var newPosition))
						throw new RcParseException(RcError.InvalidConstOperand);
					cursor.Position = newPosition;
				}
				else
				{
					if (!RcText.TryParseUInt32(cursor, 10, out value, out var newPosition))
						throw new RcParseException(RcError.InvalidConstOperand);
					cursor.Position = newPosition;
				}

				return value;
			}
		}
	}

	/// <summary>
	/// Walks the tree to the empty child where the range belongs; overlapping an existing range
	/// throws DuplicatedValue, and a range adjacent to one with the same label merges into it, so
	/// 3..5 "Boss" plus 6 "Boss" becomes 3..6.
	/// </summary>
	private static void InsertLookupItem(RcRichPresenceLookup lookup, uint first, uint last, string label)
	{
		var item = lookup.Root;
		RcRichPresenceLookupItem? insert = null;
		var insertRight = false;

		while (item != null)
		{
			if (first > item.Last)
			{
				// item.Last + 1 cannot wrap here, because first > item.Last rules out item.Last
				// being uint.MaxValue.
				if (first == (item.Last + 1) && string.Equals(label, item.Label, StringComparison.Ordinal))
				{
					item.Last = last;
					return;
				}

				insert = item;
				insertRight = true;
				item = item.Right;
			}
			else if (last < item.First)
			{
				// item.First - 1 cannot wrap, because last < item.First rules out item.First being
				// 0.
				if (last == (item.First - 1) && string.Equals(label, item.Label, StringComparison.Ordinal))
				{
					item.First = first;
					return;
				}

				insert = item;
				insertRight = false;
				item = item.Left;
			}
			else
			{
				throw new RcParseException(RcError.DuplicatedValue);
			}
		}

		var newItem = new RcRichPresenceLookupItem
		{
			First = first,
			Last = last,
			Label = label
		};

		if (insert != null)
		{
			if (insertRight)
				insert.Right = newItem;
			else
				insert.Left = newItem;
		}
		else
		{
			lookup.Root = newItem;
		}
	}

	private static RcRichPresenceDisplay ParseDisplay(string text, RcParseState parse, RcRichPresenceLookup? firstLookup)
	{
		if (text.Length < 1)
			throw new RcParseException(RcError.MissingDisplayString);

		var display = new RcRichPresenceDisplay();
		RcRichPresenceDisplayPart? current = null;

		var index = 0;
		while (index < text.Length)
		{
			var sectionEnd = index;

			// An '@' preceded by a backslash stays in the literal text.
			while (sectionEnd < text.Length && (text[sectionEnd] != '@' || (sectionEnd != 0 && text[sectionEnd - 1] == '\\')))
				++sectionEnd;

			if (sectionEnd > index)
			{
				var part = new RcRichPresenceDisplayPart
				{
					DisplayType = RcFormat.String,
					Text = Unescape(text[index..sectionEnd]),
				};

				if (current == null)
					display.Display = part;
				else
					current.Next = part;
				current = part;
			}

			if (sectionEnd >= text.Length)
				break;

			index = ++sectionEnd;

			while (sectionEnd < text.Length && text[sectionEnd] != '(')
				++sectionEnd;

			// An '@' with no '(' after it is an error.
			if (sectionEnd >= text.Length)
				throw new RcParseException(RcError.MissingValue);

			var macro = text[index..sectionEnd];
			var part2 = new RcRichPresenceDisplayPart
			{
				DisplayType = RcFormat.UnknownMacro,
				Text = macro,
			};

			// Check for lookups first
			var lookup = firstLookup;
			// Lookups and Format: entries are searched before the built-in names, so a lookup
			// named "Score" replaces the Score format.
			while (lookup != null)
			{
				if (string.Equals(lookup.Name, macro, StringComparison.Ordinal))
				{
					part2.Lookup = lookup;
					part2.DisplayType = lookup.Format;
					part2.Text = lookup.Name;
					break;
				}

				lookup = lookup.Next;
			}

			if (lookup == null)
			{
				var format = macro switch
				{
					"Number" => RcFormat.Value,
					"Score" => RcFormat.Score,
					"Centiseconds" => RcFormat.Centisecs,
					"Seconds" => RcFormat.Seconds,
					"Minutes" => RcFormat.Minutes,
					"SecondsAsMinutes" => RcFormat.SecondsAsMinutes,
					"ASCIIChar" => RcFormat.AsciiChar,
					"UnicodeChar" => RcFormat.UnicodeChar,
					"Float1" => RcFormat.Float1,
					"Float2" => RcFormat.Float2,
					"Float3" => RcFormat.Float3,
					"Float4" => RcFormat.Float4,
					"Float5" => RcFormat.Float5,
					"Float6" => RcFormat.Float6,
					"Fixed1" => RcFormat.Fixed1,
					"Fixed2" => RcFormat.Fixed2,
					"Fixed3" => RcFormat.Fixed3,
					"Unsigned" => RcFormat.UnsignedValue,
					"Unformatted" => RcFormat.Unformatted,
					_ => (RcFormat?)null,
				};

				if (format != null)
				{
					part2.DisplayType = format.Value;
					part2.Text = macro;
				}
			}

			var argStart = sectionEnd + 1;
			var argEnd = text.IndexOf(')', argStart);
			// With no closing ')', the rest of the text from the '@' onward is kept as literal
			// text without unescaping, and the loop ends.
			if (argEnd < 0)
			{
				part2.DisplayType = RcFormat.String;
				part2.Text = text[(index - 1)..];
				part2.Lookup = null;
			}
			else
			{
				if (part2.DisplayType != RcFormat.UnknownMacro)
				{
					var expression = text[argStart..argEnd];
					// Equal expression texts share one RcValue, whose memory reference the operand
					// reads as a 32-bit address.
					var memRef = AllocVariable(expression, parse);

					part2.Value = new RcOperand
					{
						MemRef = memRef,
						Type = RcOperandType.Address,
						Size = RcMemSize.Bits32,
						MemRefAccessType = RcOperandType.Address,
					};
				}
				else
				{
					// An unknown macro keeps "Name(args)", so "@Foo(1)" renders as "[Unknown
					// macro]Foo(1)".
					part2.Text = text[index..(argEnd + 1)];
				}
			}

			if (current == null)
				display.Display = part2;
			else
				current.Next = part2;
			current = part2;

			index = (argEnd < 0) ? text.Length : (argEnd + 1);
		}

		return display;
	}

	private static RcValue AllocVariable(string expression, RcParseState parse)
	{
		foreach (var value in parse.Variables)
		{
			if (string.Equals(value.Name, expression, StringComparison.Ordinal))
				return value;
		}

		var newValue = RcValue.Parse(new RcCursor(expression), parse);
		newValue.Name = expression;

		parse.Variables.Add(newValue);
		return newValue;
	}

	private static string Unescape(string text)
	{
		if (text.IndexOf('\\') < 0)
			return text;

		var result = new StringBuilder(text.Length);
		for (var i = 0; i < text.Length; ++i)
		{
			if (text[i] != '\\' || i + 1 >= text.Length)
				result.Append(text[i]);
		}

		return result.ToString();
	}

	/// <summary>
	/// Concatenates the rendered parts, reading each macro operand from the values Update
	/// evaluated.
	/// </summary>
	private static string EvaluateDisplay(RcRichPresenceDisplayPart? part)
	{
		if (part is null)
			return string.Empty;

		var buffer = new StringBuilder();

		for (var current = part; current != null;)
		{
			switch (current.DisplayType)
			{
				case RcFormat.String:
					buffer.Append(current.Text);
					break;

				case RcFormat.Lookup:
					{
						RcOperand.Evaluate(out var value, current.Value, null);
						RcTypedValue.Convert(ref value, RcValueType.Unsigned);

						// The value is searched in the range tree by going right when above a
						// node's range and left when below; with no match the default label is
						// used.
						var label = current.Lookup?.DefaultLabel ?? string.Empty;

						var item = current.Lookup?.Root;
						while (item != null)
						{
							if (value.U32 > item.Last)
								item = item.Right;
							else if (value.U32 < item.First)
								item = item.Left;
							else
							{
								label = item.Label;
								break;
							}
						}

						buffer.Append(label);
						break;
					}

				case RcFormat.AsciiChar:
					{
						// Consecutive AsciiChar parts render as one string: a zero ends it and
						// skips the rest of the run, and codes outside 32..126 become '?', so 72,
						// 105, 0, 65 renders "Hi".
						while (current != null && current.DisplayType == RcFormat.AsciiChar)
						{
							RcOperand.Evaluate(out var value, current.Value, null);
							RcTypedValue.Convert(ref value, RcValueType.Unsigned);

							if (value.U32 == 0)
							{
								while (current.Next is { DisplayType: RcFormat.AsciiChar })
									current = current.Next;

								break;
							}

							buffer.Append((char)((value.U32 >= 32 && value.U32 < 127) ? (ushort)value.U32 : '?'));

							if (current.Next is not { DisplayType: RcFormat.AsciiChar })
								break;

							current = current.Next;
						}

						break;
					}

				case RcFormat.UnicodeChar:
					{
						while (current != null && current.DisplayType == RcFormat.UnicodeChar)
						{
							RcOperand.Evaluate(out var value, current.Value, null);
							RcTypedValue.Convert(ref value, RcValueType.Unsigned);

							if (value.U32 == 0)
							{
								while (current.Next is { DisplayType: RcFormat.UnicodeChar })
									current = current.Next;

								break;
							}

							var codePoint = value.U32;
							// Codes below 0x20, above 0xFFFF or in the surrogate range become
							// U+FFFD, so ConvertFromUtf32 always gets a valid scalar value.
							if (codePoint < 0x20 || codePoint > 0xFFFF)
								codePoint = 0xFFFD;
							if (codePoint is >= 0xD800 and <= 0xDFFF)
								codePoint = 0xFFFD;

							buffer.Append(char.ConvertFromUtf32((int)codePoint));

							if (current.Next is not { DisplayType: RcFormat.UnicodeChar })
								break;

							current = current.Next;
						}

						break;
					}

				case RcFormat.UnknownMacro:
					buffer.Append("[Unknown macro]").Append(current.Text);
					break;

				default:
					{
						RcOperand.Evaluate(out var value, current.Value, null);
						buffer.Append(RcFormatter.FormatTyped(value, current.DisplayType));
						break;
					}
			}

			// The character cases leave current on the last part of their run, so this steps past
			// the whole run.
			current = current?.Next;
		}

		return buffer.ToString();
	}

	private readonly record struct RcLine(string Text);

	/// <summary>
	/// Splits text on '\n', dropping a trailing '\r' and any "//" comment not preceded by a
	/// backslash along with the whitespace before it, so "Hi  // note" yields "Hi"; lines made only
	/// of a comment are kept whole.
	/// </summary>
	private sealed class RcLineParser(string text)
	{
		public string Text { get; } = text;

		public int Position { get; set; }
		public int LinesRead { get; set; }

		public bool End => Position >= Text.Length;

		public RcLine NextLine()
		{
			var start = Position;
			var eol = start;

			while (eol < Text.Length && Text[eol] != '\n')
				++eol;

			var chars = start;
			while (chars < eol)
			{
				if (Text[chars] == '/' && (chars + 1) < eol && Text[chars + 1] == '/' &&
					(chars <= start || Text[chars - 1] != '\\'))
				{
					break;
				}

				++chars;
			}

			if (chars == eol)
			{
				// no comments found, check for CR
				if (chars > start && Text[chars - 1] == '\r')
					--chars;
			}
			else if (chars == start)
			{
				// a line that is only a comment is kept whole so callers can recognise it
				chars = eol;
				if (chars > start && Text[chars - 1] == '\r')
					--chars;
			}
			else
			{
				// comment found, trim trailing whitespace before comment
				while (chars > start && RcText.IsSpace(Text[chars - 1]))
					--chars;
			}

			// Position moves past the newline, or stays at the end on the last line, which makes
			// End true.
			Position = eol < Text.Length && Text[eol] == '\n' ? (eol + 1) : eol;
			var line = new RcLine(Text[start..chars]);
			++LinesRead;
			return line;
		}
	}
}
