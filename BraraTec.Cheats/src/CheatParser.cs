/*
 * Turns cheat-code text into a tree of write statements and conditions. Parse splits the text into
 * lines and strips comments. It lexes each line into tokens and hands them to a fresh
 * StatementParser, which walks them by recursive descent and must consume every token up to the
 * End marker. Statements from all lines are joined into one CheatProgram. Writes carry a target
 * address and the bytes to store, and conditionals carry a tree of memory comparisons, button
 * tests and not/and/or nodes, while bare numbers are read as hexadecimal and every problem
 * surfaces as a FormatException naming a 1-based column.
 */
using System.Globalization;
using BraraTec.Input;

namespace BraraTec.Cheats;

/// <summary>
/// Stateless entry point; all per-line parsing state lives in StatementParser instances.
/// </summary>
internal static class CheatParser
{
    /// <summary>
    /// A non-empty line may hold several ';'-separated statements, and a line that parses only
    /// partly is rejected rather than truncated. Example: "8000 = 12; 8001 = 34" yields two write
    /// statements.
    /// </summary>
    internal static CheatProgram Parse(string code)
    {
        // Null, empty or whitespace-only text is rejected before any splitting.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        List<CheatStatement> statements = [];
        foreach (string line in SplitStatements(code))
        {
            // A new parser is made per line, so token positions and error columns are relative to
            // that line.
            StatementParser parser = new(Lex(line), line);
            statements.AddRange(parser.ParseLine());
            // ParseLine stops at the first statement not followed by ';', so leftovers must be
            // caught here. Example: "8000 = 1 8001 = 2" reads 8001 as a second byte value, then
            // fails at the '='.
            parser.ExpectEnd();
        }

        // Text made only of comments or blank lines reaches this point with no statements and is
        // rejected.
        return statements.Count > 0 ? new CheatProgram([.. statements]) : throw new FormatException("The cheat code has no statements.");
    }

    /// <summary>
    /// Lazily yields trimmed, comment-free lines; blank lines are dropped, so input line numbers
    /// are not kept.
    /// </summary>
    private static IEnumerable<string> SplitStatements(string code)
    {
        // CRLF and lone CR endings are folded to '\n' first so a single split handles all three
        // styles.
        string normalized = code.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        foreach (string raw in normalized.Split('\n'))
        {
            string line = StripComment(raw);
            if (line.Length > 0)
            {
                yield return line;
            }
        }
    }

    private static string StripComment(string line)
    {
        // Everything from the first '#' or '//' onward is discarded, even when it follows code on
        // the same line.
        int comment = line.IndexOf('#', StringComparison.Ordinal);
        if (comment >= 0)
        {
            line = line[..comment];
        }

        int doubleSlash = line.IndexOf("//", StringComparison.Ordinal);
        if (doubleSlash >= 0)
        {
            line = line[..doubleSlash];
        }

        return line.Trim();
    }

    /// <summary>
    /// Produces the tokens for one line and always ends the list with an End token placed at the
    /// line length, which lets the parser read Current without bounds checks.
    /// </summary>
    private static List<Token> Lex(string text)
    {
        List<Token> tokens = [];
        int index = 0;
        while (index < text.Length)
        {
            char ch = text[index];
            if (char.IsWhiteSpace(ch))
            {
                index++;
                continue;
            }

            int start = index;
            // '$' introduces a hexadecimal literal; "$ff" becomes the number 255, positioned at
            // the '$'.
            if (ch == '$')
            {
                index++;
                int digitStart = index;
                while (index < text.Length && IsHexDigit(text[index]))
                {
                    index++;
                }

                if (index == digitStart)
                {
                    throw CreateError("Expected hexadecimal digits after '$'.", start);
                }

                tokens.Add(NumberToken(text[digitStart..index], start, 16));
                continue;
            }

            // A run starting with a digit takes in all following letters and digits, so "12g" is
            // one token and is then rejected as an invalid number rather than split in two.
            if (char.IsAsciiDigit(ch))
            {
                int digitStart = index;
                while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] is 'x' or 'X'))
                {
                    index++;
                }

