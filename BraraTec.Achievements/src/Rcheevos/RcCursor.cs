namespace BraraTec.Achievements.Rcheevos;

// ported from rc_parse.c rc_parse_cursor_t

/// <summary>Moving window over a text buffer used while parsing.</summary>
internal sealed class RcCursor
{
    /// <summary>
    /// Starts at position 0 of the given text.
    /// </summary>
    public RcCursor(string text)
    {
        Text = text;
    }

    /// <summary>The buffer being parsed.</summary>
    public string Text { get; }

    /// <summary>Pointer to the current byte to be tokenized.</summary>
    public int Position { get; set; }

    /// <summary>The current character.</summary>
    public char Current => Position < Text.Length ? Text[Position] : '\0';

    /// <summary>Returns whether the cursor points at the end of the buffer.</summary>
    public bool End => Position >= Text.Length;

    internal char CharAt(int offset)
    {
        int index = Position + offset;
        // Unsigned compare also maps negative indexes to the '\0' sentinel.
        return (uint)index < (uint)Text.Length ? Text[index] : '\0';
    }

    /// <summary>Advances the position by a single character.</summary>
    internal char Advance()
    {
        // Returns the consumed character, or '\0' without moving once past the end.
        return Position < Text.Length ? Text[Position++] : '\0';
    }

    internal void Skip(int count)
    {
        // Not bounds-checked; reads beyond the end still give '\0'.
        Position += count;
    }
    public override string ToString()
    {
        return Position < Text.Length ? Text.Substring(Position) : string.Empty;
    }
}
