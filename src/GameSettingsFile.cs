using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelleTia;

/// The `welmelix.toml` settings file next to a build's executable - the game's pause menu rewrites
/// it, and the launcher shows and changes the same settings before the game starts, so it has to
/// leave the file the game keeps as it is: the comments it writes above the settings, the
/// settings it doesn't know (from a newer version), and - except the setting being changed -
/// each setting's exact bytes.
internal static class GameSettingsFile
{
    /// A document read into lines, remembering what kind of bytes joined them.
    private sealed class Text
    {
        /// <summary>
        /// The byte-order mark is remembered so that the rewritten file starts the way it did.
        /// </summary>
        public bool Bom;
        /// <summary>
        /// If any line ended in CRLF, every line is written back with CRLF.
        /// </summary>
        public bool Crlf;
        public List<string> Lines = new();
    }

    /// A statement that can hold a key - tomlc17 allows a key in the root table, in any table,
    /// and in an array of tables, so all of them are one kind here.
    private sealed record Statement(string Key, string Table, int First, int Last,
                                    int ValueCol, int ValueEnd);

    public static string PathIn(string buildDir) => Path.Combine(buildDir, "welmelix.toml");

    private static Text Split(string text)
    {
        Text result = new();
        if (text.StartsWith('\uFEFF')) { result.Bom = true; text = text[1..]; }
        string[] parts = text.Split('\n');
        // A trailing newline leaves an empty last part, and that part isn't a line of its own; an
        // empty file therefore has no lines.
        int count = parts.Length is > 0 && parts[^1].Length == 0 ? parts.Length - 1 : parts.Length;
        for (int i = 0; i < count; i++)
        {
            string line = parts[i];
            if (line.EndsWith('\r')) { line = line[..^1]; result.Crlf = true; }
            result.Lines.Add(line);
        }
        return result;
    }

    private static string Join(Text text)
    {
        StringBuilder builder = new(text.Bom ? "\uFEFF" : "");
        // Every line, including the last, is followed by a line break.
        foreach (string line in text.Lines) builder.Append(line).Append(text.Crlf ? "\r\n" : "\n");
        return builder.ToString();
    }

    /// Where a value's first byte and its end are - the end is exclusive, and may run past the
    /// value's own text into an array's `]`, so a value is copied out of its first line cut at
    /// this end, never returned as is. A basic string that never closes is parsed as one spanning
    /// the lines that follow it, as tomlc17 does - a comment on the first line of a `"""` string
    /// then shows up as one of its lines, same as to the game.
    private static (int Line, int Col) SkipValue(List<string> lines, int li, int ci)
    {
        int depth = 0;
        while (li < lines.Count)
        {
            string line = lines[li];
            if (ci >= line.Length)
            {
                // The line's end: outside brackets it ends the value; inside them the value
                // carries on onto the next line.
                if (depth == 0) return (li, line.Length);
                (li, ci) = (li + 1, 0);
                continue;
            }
            char c = line[ci];
            // Triple quotes are checked before single quotes; otherwise a `"""` would be read as
            // an empty string followed by another quote.
            if (string.CompareOrdinal(line, ci, "\"\"\"", 0, 3) == 0
                || string.CompareOrdinal(line, ci, "'''", 0, 3) == 0)
            {
                string quote = line.Substring(ci, 3);
                ci += 3;
                while (true)
                {
                    // A multi-line string that never closes runs to the end of the file.
                    if (li >= lines.Count) return LineEnd();
                    if (ci >= lines[li].Length) { (li, ci) = (li + 1, 0); continue; }
                    // a backslash escapes the character after it, so a \" in a basic string can't close one
                    if (quote[0] == '"' && lines[li][ci] == '\\') { ci += 2; continue; }
                    if (string.CompareOrdinal(lines[li], ci, quote, 0, 3) == 0)
                    {
                        ci += 3;
                        // up to two more quotes still belong to the string
                        for (int extra = 0; extra < 2 && ci < lines[li].Length && lines[li][ci] == quote[0]; extra++)
                            ci++;
                        break;
                    }
                    ci++;
                }
                // Inside brackets the scan carries on after the string, so that the array's `]`
                // ends the value.
                if (depth == 0) return (li, ci);
                continue;
            }
            if (c == '"' || c == '\'')
            {
                ci++;
                while (ci < line.Length && line[ci] != c) ci += c == '"' && line[ci] == '\\' ? 2 : 1;
                // This reads a single-line string; a string that isn't closed ends at the line's
                // end.
                ci = Math.Min(ci + 1, line.Length); // past the closing quote, unless there is none
                if (depth == 0) return (li, ci);
            }
            else if (c == '[' || c == '{') { depth++; ci++; }
            else if (c == ']' || c == '}') { depth = Math.Max(0, depth - 1); ci++; if (depth == 0) return (li, ci); }
            else if (c == '#')
            {
                // At depth 0, a comment or whitespace ends the value, which keeps a trailing `#
                // comment` out of the value.
                if (depth == 0) return (li, ci);
                ci = line.Length; // a comment in an array runs to the line's end
            }
            else if ((c == '\t' || c == ' ') && depth == 0) return (li, ci);
            else ci++;
        }
        return LineEnd();

        (int, int) LineEnd()
        {
            int last = lines.Count - 1;
            return (last, lines[^1].Length);
        }
    }