                tokens.Add(ParseNumberToken(text[digitStart..index], start));
                continue;
            }

            // A token starting with a letter is an identifier even when it is hex text such as
            // "ff"; the parser later decides whether it is a number.
            if (char.IsAsciiLetter(ch) || ch == '_')
            {
                int identifierStart = index;
                while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '_'))
                {
                    index++;
                }

                tokens.Add(new Token(TokenKind.Identifier, text[identifierStart..index], 0, start));
                continue;
            }

            // Two-character operators are tried before single characters so "<=" is not lexed as
            // '<' followed by '='.
            if (index + 1 < text.Length)
            {
                string two = text.Substring(index, 2);
                if (two is "==" or "!=" or "<=" or ">=")
                {
                    tokens.Add(new Token(TokenKind.Symbol, two, 0, start));
                    index += 2;
                    continue;
                }
            }

            // A lone '!' is not in this set, so it can only appear as part of "!=".
            if (ch is '(' or ')' or ';' or '<' or '=' or '>')
            {
                tokens.Add(new Token(TokenKind.Symbol, ch.ToString(), 0, start));
                index++;
                continue;
            }

            throw CreateError($"Unexpected character '{ch}'.", start);
        }

        tokens.Add(new Token(TokenKind.End, string.Empty, 0, text.Length));
        return tokens;
    }

    /// <summary>
    /// Chooses the base from a prefix: "0x10" gives 16, "0d10" gives 10, and an unprefixed run such
    /// as "10" is hexadecimal too, giving 16.
    /// </summary>
    private static Token ParseNumberToken(string text, int position)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.StartsWith("0X", StringComparison.Ordinal))
        {
            return NumberToken(text[2..], position, 16);
        }

        if (text.StartsWith("0d", StringComparison.OrdinalIgnoreCase) || text.StartsWith("0D", StringComparison.Ordinal))
        {
            return NumberToken(text[2..], position, 10);
        }

        return NumberToken(text, position, 16);
    }

    /// <summary>
    /// Values are held as ulong; text wider than 64 bits or with characters invalid for the base
    /// fails TryParse and becomes a column error. An empty digit run, as in "0x" alone, is caught
    /// first.
    /// </summary>
    private static Token NumberToken(string text, int position, int numberBase)
    {
        if (text.Length == 0)
        {
            throw CreateError("Expected a number.", position);
        }

        // None permits only decimal digits, so a decimal run containing letters, such as "0d1f",
        // fails.
        NumberStyles styles = numberBase == 16 ? NumberStyles.HexNumber : NumberStyles.None;
        return !ulong.TryParse(text, styles, CultureInfo.InvariantCulture, out ulong value)
            ? throw CreateError($"'{text}' is not a valid {(numberBase == 16 ? "hexadecimal" : "decimal")} number.", position)
            : new Token(TokenKind.Number, text, value, position);
    }

    private static bool IsHexDigit(char character) =>
        char.IsAsciiDigit(character) || character is >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// Lets the parser treat an all-hex identifier like "dead" as a number; empty text returns
    /// false.
    /// </summary>
    private static bool IsHexText(string text)
    {
        if (text.Length == 0)
        {
            return false;
        }

        foreach (char character in text)
        {
            if (!IsHexDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Messages show 1-based columns while token positions are 0-based.
    /// </summary>
    private static FormatException CreateError(string message, int position)
    {
        return new FormatException($"{message} (column {position + 1}).");
    }

    /// <summary>
    /// Appends a raw-write value big-endian in the smallest width of 1, 2 or 4 bytes that holds it,
    /// so the width follows the magnitude, not the digits typed. Example: 0x12 gives 12, 0x1234
    /// gives 12 34, 0x12345 gives 00 01 23 45, and "$00ff" gives just ff.
    /// </summary>
    private static void AppendBigEndian(List<byte> bytes, ulong value)
    {
        if (value <= byte.MaxValue)
        {
            bytes.Add((byte)value);
        }
        else if (value <= ushort.MaxValue)
        {
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)(value & 0xff));
        }
        else if (value <= uint.MaxValue)
        {
            bytes.Add((byte)(value >> 24));
            bytes.Add((byte)(value >> 16));
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)(value & 0xff));
        }
        else
        {
            throw new FormatException("A raw byte value must fit in 32 bits.");
        }
    }

    /// <summary>
    /// Encodes a value little-endian into exactly size bytes, low byte first; bits above size bytes
    /// are dropped, so callers check the range first. Example: 0x1234 with size 2 gives 34 12.
    /// </summary>
    private static byte[] Encode(ulong value, int size)
    {
        byte[] result = new byte[size];
        for (int index = 0; index < size; index++)
        {
            result[index] = (byte)(value >> (index * 8));
        }

        return result;
    }

    private enum TokenKind
    {
        Number,
        Identifier,
        Symbol,
        End,
    }

    /// <summary>
    /// Number holds the parsed value only for Number tokens and is 0 otherwise; Position is the
    /// 0-based column of the token's first character.
    /// </summary>
    private readonly record struct Token(TokenKind Kind, string Text, ulong Number, int Position);

    /// <summary>
    /// Recursive-descent parser over one line's tokens. It never moves past the End token, because
    /// no match or read accepts it.
    /// </summary>
    private sealed class StatementParser
    {
        private readonly List<Token> _tokens;
        private readonly string _source;
        /// <summary>
        /// Index of the current token; advanced only after that token's kind or text has been
        /// checked.
        /// </summary>
        private int _index;

        public StatementParser(List<Token> tokens, string source)
        {
            _tokens = tokens;
            _source = source;
        }

        private Token Current => _tokens[_index];

        /// <summary>
        /// Parses statements separated by ';', allowing a trailing ';', and returns when a
        /// statement is not followed by ';', leaving the End check to the caller.
        /// </summary>
        public List<CheatStatement> ParseLine()
        {
            List<CheatStatement> result = [];
            while (Current.Kind != TokenKind.End)
            {
                result.Add(ParseStatement());
                if (!MatchSymbol(";"))
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Keywords match case-insensitively, so "IF", "Write16" and "THEN" are accepted. Anything
        /// else that starts with a value token is a shorthand raw write.
        /// </summary>
        public CheatStatement ParseStatement()
        {
            if (MatchIdentifier("if"))
            {
                CheatCondition condition = ParseCondition();
                ExpectIdentifier("then");
                // The if body takes every remaining ';'-separated statement on the line, so "if
                // button a then 8000 = 1; 8001 = 2" makes both writes conditional. A trailing ';'
                // is consumed here, which is why ParseLine then stops.
                List<CheatStatement> body = [ParseStatement()];
                while (MatchSymbol(";") && Current.Kind != TokenKind.End)
                {
                    body.Add(ParseStatement());
                }

                // A one-statement body is stored as is; longer bodies are wrapped in a sequence.
                return new CheatConditionalStatement(condition, body.Count == 1 ? body[0] : new CheatSequenceStatement(body));
            }

            if (MatchIdentifier("write"))
            {
                return ParseRawWrite();
            }

            if (MatchIdentifier("write8"))
            {
                return ParseTypedWrite(1);
            }

            if (MatchIdentifier("write16"))
            {
                return ParseTypedWrite(2);
            }

            if (MatchIdentifier("write32"))
            {
                return ParseTypedWrite(4);
            }

            return IsValueToken()
                ? ParseShorthandWrite()
                : throw Error("Expected a write or an 'if ... then ...' statement.", Current.Position);
        }

        public void ExpectEnd()
        {
            if (Current.Kind != TokenKind.End)
            {
                throw Error($"Unexpected token '{Current.Text}'.", Current.Position);
            }
        }

        /// <summary>
        /// "write 8000 = 12 3456" stores 12 34 56 at 0x8000. The value loop stops at the first
        /// token that is not a number or hex identifier.
        /// </summary>
        private CheatWriteStatement ParseRawWrite()
        {
            uint address = ReadAddress();
            ExpectSymbol("=");
            List<byte> bytes = [];
            while (IsValueToken())
            {
                AppendBigEndian(bytes, ReadNumber());
            }

            return bytes.Count > 0
                ? new CheatWriteStatement(address, [.. bytes])
                : throw Error("A raw write needs at least one byte value.", Current.Position);
        }

        /// <summary>
        /// The value must fit size bytes and is stored little-endian. Example: "write16 100 = 1234"
        /// reads both numbers as hex and stores 34 12 at 0x100, while "write8 0 = 100" fails
        /// because 0x100 exceeds 255.
        /// </summary>
        private CheatWriteStatement ParseTypedWrite(int size)
        {
            uint address = ReadAddress();
            ExpectSymbol("=");
            ulong value = ReadNumber();
            uint maximum = size switch
            {
                1 => byte.MaxValue,
                2 => ushort.MaxValue,
                _ => uint.MaxValue,
            };

            // The error column points at the token after the value, since the value has already
            // been consumed.
            return value > maximum
                ? throw Error($"The value does not fit in {size * 8} bits.", Current.Position)
                : new CheatWriteStatement(address, Encode(value, size));
        }

        /// <summary>
        /// Same grammar and byte layout as the raw write, without the 'write' keyword: "8000 = ff"
        /// stores ff at 0x8000.
        /// </summary>
        private CheatWriteStatement ParseShorthandWrite()
        {
            uint address = ReadAddress();
            ExpectSymbol("=");
            List<byte> bytes = [];
            while (IsValueToken())
            {
                AppendBigEndian(bytes, ReadNumber());
            }

            return bytes.Count > 0
                ? new CheatWriteStatement(address, [.. bytes])
                : throw Error("A raw write needs at least one byte value.", Current.Position);
        }

        private CheatCondition ParseCondition()
        {
            return ParseOr();
        }

        /// <summary>
        /// Precedence runs not, then and, then or, with each binary level folding left: "a or b and
        /// c" parses as a or (b and c), and "a or b or c" as (a or b) or c.
        /// </summary>
        private CheatCondition ParseOr()
        {
            CheatCondition left = ParseAnd();
            while (MatchIdentifier("or"))
            {
                left = new CheatLogicalCondition(left, ParseAnd(), false);
            }

            return left;
        }

        private CheatCondition ParseAnd()
        {
            CheatCondition left = ParseUnary();
            while (MatchIdentifier("and"))
            {
                left = new CheatLogicalCondition(left, ParseUnary(), true);
            }

            return left;
        }

        /// <summary>
        /// Handles not, parentheses, button tests and memory comparisons. Without a size keyword a
        /// comparison reads 4 bytes, so "8000 == 1" equals "dword 8000 == 1".
        /// </summary>
        private CheatCondition ParseUnary()
        {
            if (MatchIdentifier("not"))
            {
                return new CheatNotCondition(ParseUnary());
            }

            if (MatchSymbol("("))
            {
                CheatCondition inner = ParseCondition();
                ExpectSymbol(")");
                return inner;
            }

            if (MatchIdentifier("button"))
            {
                return new CheatButtonCondition(ReadButton());
            }

            int size = 4;
            if (MatchIdentifier("byte"))
            {
                size = 1;
            }
            else if (MatchIdentifier("word"))
            {
                size = 2;
            }
            else if (MatchIdentifier("dword"))
            {
                size = 4;
            }

            return ParseMemoryCondition(size);
        }

        /// <summary>
        /// Reads address, operator, value, where '=' and '==' both mean equality. The value must
        /// fit the chosen size, so "byte 8000 == 100" fails because 0x100 exceeds 255.
        /// </summary>
        private CheatMemoryCondition ParseMemoryCondition(int size)
        {
            uint address = ReadAddress();
            // A non-symbol token, or a symbol such as '(' or ';', in operator position fails here.
            CheatComparison comparison = Current.Kind == TokenKind.Symbol
                ? Current.Text switch
                {
                    "==" or "=" => CheatComparison.Equal,
                    "!=" => CheatComparison.NotEqual,
                    "<" => CheatComparison.Less,
                    "<=" => CheatComparison.LessOrEqual,
                    ">" => CheatComparison.Greater,
                    ">=" => CheatComparison.GreaterOrEqual,
                    _ => throw Error("Expected a comparison operator.", Current.Position),
                }
                : throw Error("Expected a comparison operator.", Current.Position);
            // The operator token was only inspected by the switch and is consumed here.
            _index++;
            ulong value = ReadNumber();
            uint maximum = size switch
            {
                1 => byte.MaxValue,
                2 => ushort.MaxValue,
                _ => uint.MaxValue,
            };

            return value > maximum
                ? throw Error($"The comparison value does not fit in {size * 8} bits.", Current.Position)
                : new CheatMemoryCondition(address, size, comparison, (uint)value);
        }

        /// <summary>
        /// Single-letter names such as "a" or "b" look like hex but still lex as identifiers, so
        /// they reach this switch.
        /// </summary>
        private ControllerButton ReadButton()
        {
            if (Current.Kind != TokenKind.Identifier)
            {
                throw Error("Expected a button name.", Current.Position);
            }

            string name = Current.Text;
            _index++;
            // Button names ignore case. START, PAUSE and P all mean P, the pause button.
            return name.ToUpperInvariant() switch
            {
                "A" => ControllerButton.A,
                "B" => ControllerButton.B,
                "C" => ControllerButton.C,
                "START" or "PAUSE" or "P" => ControllerButton.P,
                "X" => ControllerButton.X,
                "L" => ControllerButton.L,
                "R" => ControllerButton.R,
                "UP" => ControllerButton.Up,
                "DOWN" => ControllerButton.Down,
                "LEFT" => ControllerButton.Left,
                "RIGHT" => ControllerButton.Right,
                _ => throw Error("Unknown button '" + name + "'.", Current.Position - 1),
            };
        }

        /// <summary>
        /// Addresses are read like any number, then limited to 32 bits.
        /// </summary>
        private uint ReadAddress()
        {
            ulong value = ReadNumber();
            return value > uint.MaxValue
                ? throw Error("The address must fit in 32 bits.", Current.Position)
                : (uint)value;
        }

        /// <summary>
        /// Accepts a Number token, or an identifier made only of hex digits, which is how values
        /// like "ff" that start with a letter are read. More than 16 hex digits overflow ulong and
        /// fail TryParse.
        /// </summary>
        private ulong ReadNumber()
        {
            if (Current.Kind == TokenKind.Number)
            {
                ulong number = Current.Number;
                _index++;
                return number;
            }

            if (Current.Kind == TokenKind.Identifier && IsHexText(Current.Text))
            {
                if (!ulong.TryParse(Current.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value))
                {
                    throw Error($"'{Current.Text}' is not a valid hexadecimal number.", Current.Position);
                }

                _index++;
                return value;
            }

            throw Error("Expected a number.", Current.Position);
        }

        /// <summary>
        /// True exactly for tokens ReadNumber accepts, so value loops stop at symbols, End or words
        /// such as "write".
        /// </summary>
        private bool IsValueToken()
        {
            return Current.Kind switch
            {
                TokenKind.Number => true,
                TokenKind.Identifier => IsHexText(Current.Text),
                _ => false,
            };
        }

        /// <summary>
        /// Consumes the token only on a match; the comparison ignores case.
        /// </summary>
        private bool MatchIdentifier(string text)
        {
            if (Current.Kind != TokenKind.Identifier || !string.Equals(Current.Text, text, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _index++;
            return true;
        }

        private void ExpectIdentifier(string text)
        {
            if (!MatchIdentifier(text))
            {
                throw Error($"Expected '{text}'.", Current.Position);
            }
        }

        /// <summary>
        /// Symbols compare ordinally and are consumed only on a match.
        /// </summary>
        private bool MatchSymbol(string text)
        {
            if (Current.Kind != TokenKind.Symbol || !string.Equals(Current.Text, text, StringComparison.Ordinal))
            {
                return false;
            }

            _index++;
            return true;
        }

        private void ExpectSymbol(string text)
        {
            if (!MatchSymbol(text))
            {
                throw Error($"Expected '{text}'.", Current.Position);
            }
        }

        /// <summary>
        /// Unlike CreateError, these messages also quote the whole source line.
        /// </summary>
        private FormatException Error(string message, int position)
        {
            return new FormatException($"{message} (column {position + 1}) in '{_source}'.");
        }
    }
}

/// <summary>
/// Statements are held in source order across all lines.
/// </summary>
internal sealed class CheatProgram(CheatStatement[] statements)
{
    public CheatStatement[] Statements { get; } = statements;
}

internal abstract class CheatStatement;

/// <summary>
/// Bytes are big-endian with value-dependent width for raw and shorthand writes, and fixed-size
/// little-endian for write8, write16 and write32.
/// </summary>
internal sealed class CheatWriteStatement(uint address, byte[] bytes) : CheatStatement
{
    public uint Address { get; } = address;

    public byte[] Bytes { get; } = bytes;
}

/// <summary>
/// Built only for an if body with more than one statement, in source order.
/// </summary>
internal sealed class CheatSequenceStatement(IReadOnlyList<CheatStatement> statements) : CheatStatement
{
    public IReadOnlyList<CheatStatement> Statements { get; } = statements;
}

/// <summary>
/// Action is a single statement, or a sequence when the body had several.
/// </summary>
internal sealed class CheatConditionalStatement(CheatCondition condition, CheatStatement action) : CheatStatement
{
    public CheatCondition Condition { get; } = condition;

    public CheatStatement Action { get; } = action;
}

internal abstract class CheatCondition;

/// <summary>
/// The parser sets Size to 1, 2 or 4 and checks that Value fits in that many bytes.
/// </summary>
internal sealed class CheatMemoryCondition(uint address, int size, CheatComparison comparison, uint value) : CheatCondition
{
    public uint Address { get; } = address;

    public int Size { get; } = size;

    public CheatComparison Comparison { get; } = comparison;

    public uint Value { get; } = value;
}

/// <summary>
/// Built for "button NAME", with the name mapped case-insensitively.
/// </summary>
internal sealed class CheatButtonCondition(ControllerButton button) : CheatCondition
{
    public ControllerButton Button { get; } = button;
}

/// <summary>
/// IsAnd is true for 'and' and false for 'or'.
/// </summary>
internal sealed class CheatLogicalCondition(CheatCondition left, CheatCondition right, bool isAnd) : CheatCondition
{
    public CheatCondition Left { get; } = left;

    public CheatCondition Right { get; } = right;

    public bool IsAnd { get; } = isAnd;
}

/// <summary>
/// Built for each 'not' keyword, so "not not x" nests two nodes.
/// </summary>
internal sealed class CheatNotCondition(CheatCondition inner) : CheatCondition
{
    public CheatCondition Inner { get; } = inner;
}
