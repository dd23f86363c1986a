// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Windows.System;

namespace Microsoft.UI.Windowing
{
    public sealed class AppWindow
    {
        internal AppWindow() { }
        public AppWindowTitleBar TitleBar { get; } = new();
    }

    public sealed class AppWindowTitleBar
    {
        internal AppWindowTitleBar() { }
        public TitleBarTheme PreferredTheme { get; set; }
    }

    public enum TitleBarTheme { UseDefaultAppMode }
}

namespace Microsoft.UI.Xaml
{
    public sealed class DataTemplate
    {
        internal DataTemplate() { }
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Center }
    public enum TextWrapping { Wrap }
    public enum TextTrimming { CharacterEllipsis }
}

namespace Microsoft.UI.Xaml.Markup
{
    public static class XamlReader
    {
        /// <summary>
        /// Any string throws NotSupportedException here, where WinUI's XamlReader.Load parses the
        /// XAML into an object tree.
        /// </summary>
        public static object Load(string xaml) =>
            throw new NotSupportedException("There is no XAML in the text window.");
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public sealed class KeyRoutedEventArgs
    {
        internal KeyRoutedEventArgs(VirtualKey key) => Key = key;
        public VirtualKey Key { get; }
        public bool Handled { get; set; }
    }

    public sealed class PointerRoutedEventArgs
    {
        internal PointerRoutedEventArgs() { }
    }
}

namespace Microsoft.UI.Xaml.Controls.Primitives
{
    public enum FlyoutPlacementMode { Auto }
}

namespace Microsoft.UI.Xaml.Controls
{
    public enum InfoBarSeverity { Informational, Success, Warning, Error }
    public enum ContentDialogButton { Close }
    public enum ContentDialogResult { None, Primary }
    public enum ScrollBarVisibility { Disabled }
    public enum Symbol { OpenLocal, Play }

    /// <summary>A text window doesn't scroll: everything is on the screen, so there is nothing to scroll to.</summary>
    public sealed class ScrollViewer
    {
        internal ScrollViewer() { }
        /// <summary>
        /// ScrollableHeight and VerticalOffset stay 0 and ChangeView returns true without moving
        /// anything, whereas WinUI's ScrollViewer reports its real extent and offset.
        /// </summary>
        public double ScrollableHeight => 0;
        public double VerticalOffset => 0;
        public DispatcherQueue DispatcherQueue => ReactorApp.UIDispatcher;
        public void UpdateLayout() { }
        public bool ChangeView(double? horizontalOffset, double? verticalOffset, float? zoomFactor, bool disableAnimation) => true;
    }

    public sealed class ScrollViewerViewChangedEventArgs
    {
        internal ScrollViewerViewChangedEventArgs() { }
        public bool IsIntermediate { get; }
    }

    public sealed class ComboBox
    {
        internal ComboBox() { }
        public DataTemplate? ItemTemplate { get; set; }
    }

    public abstract class MenuFlyoutItemBase
    {
        private protected MenuFlyoutItemBase() { }
    }

    public sealed class MenuFlyoutItem : MenuFlyoutItemBase
    {
        internal MenuFlyoutItem(string text, Action onClick) => (Text, OnClick) = (text, onClick);
        internal string Text { get; }
        internal Action OnClick { get; }
    }

    public sealed class MenuFlyoutSeparator : MenuFlyoutItemBase
    {
        internal MenuFlyoutSeparator() { }
    }
}
