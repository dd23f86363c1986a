using System.Diagnostics.CodeAnalysis;

namespace VelleTia;

/// <summary>
/// A <c>[game]</c> setting from welmelix.toml, shown as a row of cards to pick from.
/// </summary>
internal sealed record GameSetting
(
    /// <summary>The key looked up in the settings file.</summary>
    string Key,

    /// <summary>The label at the row's left.</summary>
    string Header,

    /// <summary>The cards, in the order they lay out; each card's <see cref="SettingChoice.Value"/> is what's stored.</summary>
    SettingChoice[] Choices,

    /// <summary>Selected when welmelix.toml has no value for the key.</summary>
    object Default
)
{
    /// <summary>Additional information for the row; empty by default.</summary>
    public string Info { get; init; } = "";

    /// <summary>Computes the default from the file's values. Wins over <see cref="Default"/> when it returns a value.</summary>
    public Func<IReadOnlyDictionary<string, string>, object>? DefaultFrom { get; init; }

    /// <summary>Whether a choice is offered for the file's values; when null, every choice is offered.</summary>
    public Func<IReadOnlyDictionary<string, string>, object, bool>? Offered { get; init; }

    /// <summary>The footnote of a stored value whose card isn't offered: the card reads "label (footnote)".</summary>
    public string Unavailable { get; init; } = "";

    /// <summary>The offered cards and the index of the selected one. A stored value without an offered card gets a card of its own at the end, which is then selected.</summary>
    public (SettingChoice[] Choices, int Selected) Show(IReadOnlyDictionary<string, string> file)
    {
        var offered = Offered is { } isOffered ? Choices.Where(c => isOffered(file, c.Value)).ToArray() : Choices;
        if (!file.TryGetValue(Key, out var set))
        {
            // DefaultFrom returning null falls back to Default.
            object fallback = DefaultFrom?.Invoke(file) ?? Default;
            // If no offered card matches the default, the first card is selected. Empty offered
            // still yields index 0.
            return (offered, Math.Max(0, Array.FindIndex(offered, c => SettingValues.Same(c.Value, fallback))));
        }

        var value = SettingValues.Parse(set);
        int found = Array.FindIndex(offered, c => SettingValues.Same(c.Value, value));
        if (found >= 0) return (offered, found);

        // A value whose card isn't offered, and a value with no card at all, get a card of their own.
        var match = Array.Find(Choices, c => SettingValues.Same(c.Value, value));
        string name =
            match is not null ? $"{match.Label} ({Unavailable})" :
            $"{SettingValues.Display(value)} (set in welmelix.toml)";
        // The added card is last, so its index equals the old offered count.
        return (offered.Append(new SettingChoice(name, value)).ToArray(), offered.Length);
    }
}

/// <summary>A numeric setting stepped between a minimum and a maximum, optionally kept clear of a partner setting.</summary>
internal sealed record LevelSetting
(
    /// <summary>The key looked up in the settings file.</summary>
    string Key,

    /// <summary>The label of the row.</summary>
    string Header,

    /// <summary>The smallest and largest value the setting takes.</summary>
    double Min, double Max,

    /// <summary>The distance between two neighbouring values, counted from <see cref="Min"/>.</summary>
    double Step
)
{
    /// <summary>
    /// A tolerance in step units that absorbs floating-point error when a value should lie exactly
    /// on a step.
    /// </summary>
    private const double ImpreciseRatio = 1e-6;

    /// <summary>Additional information for the row; empty by default.</summary>
    public string Info { get; init; } = "";

    /// <summary>The key of the setting this one is kept clear of.</summary>
    public string Partner { get; init; } = "";

    /// <summary><c>true</c> when this setting stays at or above <see cref="Partner"/>, <c>false</c> when it stays at or below it.</summary>
    public bool PartnerBelow { get; init; }

    /// <summary>The value stored in <c>welmelix.toml</c>, or 0 when it's unset or not a positive finite number.</summary>
    public double Value(IReadOnlyDictionary<string, string> file)
    {
        if (!file.TryGetValue(Key, out var raw)) return 0;
        // Integer and fractional values are both accepted; strings, booleans and anything else
        // read as 0.
        double v = SettingValues.Parse(raw) switch { long n => n, double d => d, _ => 0 };
        return v > 0 && double.IsFinite(v) ? v : 0;
    }

    /// <summary>Lands a value on the nearest multiple of its step above Min, within Min and Max.</summary>
    public double Snap(double value) => Math.Clamp(Min + Math.Round((value - Min) / Step) * Step, Min, Max);

    /// <summary>One step up or down from a value. Stepping up from 0 or below Min lands on Min; stepping down from Min lands on 0.</summary>
    public double StepFrom(double value, int direction) => direction > 0
        ? !(value > 0) || value < Min ? Min
            : Min + (Math.Floor((value - Min) / Step + ImpreciseRatio) + 1) * Step is var up && up <= Max + ImpreciseRatio ? up : value
        : !(value > Min + ImpreciseRatio) ? 0
            : value > Max ? Max : Min + (Math.Ceiling((value - Min) / Step - ImpreciseRatio) - 1) * Step;

    /// <summary>Keeps a moved value on its side of the partner's value. A value of 0, or a partner of 0, is left as it is.</summary>
    public double Limit(double value, double current, double partner)
    {
        if (!(value > 0) || !(partner > 0)) return value;
        double limit = (partner - Min) / Step;
        if (PartnerBelow && value < partner)
        {
            // Rounds the partner's step index up, so the result is the lowest step at or above the
            // partner. The small tolerance keeps a partner sitting exactly on a step, such as 0.3
            // with Min 0.1 and Step 0.1, from being pushed one step higher by rounding error.
            double bound = Math.Clamp(Min + Math.Ceiling(limit - ImpreciseRatio) * Step, Min, Max);
            // When the value was moving down and the nearest allowed step is still at or above
            // where it started, it stays at current instead of rising past it.
            return value < current && bound >= current ? current : bound;
        }
        if (!PartnerBelow && value > partner)
        {
            // Rounds down to the highest step at or below the partner. The tolerance works as
            // above, so a partner on a step stays on that step.
            double bound = Math.Clamp(Min + Math.Floor(limit + ImpreciseRatio) * Step, Min, Max);
            // When the value was moving up and the allowed step is still at or below current, it
            // stays at current instead of dropping.
            return value > current && bound <= current ? current : bound;
        }
        return value;
    }
}
