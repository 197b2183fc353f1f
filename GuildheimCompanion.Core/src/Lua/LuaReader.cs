/*
 * Parses SavedVariables text into a LuaTable of globals. Read loops over top-level assignments,
 * and Parser keeps one cursor, at, that each of its methods moves forward. Running out of text
 * part way through a value throws EndOfTextException, which Read reports as Truncated; a file
 * still being written ends up there. Any other bad text throws a FormatException carrying a line
 * number, which Read reports as Malformed. Values come back as string, double, bool, null or
 * LuaTable.
 */
using System.Globalization;
using System.Text;

namespace GuildheimCompanion.Core.Lua;

/// <summary>What reading a SavedVariables file gave: its top-level names as one table, or why not.</summary>
public sealed record LuaReadResult(ReadStatus Status, LuaTable? Globals, string? Detail = null);

/// <summary>
/// Reads the Lua the game writes into a SavedVariables file: top-level <c>Name = value</c> assignments whose values are strings,
/// numbers, booleans, nil and tables (<c>[key] = value</c>, <c>name = value</c> and positional entries, nested), with comments.
/// Numbers are read as double.
/// </summary>
public static class LuaReader
{
    public static LuaReadResult Read(string text)
    {
        var reader = new Parser(text);
        try
        {
            var globals = new LuaTable();
            while (reader.SkipSpace())
            {
                // SkipSpace has just stopped on a character that is not space, so an assignment
                // must begin here. Expect skips space again before the '='.
                var name = reader.Name() ?? throw reader.Fail("a name was expected");
                reader.Expect('=');
                globals.Set(name, reader.Value());
                // Accept does not skip space, so the space before an optional ';' is skipped here
                // first.
                reader.SkipSpace();
                reader.Accept(';');
            }
            return new LuaReadResult(ReadStatus.Ok, globals);
        }
        catch (EndOfTextException)
        {
            return new LuaReadResult(ReadStatus.Truncated, null, "the file ends part way through a value");
        }
        catch (FormatException ex)
        {
            return new LuaReadResult(ReadStatus.Malformed, null, ex.Message);
        }
    }

    private sealed class EndOfTextException : Exception;

    private sealed class Parser(string text)
    {
        private int at;

        public FormatException Fail(string what) =>
            new($"{what} at line {text.AsSpan(0, Math.Min(at, text.Length)).Count('\n') + 1}");

        /// <summary>Skips white space and comments; false at the end of the text.</summary>
        public bool SkipSpace()
        {
            while (at < text.Length)
            {
                if (char.IsWhiteSpace(text[at]))
                    at++;
                else if (string.CompareOrdinal(text, at, "--", 0, 2) == 0)
                {
                    // After "--", an opener such as [[ or [=[ starts a block comment that runs to
                    // its matching close; anything else is a comment to the end of the line. An
                    // unclosed block comment counts as truncated text.
                    at += 2;
                    if (LongBracket() is { } level)
                        LongText(level);
                    else
                        while (at < text.Length && text[at] != '\n') at++;
                }
                else
                    return true;
            }
            return false;
        }

        private char Peek()
        {
            // Every caller sees the next meaningful character. Reaching the end here means
            // truncation, not a format error.
            if (!SkipSpace()) throw new EndOfTextException();
            return text[at];
        }

        public bool Accept(char c)
        {
            if (at < text.Length && text[at] == c) { at++; return true; }
            return false;
        }

        public void Expect(char c)
        {
            if (Peek() != c) throw Fail($"'{c}' was expected");
            at++;
        }

