using System.Collections.Generic;

namespace VelleTia;

/// <summary>The player's name as the game shows it, from the settings screen's name row: cleaned of what the game
/// can't take. Empty, or nothing left, clears the key, which is the game's own "User".</summary>
static class PlayerName
{
    /// <summary>
    /// This key name is shared with the game's welmelix.toml, so renaming it here would make the game
    /// stop seeing the player's name.
    /// </summary>
    public const string Key = "user_name";
    /// <summary>The name the game shows with no key.</summary>
    public const string Default = "User";
    /// <summary>The longest name kept.</summary>
    public const int MaxLength = 15;

    /// <summary>The name row's info card.</summary>
    public const string Info =
        "The name the game shows for you (the profile's gamertag): up to 15 letters, digits and spaces, without " +
        "accents. Empty is \"User\", as before this setting. Takes effect the next time the game starts. Your save " +
        "and achievements stay as they are whatever the name: they belong to the profile, not to its name. A name " +
        "the game can't take is ignored and the game says \"User\".";

    /// <summary>The name with only ASCII letters, digits and spaces kept, up to MaxLength of them.</summary>
    public static string Clean(string? text)
    {
        var result = new System.Text.StringBuilder();
        // A null name is handled like an empty one, so Clean always returns a string and never
        // passes null on.
        var input = text ?? "";
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // The length check sits inside the condition, so characters past the fifteenth kept
            // one are skipped rather than ending the loop; for example "Ab-c d" keeps "Abc d".
            // Accented letters fail IsAsciiLetterOrDigit and are dropped, so "José" becomes "Jos".
            if ((char.IsAsciiLetterOrDigit(c) || c == ' ') && result.Length < MaxLength) result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>What is written to welmelix.toml: the cleaned name without leading and trailing spaces, or null when
    /// nothing is left (which clears the key, the game's "User").</summary>
    public static string? ForFile(string? text)
    {
        // Trim runs after Clean, so the MaxLength cap counts leading spaces: fifteen spaces
        // followed by "Bob" give an empty result and clear the key, and " Bob" is written as
        // "Bob". Trimming first would let a longer name through.
        var clean = Clean(text).Trim();
        // Null, rather than an empty string, is what tells the writer to remove the key, so the
        // game falls back to its own "User".
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>The file's name as shown in the row. Empty when the file has no name.</summary>
    public static string In(IReadOnlyDictionary<string, string> file) =>
        file.TryGetValue(Key, out var value) ? SettingValues.Display(SettingValues.Parse(value)) : "";
}