    /// A quoted or bare key at `pos` (inclusive), continuing across `.`s; `pos` is left on the `=`.
    private static bool ParseKey(string line, ref int pos, out string key)
    {
        StringBuilder builder = new();
        key = "";
        for (; ; ) // key = simple-key *("." simple-key)
        {
            while (pos < line.Length && (line[pos] == '\t' || line[pos] == ' ')) pos++;
            if (pos >= line.Length) return false;
            if (line[pos] is '"' or '\'')
            {
                // A quoted key part ends at the next quote of the same kind, and escapes inside it
                // are not processed.
                int end = line.IndexOf(line[pos], pos + 1);
                if (end < 0) return false;
                builder.Append(line, pos + 1, end - pos - 1);
                pos = end + 1;
            }
            else
            {
                int keyEnd = pos;
                while (keyEnd < line.Length
                       && (char.IsAsciiLetterOrDigit(line[keyEnd]) || line[keyEnd] is '-' or '_'))
                    keyEnd++;
                if (keyEnd == pos) return false;
                builder.Append(line, pos, keyEnd - pos);
                pos = keyEnd;
            }
            while (pos < line.Length && (line[pos] == '\t' || line[pos] == ' ')) pos++;
            // A key made of dotted parts is recorded as one string, for example `a.b`, which never
            // matches a root setting.
            if (pos >= line.Length || line[pos] != '.') break;
            builder.Append('.');
            pos++;
        }
        key = builder.ToString();
        // A key part followed by anything other than `=` means the line is not a key statement.
        return pos < line.Length && line[pos] == '=';
    }

    private static List<Statement> Scan(List<string> lines, out int firstTable)
    {
        List<Statement> result = new();
        string table = "";
        firstTable = lines.Count;
        for (int i = 0; i < lines.Count; )
        {
            string line = lines[i];
            int pos = 0;
            while (pos < line.Length && (line[pos] == '\t' || line[pos] == ' ')) pos++;
            if (pos >= line.Length || line[pos] == '#') { i++; continue; }
            if (line[pos] == '[')
            {
                // Only the first table header is recorded, because that is where new root keys
                // have to go.
                if (firstTable == lines.Count) firstTable = i;
                int close = line.IndexOf(']', pos);
                // An array of tables, or a header without a `]`, gets a table name that no real
                // table has, so its keys are never counted as root keys.
                table = line.AsSpan(pos).StartsWith("[[") || close < 0
                    ? "\u0001"
                    : line[(pos + 1)..close].Trim();
                i++;
                continue;
            }
            int afterKey = pos;
            if (!ParseKey(line, ref afterKey, out string key)) { i++; continue; }
            int valueStart = afterKey + 1;
            while (valueStart < line.Length && (line[valueStart] == '\t' || line[valueStart] == ' '))
                valueStart++;
            var (last, valueEnd) = SkipValue(lines, i, valueStart);
            result.Add(new Statement(key, table, i, last, valueStart, valueEnd));
            // The scan continues after the value's last line.
            i = last + 1; // a multi-line array or """ string holds statements-shaped text it doesn't own
        }
        return result;
    }

