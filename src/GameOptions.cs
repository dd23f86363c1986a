/*
 * Cleans up the extra command line from the launcher settings so each long option appears once,
 * and reads the value of one option from such a line. Both paths split the text with Tokenize and
 * find option names with OptionKey. An option written without '=' takes the next token as its
 * value when that token doesn't start with a dash.
 */
namespace VelleTia;

using System.Text;
using System.Text.Json.Serialization;

internal static class GameOptions
{
    public static string Arguments(LauncherSettings s) => LastOfEach(s.ExtraArguments.Trim());

    // Keep one value for each option name; the last one given wins.
    internal static string LastOfEach(string arguments)
    {
        // Entries with a null name are plain tokens or single-dash switches; they are never
        // removed, so they keep their order.
        var options = new List<(string? Name, string Value)>();
        var values  = Tokenize(arguments);

        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            var name  = OptionKey(value);

            // A bare option joins the following token, so "--fps 60 --fps=120" first produces the
            // entry "--fps 60".
            if (name is not null && !value.Contains('=') && i + 1 < values.Count && !values[i + 1].StartsWith('-')) value += ' ' + values[++i];

            // The later "--fps=120" then removes "--fps 60"; a kept option sits where it last
            // appeared, and "--vsync --no-vsync" keeps only "--no-vsync".
            if (name is not null) options.RemoveAll(item => item.Name == name);

            options.Add((name, value));
        }

        return string.Join(' ', options.Select(item => item.Value));
    }

    // Returns the last value for name, or null when the command line never mentions it.
    internal static string? Value(string arguments, string name)
    {
        string? result = null;
        var     values = Tokenize(arguments);

        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            // The loop runs to the end, so the last mention wins.
            if (OptionKey(value) != name) continue;

            // Surrounding quotes are trimmed from the value; a bare option reads as "true", or as
            // "false" with the no- prefix, while "--no-x=1" still returns "1".
            var equals = value.IndexOf('=');
            if (equals >= 0) result = value[(equals + 1)..].Trim('"');
            else if (i + 1 < values.Count && !values[i + 1].StartsWith('-')) result = values[++i].Trim('"');
            else result = value.StartsWith("--no-") ? "false" : "true";
        }

        return result;
    }

    private static string? OptionKey(string token)
    {
        // Single-dash and plain tokens have no key.
        if (!token.StartsWith("--")) return null;

        var name  = token[2..];
        var equal = name.IndexOf('=');
        if (equal >= 0) name = name[..equal];

        name = name.Trim('"');
        // A negated option shares its key with the plain form, so "--no-vsync" and "--vsync=1"
        // both map to "vsync"; a bare "--" gives null.
        if (name.StartsWith("no-")) name = name[3..];

        return name.Length > 0 ? name : null;
    }

    // File paths can contain spaces, so quoted text is kept together in one token.
    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var token  = new StringBuilder();
        var quoted = false;

        foreach (var character in text)
        {
            // The quote characters stay in the token, and an unmatched quote keeps the rest of the
            // text as one token.
            if (character == '"') quoted = !quoted;

            if (char.IsWhiteSpace(character) && !quoted)
            {
                if (token.Length > 0)
                {
                    tokens.Add(token.ToString());
                    token.Clear();
                }
            }
            else token.Append(character);
        }

        // Text after the last whitespace is still a token.
        if (token.Length > 0) tokens.Add(token.ToString());

        return tokens;
    }
}
