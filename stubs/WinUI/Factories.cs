// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using System.Collections.Immutable;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Microsoft.UI.Reactor;

public static class Factories
{
    // Layout
    public static PanelElement Grid(GridSize[] columns, GridSize[] rows, params Element?[] children) =>
        new() { Kind = "Grid", Layout = (columns, rows), Children = children };
    public static PanelElement VStack(double spacing, params Element?[] children) => new() { Kind = "VStack", Layout = spacing, Children = children };
    public static PanelElement HStack(double spacing, params Element?[] children) => new() { Kind = "HStack", Layout = spacing, Children = children };
    public static ScrollViewerElement ScrollViewer(Element content) => new() { Content = content };
    public static PanelElement Border(Element child) => new() { Kind = "Border", Children = [child] };
    public static PanelElement Card(Element content) => new() { Kind = "Card", Children = [content] };
    public static ExpanderElement Expander(string header, Element content, bool isExpanded = false, Action<bool>? onExpandedChanged = null) =>
        new() { Header = header, Content = content, IsExpanded = isExpanded, OnExpandedChanged = onExpandedChanged };
    public static Element Empty() => new EmptyElement();

    // Text
    public static TextElement TextBlock(string text) => new() { Text = text, Style = "Body" };
    public static TextElement Title(string text) => new() { Text = text, Style = "Title" };
    public static TextElement Subtitle(string text) => new() { Text = text, Style = "Subtitle" };
    public static TextElement BodyStrong(string text) => new() { Text = text, Style = "BodyStrong" };

    // Input
    public static ButtonElement Button(string text, Action? onClick) => new() { Text = text, OnClick = onClick };
    public static ButtonElement Button(Element content, Action? onClick) => new() { Content = content, OnClick = onClick };
    public static ButtonElement HyperlinkButton(string text, Uri? navigateUri, Action onClick) =>
        new() { Text = text, NavigateUri = navigateUri, OnClick = onClick };
    public static DropDownButtonElement DropDownButton(string text, MenuFlyout menu) => new() { Text = text, Menu = menu };
    public static TextBoxElement TextBox(string text, Action<string> onTextChanged, string? placeholderText = null, string? header = null) =>
        new() { Text = text, OnTextChanged = onTextChanged, Placeholder = placeholderText, Header = header };
    public static CheckBoxElement CheckBox(bool isChecked, Action<bool> onChanged, string label) =>
        new() { IsChecked = isChecked, OnChanged = onChanged, Label = label };
    public static ComboBoxElement ComboBox(IReadOnlyList<string> items, int selectedIndex, Action<int> onSelectionChanged) =>
        new() { Items = items, SelectedIndex = selectedIndex, OnSelectionChanged = onSelectionChanged };
    /// <summary>
    /// The value is stored exactly as given, even when it lies outside minimum to maximum, and
    /// nothing checks that minimum is below maximum. A WinUI Slider, like any RangeBase control,
    /// instead coerces its Value into the Minimum to Maximum range.
    /// </summary>
    public static SliderElement Slider(double value, double minimum, double maximum, Action<double> onValueChanged) =>
        new() { Value = value, Minimum = minimum, Maximum = maximum, OnValueChanged = onValueChanged };

    // Status
    public static InfoBarElement InfoBar(string title, string message) => new() { Title = title, Message = message };
    public static ContentDialogElement ContentDialog(string title, Element content, string primaryButtonText) =>
        new() { Title = title, Content = content, PrimaryButtonText = primaryButtonText };
    public static ProgressElement ProgressRing() => new() { Ring = true };
    public static ProgressElement Progress(double percent0to100) => new() { Percent = percent0to100 };
    public static ProgressElement ProgressIndeterminate() => new();

    // Icons
    public static IconElement Icon(Symbol symbol) => new() { Icon = symbol };
    public static IconElement Icon(IconSpec icon) => new() { Icon = icon };
    public static IconSpec FontIcon(string glyph, string fontFamily, double fontSize) => new(glyph, fontFamily, fontSize);

    // Menus and flyouts
    public static MenuFlyoutItemBase MenuItem(string text, Action onClick) => new MenuFlyoutItem(text, onClick);
    public static MenuFlyoutItemBase MenuSeparator() => new MenuFlyoutSeparator();
    public static MenuFlyout MenuItems(MenuFlyoutItemBase[] items) => new(items);
    public static FlyoutSpec ContentFlyout(Element content, FlyoutPlacementMode placement) => new(content, placement);
}

public sealed class IconSpec
{
    internal IconSpec(string glyph, string fontFamily, double fontSize) => (Glyph, FontFamily, FontSize) = (glyph, fontFamily, fontSize);
    internal string Glyph { get; }
    internal string FontFamily { get; }
    internal double FontSize { get; }
}

public sealed class MenuFlyout
{
    internal MenuFlyout(MenuFlyoutItemBase[] items) => Items = items;
    internal MenuFlyoutItemBase[] Items { get; }
}

public sealed class FlyoutSpec
{
    internal FlyoutSpec(Element content, FlyoutPlacementMode placement) => (Content, Placement) = (content, placement);
    internal Element Content { get; }
    internal FlyoutPlacementMode Placement { get; }
}

public sealed class GridSize
{
    GridSize(string unit, double value) => (Unit, Value) = (unit, value);
    internal string Unit { get; }
    internal double Value { get; }

    public static GridSize Auto { get; } = new("Auto", 1);
    public static GridSize Star(double weight) => new("Star", weight);
    public static GridSize Px(double pixels) => new("Px", pixels);
}

/// <summary>A brush named by its theme resource key.</summary>
public sealed class ThemeBrush
{
    internal ThemeBrush(string key) => Key = key;
    internal string Key { get; }
}

public static class Theme
{
    public static ThemeBrush Ref(string resourceKey) => new(resourceKey);
    public static ThemeBrush PrimaryText => Ref("TextFillColorPrimaryBrush");
    public static ThemeBrush SecondaryText => Ref("TextFillColorSecondaryBrush");
    public static ThemeBrush DisabledText => Ref("TextFillColorDisabledBrush");
    public static ThemeBrush CardStroke => Ref("CardStrokeColorDefaultBrush");
    public static ThemeBrush CardBackground => Ref("CardBackgroundFillColorDefaultBrush");
}

/// <summary>Resource overrides for one element.</summary>
public sealed class ResourceSet
{
    internal ResourceSet(ImmutableDictionary<string, ThemeBrush> items) => Items = items;
    internal ImmutableDictionary<string, ThemeBrush> Items { get; }
    public ResourceSet Set(string key, ThemeBrush brush) => new(Items.SetItem(key, brush));
}
