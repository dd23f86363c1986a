namespace VelleTia;

/// <summary>One ComboBox entry: a label and the value behind it.</summary>
internal sealed record SettingChoice(string Label, object? Value);
