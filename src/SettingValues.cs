using System;
using System.Globalization;
using System.Text;

namespace VelleTia;

/// The values the game's settings persistence writes and can read back: booleans, whole and
/// floating numbers, and strings. What a value is, is what decides how it is written, so a value's
/// `typeof` travels everywhere with it; floats are always formatted in the invariant culture, and
/// written with `R` - the round-trip format - so they parse back to the same value.
internal static class SettingValues
{
    /// The value a raw TOML value token (`true`, `0.8`, `"High"`) is, or the raw text itself when
    /// it doesn't parse as any TOML value.
    public static object Parse(string raw)
    {
        try
        {
            // Whitespace around a token is not part of its value, so `true ` still reads as a
            // boolean.
            raw = raw.Trim();
            if (raw == "true") return true;
            if (raw == "false") return false;
            // Whole numbers are tried before floats, so `100` comes back as a long and `Toml`
            // writes it again without a decimal point.
            if (long.TryParse(raw.Replace("_", ""), NumberStyles.AllowLeadingSign,
                              CultureInfo.InvariantCulture, out var whole)) return whole;
            if (double.TryParse(raw.Replace("_", ""), NumberStyles.Float, CultureInfo.InvariantCulture,
                                out var floating)) return floating;
            // A literal string has no escapes, so its body is taken as it stands.
            if (raw.Length >= 2 && raw[0] == '\'' && raw[^1] == '\'') return raw[1..^1];
            if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
                return ValidEscapes(raw[1..^1]) ? Unescape(raw[1..^1]) : raw[1..^1];
            return raw;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or OverflowException)
        {
            // The trimmed text comes back, the same as when nothing parses.
            return raw;
        }
    }

    /// Whether two setting values are the same - equal, and of a comparable kind: numbers compare
    /// by value whether whole or floating, booleans and strings only with their own kind.
    public static bool Same(object a, object b) => (a, b) switch
    {
        (long x, long y) => x == y,
        (double x, double y) => x == y,
        (long x, double y) => x == y,
        (double x, long y) => x == y,
        (bool x, bool y) => x == y,
        (string x, string y) => x == y,
        _ => false,
    };

    /// How a setting value reads back the way save_to_str writes it - `true`, `0.8`, `100` - rather
    /// than C#'s capitalised `True`; strings are shown as they are.
    public static string Display(object value) => value switch
    {
        double d => d.ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => value.ToString() ?? "",
    };

    /// The value as written into a settings line - same grammar as `save_to_str`, so an entry read
    /// back parses the way the game would parse it.
    public static string Toml(object value) => value switch
    {
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        // A whole value keeps a decimal point, so it reads back as a float.
        double d => d.ToString("R", CultureInfo.InvariantCulture) is var text && double.IsInteger(d) && !text.Contains('E') ? text + ".0" : text,
        string s => Quote(s),
        _ => throw new ArgumentException("no TOML form for " + value.GetType().Name),
    };

    /// A double-quoted TOML string with the escapes a string may hold - a path to the build can
    /// carry the backslashes of a Windows path.
    public static string Quote(string text)
    {
        // Control characters are written as escapes, because TOML doesn't allow them bare in a
        // basic string.
        StringBuilder builder = new("\"");
        foreach (char c in text)
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\t': builder.Append("\\t"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                default:
                    if (c < 0x20 || c == 0x7f) builder.Append($"\\u{(int)c:X4}");
                    else builder.Append(c);
                    break;
            }
        return builder.Append('"').ToString();
    }

    /// Whether a basic string's body holds only escapes TOML has - tomlc17 rejects a `\q`, where a
    /// few other TOML parsers keep the backslash, and the line is then read verbatim.
    public static bool ValidEscapes(string body)
    {
        for (int i = 0; i < body.Length; i++)
            if (body[i] == '\\')
            {
                // A backslash at the very end of the body has no escape after it, so it is
                // reported as invalid.
                char kind = i + 1 < body.Length ? body[i + 1] : '\0';
                if (kind != '\0' && "btnfr\"\\".Contains(kind)) { i++; continue; }
                int hexDigits = kind == 'u' ? 4 : kind == 'U' ? 8 : 0;
                if (hexDigits == 0 || !TryHex(body, i + 2, hexDigits, out long code) || !IsScalar(code))
                    return false;
                // This skips the escape letter and its digits; the loop's own increment then moves
                // past the backslash.
                i += 1 + hexDigits;
            }
        return true;
    }

    /// <summary>
    /// Values from 0xD800 to 0xDFFF are surrogate halves, and `ConvertFromUtf32` would throw on
    /// them.
    /// </summary>
    private static bool IsScalar(long code) => code is <= 0x10FFFF and (< 0xD800 or > 0xDFFF);

    private static string Unescape(string body)
    {
        StringBuilder builder = new();
        for (int i = 0; i < body.Length; i++)
        {
            // A trailing lone backslash is copied as it is.
            if (body[i] != '\\' || i + 1 >= body.Length) { builder.Append(body[i]); continue; }
            char kind = body[++i];
            switch (kind)
            {
                case 'b': builder.Append('\b'); continue;
                case 't': builder.Append('\t'); continue;
                case 'n': builder.Append('\n'); continue;
                case 'f': builder.Append('\f'); continue;
                case 'r': builder.Append('\r'); continue;
                case '"': builder.Append('"'); continue;
                case '\\': builder.Append('\\'); continue;
                case 'u' when TryHex(body, i + 1, 4, out long code) && IsScalar(code): builder.Append(char.ConvertFromUtf32((int)code)); i += 4; continue;
                case 'U' when TryHex(body, i + 1, 8, out long code) && IsScalar(code): builder.Append(char.ConvertFromUtf32((int)code)); i += 8; continue;
                default: builder.Append('\\').Append(kind); continue;
            }
        }
        return builder.ToString();
    }

    private static bool TryHex(string text, int at, int count, out long value)
    {
        value = 0;
        // The length is checked first, so `AsSpan` never runs past the end of the text.
        return at + count <= text.Length
               && long.TryParse(text.AsSpan(at, count), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out value);
    }
}