    /// Reads the root-table settings out of the file as the raw text of their values; a missing
    /// file holds none.
    public static Dictionary<string, string> Read(string path)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        Text text = Split(File.ReadAllText(path));
        foreach (var statement in Scan(text.Lines, out _))
        {
            // Inside a table a key belongs to that table, which this isn't; a later statement
            // for the same key wins.
            if (statement.Table.Length > 0) continue;
            // `ValueEnd` may lie past the text of its line, so it is clamped before slicing.
            int valueEnd = Math.Min(statement.ValueEnd, text.Lines[statement.Last].Length);
            result[statement.Key] = statement.First == statement.Last
                ? text.Lines[statement.First][statement.ValueCol..valueEnd]
                : string.Join('\n', text.Lines.Skip(statement.First).Take(statement.Last - statement.First)
                      .Append(text.Lines[statement.Last][..valueEnd]))[statement.ValueCol..];
        }
        return result;
    }

    /// Rewrites the settings in the file: a setting already there keeps its line and its
    /// statement ends where it always did (a broken basic string that opened and closed on its
    /// own line is written as the literal string it was meant to be - `load_from_str` would
    /// discard the whole file over a backslash in a path, to the player, silently); a new one
    /// joins the rest, above the first table.
    public static void Set(string path, IReadOnlyDictionary<string, object> values)
    {
        // A missing file is treated as empty text; a comment line is then added, and the new
        // settings go under it.
        byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : Array.Empty<byte>();
        string current;
        // Decoding in throwing mode refuses a file that isn't UTF-8, instead of writing
        // replacement characters back into it.
        try { current = new UTF8Encoding(false, true).GetString(before); }
        catch (DecoderFallbackException)
        {
            throw new IOException(path + " isn't UTF-8 text; it was left as it is");
        }
        Text text = Split(current);
        if (text.Lines.Count == 0) text.Lines.Add("# Settings of the game, kept by its pause menu and the launcher");
        HashSet<string> written = new(StringComparer.Ordinal);
        List<Statement> statements = Scan(text.Lines, out _);
        // Going from the last statement back to the first keeps the line numbers of earlier
        // statements valid while lines are removed.
        for (int i = statements.Count - 1; i >= 0; i--)
        {
            var (key, table, first, last, valueCol, valueEnd) = statements[i];
            if (table.Length == 0 && values.TryGetValue(key, out object? value))
            {
                string here = text.Lines[last];
                // Whatever followed the value on its last line, such as a comment, is kept after
                // the new value.
                string afterValue = here[Math.Min(valueEnd, here.Length)..];
                text.Lines[first] = text.Lines[first][..valueCol] + SettingValues.Toml(value) + afterValue;
                // The remaining lines of a multi-line value are dropped, so the new value fits on
                // one line.
                text.Lines.RemoveRange(first + 1, last - first);
                written.Add(key);
                continue;
            }
            if (first != last) continue; // a multi-line value - left as it is
            string? literal = LiteralForBrokenString(text.Lines[first], valueCol);
            if (literal != null) text.Lines[first] = literal;
        }
        // The edits moved the lines, so the first table is found again; new settings go above
        // it, where they stay root keys.
        Scan(text.Lines, out int firstTable);
        // Settings that were not already in the file are added in the dictionary's order, each as
        // `key = value`.
        text.Lines.InsertRange(firstTable, values.Where(kv => !written.Contains(kv.Key))
                                                 .Select(kv => kv.Key + " = " + SettingValues.Toml(kv.Value)));
        // The file is always written without a BOM, even when the one read had one.
        WriteDurably(path, new UTF8Encoding(false).GetBytes(Join(text)));
    }

    /// Takes the settings out of the file - the ones a version doesn't know how to write - so the
    /// game finds nothing for them and uses its defaults.
    public static void Remove(string path, params string[] keys)
    {
        if (!File.Exists(path)) return;
        string current;
        try { current = new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); }
        catch (DecoderFallbackException)
        {
            throw new IOException(path + " isn't UTF-8 text; it was left as it is");
        }
        Text text = Split(current);
        List<Statement> statements = Scan(text.Lines, out _);
        bool changed = false;
        for (int i = statements.Count - 1; i >= 0; i--)
        {
            var (key, table, first, last, _, _) = statements[i];
            // Only root-table keys are removed; a key of the same name inside a table is kept.
            if (table.Length != 0 || !keys.Contains(key)) continue;
            // Removing from the back keeps the indices of earlier statements valid.
            text.Lines.RemoveRange(first, last - first + 1);
            changed = true;
        }
        // The file is rewritten only when something was actually removed.
        if (changed) WriteDurably(path, new UTF8Encoding(false).GetBytes(Join(text)));
    }

    /// The literal-string line for a basic string that opens and closes on its own line - a path
    /// with backslashes, the one way a settings string breaks - or null when the line is left as
    /// it stands: a `"""` string, a body holding a quote that a literal string can't hold, one
    /// followed by anything but a comment, or one whose escapes are all valid.
    private static string? LiteralForBrokenString(string line, int valueCol)
    {
        if (valueCol >= line.Length || line[valueCol] != '"'
            || string.CompareOrdinal(line, valueCol, "\"\"\"", 0, 3) == 0) return null;
        // The last quote on the line is taken as the string's close, so the check below decides
        // whether anything other than a comment comes after it.
        int close = line.LastIndexOf('"');
        if (close <= valueCol) return null;
        string body = line[(valueCol + 1)..close];
        string afterValue = line[(close + 1)..].Trim();
        // A quote of either kind in the body would break a literal string, and a body whose
        // escapes are valid already parses, so both are left alone.
        if (body.IndexOfAny(new[] { '"', '\'' }) >= 0 || afterValue.Length > 0 && afterValue[0] != '#'
                                                      || SettingValues.ValidEscapes(body))
            return null;
        return line[..valueCol] + "'" + body + "'" + line[(close + 1)..];
    }

    /// Written to a file beside this one and moved over it in one step, so a cut-short write
    /// never leaves the game's file half written.
    private static void WriteDurably(string path, byte[] bytes)
    {
        // The process id in the temporary file's name keeps two launchers from writing to the same
        // temporary file.
        string temporary = $"{path}.launcher-{Environment.ProcessId}.tmp";
        try
        {
            using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // The bytes reach the disk before the move, so the renamed file is never missing
                // its contents.
                stream.Flush(flushToDisk: true);
            }
            // The move replaces the existing file in one step.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed on any failure, and the original exception is
            // rethrown.
            try { File.Delete(temporary); }
            catch (IOException) { } // the primary error is what matters
            throw;
        }
    }
}
