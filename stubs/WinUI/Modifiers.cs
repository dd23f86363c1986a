// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using System.Collections.Immutable;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Microsoft.UI.Reactor;

/// <summary>Modifiers return a copy of the element, of the receiver's own type.</summary>
public static class ElementModifiers
{
    static T Store<T>(T e, string name, object? value) where T : Element => (T)e.Store(name, value);

    // Placement and size
    public static T Grid<T>(this T e, int row, int column, int rowSpan = 1, int columnSpan = 1) where T : Element =>
        Store(e, nameof(Grid), (row, column, rowSpan, columnSpan));
    public static T Margin<T>(this T e, double left, double top, double right, double bottom) where T : Element =>
        Store(e, nameof(Margin), (left, top, right, bottom));
    public static T Padding<T>(this T e, double uniform) where T : Element => Store(e, nameof(Padding), (uniform, uniform, uniform, uniform));
    public static T Padding<T>(this T e, double left, double top, double right, double bottom) where T : Element =>
        Store(e, nameof(Padding), (left, top, right, bottom));
    public static T Width<T>(this T e, double width) where T : Element => Store(e, nameof(Width), width);
    public static T Height<T>(this T e, double height) where T : Element => Store(e, nameof(Height), height);
    public static T MinWidth<T>(this T e, double width) where T : Element => Store(e, nameof(MinWidth), width);
    public static T MaxWidth<T>(this T e, double width) where T : Element => Store(e, nameof(MaxWidth), width);
    public static T MaxHeight<T>(this T e, double height) where T : Element => Store(e, nameof(MaxHeight), height);
    public static T HAlign<T>(this T e, HorizontalAlignment alignment) where T : Element => Store(e, nameof(HAlign), alignment);
    public static T VAlign<T>(this T e, VerticalAlignment alignment) where T : Element => Store(e, nameof(VAlign), alignment);
    public static T HorizontalContentAlignment<T>(this T e, HorizontalAlignment alignment) where T : Element =>
        Store(e, nameof(HorizontalContentAlignment), alignment);

    // Appearance
    public static T Background<T>(this T e, ThemeBrush brush) where T : Element => Store(e, nameof(Background), brush);
    public static T Foreground<T>(this T e, ThemeBrush brush) where T : Element => Store(e, nameof(Foreground), brush);
    public static T BorderBrush<T>(this T e, ThemeBrush brush) where T : Element => Store(e, nameof(BorderBrush), brush);
    public static T BorderThickness<T>(this T e, double thickness) where T : Element => Store(e, nameof(BorderThickness), thickness);
    public static T CornerRadius<T>(this T e, double radius) where T : Element => Store(e, nameof(CornerRadius), radius);
    public static T Resources<T>(this T e, Func<ResourceSet, ResourceSet> resources) where T : Element =>
        Store(e, nameof(Resources), resources(new ResourceSet(ImmutableDictionary<string, ThemeBrush>.Empty)));
    public static T AccentButton<T>(this T e) where T : Element => Store(e, nameof(AccentButton), true);

    // Text
    public static T TextWrapping<T>(this T e, TextWrapping wrapping) where T : Element => Store(e, nameof(TextWrapping), wrapping);
    public static T TextTrimming<T>(this T e, TextTrimming trimming) where T : Element => Store(e, nameof(TextTrimming), trimming);
    public static T FontFamily<T>(this T e, string family) where T : Element => Store(e, nameof(FontFamily), family);
    public static T FontSize<T>(this T e, double size) where T : Element => Store(e, nameof(FontSize), size);
    public static T IsTextSelectionEnabled<T>(this T e, bool enabled) where T : Element => Store(e, nameof(IsTextSelectionEnabled), enabled);
    public static T MaxLines<T>(this T e, int lines) where T : Element => Store(e, nameof(MaxLines), lines);

    // Behaviour and identity
    public static T IsEnabled<T>(this T e, bool enabled) where T : Element => (T)((Element)e with { Enabled = enabled });
    public static T AutomationName<T>(this T e, string name) where T : Element => (T)((Element)e with { Automation = name });
    public static T ToolTip<T>(this T e, string text) where T : Element => Store(e, nameof(ToolTip), text);
    public static T WithKey<T>(this T e, string key) where T : Element => Store(e, nameof(WithKey), key);
    public static T WithFlyout<T>(this T e, FlyoutSpec flyout) where T : Element => Store(e, nameof(WithFlyout), flyout);
    public static T Ref<T, TControl>(this T e, ElementRef<TControl> elementRef) where T : Element where TControl : class =>
        (T)((Element)e with { RefBox = elementRef });

    // Events
    public static T OnPreviewKeyDown<T>(this T e, Action<object, KeyRoutedEventArgs> handler) where T : Element =>
        (T)((Element)e with { KeyDown = handler });
    public static T OnPointerCaptureLost<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element =>
        Store(e, nameof(OnPointerCaptureLost), handler);
    public static T OnPointerReleased<T>(this T e, Action<object, PointerRoutedEventArgs> handler) where T : Element =>
        (T)((Element)e with { PointerReleased = handler });
    public static T OnDragOver<T>(this T e, Action<DragOverArgs> handler) where T : Element => (T)((Element)e with { DragOver = handler });
    public static T OnDrop<T>(this T e, Action<DropArgs> handler, DragOperations accepted) where T : Element =>
        Store((T)((Element)e with { Drop = handler }), "DropOperations", accepted);

    // Control-specific
    public static InfoBarElement Severity(this InfoBarElement e, InfoBarSeverity severity) => e with { Level = severity };
    public static ComboBoxElement Set(this ComboBoxElement e, Action<ComboBox> configure) => e with { Configure = configure };
    public static SliderElement StepFrequency(this SliderElement e, double step) => Store(e, nameof(StepFrequency), step);
    public static SliderElement ThumbToolTip(this SliderElement e, bool show) => Store(e, nameof(ThumbToolTip), show);
    public static TextBoxElement MaxLength(this TextBoxElement e, int length) => e with { MaxChars = length };
    public static ScrollViewerElement ViewChanged(this ScrollViewerElement e, Action<ScrollViewerViewChangedEventArgs> handler) =>
        Store(e, nameof(ViewChanged), handler);
}
