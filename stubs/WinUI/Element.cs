// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using System.Collections.Immutable;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Microsoft.UI.Reactor.Core
{
    /// <summary>One node of the element tree. Layout and appearance modifiers are only stored (there are no pixels);
    /// the ones the text window uses have properties of their own.</summary>
    public abstract record Element
    {
        internal ImmutableDictionary<string, object?> Stored { get; init; } = ImmutableDictionary<string, object?>.Empty;
        internal bool Enabled { get; init; } = true;
        internal string? Automation { get; init; }
        internal IElementRef? RefBox { get; init; }
        internal Action<object, KeyRoutedEventArgs>? KeyDown { get; init; }
        internal Action<object, PointerRoutedEventArgs>? PointerReleased { get; init; }
        internal Action<DragOverArgs>? DragOver { get; init; }
        internal Action<DropArgs>? Drop { get; init; }

        internal Element Store(string name, object? value) => this with { Stored = Stored.SetItem(name, value) };
    }
}

namespace Microsoft.UI.Reactor
{
    /// <summary>Grid, VStack, HStack, Border and Card.</summary>
    public sealed record PanelElement : Element
    {
        internal string Kind { get; init; } = "";
        internal object? Layout { get; init; }
        internal Element?[] Children { get; init; } = [];
    }

    public sealed record ScrollViewerElement : Element
    {
        internal Element? Content { get; init; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; init; }
    }

    public sealed record ExpanderElement : Element
    {
        internal string Header { get; init; } = "";
        internal Element? Content { get; init; }
        internal bool IsExpanded { get; init; }
        internal Action<bool>? OnExpandedChanged { get; init; }
    }

    public sealed record EmptyElement : Element;

    /// <summary>TextBlock, Title, Subtitle and BodyStrong.</summary>
    public sealed record TextElement : Element
    {
        internal string Text { get; init; } = "";
        internal string Style { get; init; } = "";
    }

    /// <summary>Button and HyperlinkButton.</summary>
    public sealed record ButtonElement : Element
    {
        internal string? Text { get; init; }
        internal Element? Content { get; init; }
        internal Action? OnClick { get; init; }
        internal Uri? NavigateUri { get; init; }
    }

    public sealed record DropDownButtonElement : Element
    {
        internal string Text { get; init; } = "";
        internal MenuFlyout Menu { get; init; } = null!;
    }

    public sealed record TextBoxElement : Element
    {
        internal string Text { get; init; } = "";
        internal Action<string> OnTextChanged { get; init; } = null!;
        internal string? Placeholder { get; init; }
        internal string? Header { get; init; }
        internal int? MaxChars { get; init; }
    }

    public sealed record CheckBoxElement : Element
    {
        internal bool IsChecked { get; init; }
        internal Action<bool> OnChanged { get; init; } = null!;
        internal string Label { get; init; } = "";
    }

    public sealed record ComboBoxElement : Element
    {
        internal IReadOnlyList<string> Items { get; init; } = [];
        internal int SelectedIndex { get; init; }
        internal Action<int> OnSelectionChanged { get; init; } = null!;
        internal Action<ComboBox>? Configure { get; init; }
    }

    public sealed record SliderElement : Element
    {
        internal double Value { get; init; }
        internal double Minimum { get; init; }
        internal double Maximum { get; init; }
        internal Action<double> OnValueChanged { get; init; } = null!;
    }

    public sealed record InfoBarElement : Element
    {
        internal string Title { get; init; } = "";
        internal string Message { get; init; } = "";
        internal InfoBarSeverity Level { get; init; }
        public bool IsOpen { get; init; }
        public bool IsClosable { get; init; } = true;
        public string? ActionButtonContent { get; init; }
        public Action? OnActionButtonClick { get; init; }
        public Action? OnClosed { get; init; }
    }

    public sealed record ContentDialogElement : Element
    {
        internal string Title { get; init; } = "";
        internal Element? Content { get; init; }
        internal string PrimaryButtonText { get; init; } = "";
        public bool IsOpen { get; init; }
        public string CloseButtonText { get; init; } = "";
        public ContentDialogButton DefaultButton { get; init; }
        public Action<ContentDialogResult>? OnClosed { get; init; }
    }

    /// <summary>Progress (Percent set), ProgressIndeterminate and ProgressRing.</summary>
    public sealed record ProgressElement : Element
    {
        internal double? Percent { get; init; }
        internal bool Ring { get; init; }
    }

    public sealed record IconElement : Element
    {
        internal object? Icon { get; init; }
    }
}