        public string? Name()
        {
            var start = at;
            if (at < text.Length && (char.IsAsciiLetter(text[at]) || text[at] == '_'))
                while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '_')) at++;
            return at > start ? text[start..at] : null;
        }

        public object? Value()
        {
            var c = Peek();
            if (c is '"' or '\'') return QuotedString();
            if (c == '{') return Table();
            // A '[' is a value only when it opens a long string. A lone '[' falls through to Name,
            // which gives null, and is reported as not a value.
            if (c == '[' && LongBracket() is { } level) return LongText(level);
            // Comments were already consumed by SkipSpace, so a '-' here is a minus sign. A '.'
            // allows numbers like .5.
            if (c is '-' or '.' || char.IsAsciiDigit(c)) return Number();
            var start = at;
            return Name() switch
            {
                "true" => true,
                "false" => false,
                "nil" => null,
                null when start == text.Length => throw new EndOfTextException(),
                var other => throw Fail($"'{other ?? text[at].ToString()}' is not a value"),
            };
        }

        private LuaTable Table()
        {
            // Steps past '{'.
            at++;
            var table = new LuaTable();
            var positional = 0;
            while (Peek() != '}')
            {
                var start = at;
                // A '[' that is not a long bracket opens a bracketed key. LongBracket moves past
                // the opener when it does match, and the last branch rewinds to start, so [[text]]
                // is still read as a positional value.
                if (text[at] == '[' && LongBracket() is null)
                {
                    at++;
                    var key = Value() ?? throw Fail("a key cannot be nil");
                    Expect(']');
                    Expect('=');
                    table.Set(key, Value());
                }
                else if (Name() is { } name && Peek() == '=' && at + 1 < text.Length && text[at + 1] != '=')
                {
                    at++;
                    table.Set(name, Value());
                }
                else
                {
                    at = start;
                    // Positional keys are 1, 2, 3… as double, the same type as numeric keys. In
                    // {"a", [5]="b", "c"}, "a" goes to 1, "b" to 5 and "c" to 2.
                    table.Set((double)++positional, Value());
                }
                // The separator is optional before '}', so a trailing comma is allowed. Peek has
                // skipped space, so text[at] is meaningful here.
                if (Peek() is ',' or ';') at++;
                else if (text[at] != '}') throw Fail("',' or '}' was expected");
            }
            at++;
            // Counts only positional entries; the [5] in the example above is not counted.
            table.PositionalCount = positional;
            return table;
        }

        private double Number()
        {
            var start = at;
            var negative = Accept('-');
            // A '-' at the very end of the text is truncation.
            if (at == text.Length) throw new EndOfTextException();
            // Scans greedily over letters, digits, dots, and a sign right after an exponent
            // letter, then parses the whole run. For "-1.5e+3" the body is "1.5e+3", giving -1500.
            while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '.'
                       || (text[at] is '+' or '-' && text[at - 1] is 'e' or 'E' or 'p' or 'P')))
                at++;
            var body = text[(negative ? start + 1 : start)..at];
            double value;
            // "0x1F" is read as a hex integer, 31. Anything else must parse as an
            // invariant-culture double. A body of inf or nan, which can follow a minus sign, is
            // refused.
            if (body.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(body[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex))
                value = hex;
            else if (body is "inf" or "nan" || !double.TryParse(body, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw Fail($"'{text[start..at]}' is not a number");
            return negative ? -value : value;
        }

        private string QuotedString()
        {
            // Only the quote that opened the string closes it, so the other kind can appear inside
            // unescaped.
            var quote = text[at++];
            var result = new StringBuilder();
            while (true)
            {
                if (at >= text.Length) throw new EndOfTextException();
                var c = text[at++];
                if (c == quote) return result.ToString();
                // A raw newline ends the string in error. A backslash followed by a newline (the
                // '\n' case below) keeps the newline.
                if (c == '\n') throw Fail("a string runs past the end of its line");
                if (c != '\\') { result.Append(c); continue; }
                if (at >= text.Length) throw new EndOfTextException();
                c = text[at++];
                switch (c)
                {
                    case 'n': result.Append('\n'); break;
                    case 't': result.Append('\t'); break;
                    case 'r': result.Append('\r'); break;
                    case 'a': result.Append('\a'); break;
                    case 'b': result.Append('\b'); break;
                    case 'f': result.Append('\f'); break;
                    case 'v': result.Append('\v'); break;
                    case '\n': result.Append('\n'); break;
                    case '\\' or '"' or '\'': result.Append(c); break;
                    // \z skips all white space that follows it, newlines included.
                    case 'z':
                        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
                        break;
                    // \x needs two hex digits, and the byte becomes one char of that code. With
                    // fewer digits the guard fails and the default case reports a bad escape.
                    case 'x' when at + 2 <= text.Length
                                  && byte.TryParse(text.AsSpan(at, 2), NumberStyles.AllowHexSpecifier, null, out var hex):
                        result.Append((char)hex);
                        at += 2;
                        break;
                    // Reads up to three decimal digits, starting with the one just taken. "\65x"
                    // gives char 65 and leaves the cursor on 'x'. "\1234" takes 123 and leaves '4'
                    // as text.
                    case var digit when char.IsAsciiDigit(digit):
                        var end = at - 1;
                        while (end < text.Length && end < at + 2 && char.IsAsciiDigit(text[end])) end++;
                        var code = int.Parse(text.AsSpan(at - 1, end - at + 1), CultureInfo.InvariantCulture);
                        if (code > 255) throw Fail("an escape past 255");
                        result.Append((char)code);
                        at = end;
                        break;
                    default:
                        throw Fail($"'\\{c}' is not an escape");
                }
            }
        }

        /// <summary>At <c>[[</c> or <c>[==[</c>, steps past it and gives its level; otherwise stays and gives null.</summary>
        private int? LongBracket()
        {
            if (at >= text.Length || text[at] != '[') return null;
            var end = at + 1;
            while (end < text.Length && text[end] == '=') end++;
            if (end >= text.Length || text[end] != '[') return null;
            // The level is the number of '=' signs between the brackets. For "[==[" at 0, end
            // stops at 3, the level is 2, and the cursor moves to 4.
            var level = end - at - 1;
            at = end + 1;
            return level;
        }

        private string LongText(int level)
        {
            // Only a close with the same number of '=' signs ends the text, so "]]" inside [=[ …
            // ]=] is kept.
            var close = "]" + new string('=', level) + "]";
            var end = text.IndexOf(close, at, StringComparison.Ordinal);
            if (end < 0) throw new EndOfTextException();
            // A newline right after the opener is dropped, as in Lua.
            var start = at < text.Length && text[at] == '\n' ? at + 1 : at;
            at = end + close.Length;
            return text[start..end];
        }
    }
}
