// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
namespace Microsoft.UI.Reactor.Hosting;

/// <summary>The window to open. Only the title shows in the text window.</summary>
public sealed class WindowSpec
{
    public string Title { get; init; } = "";
    public double Width { get; init; }
    public double Height { get; init; }
    public double MinWidth { get; init; }
    public double MinHeight { get; init; }
    public BackdropChoice? Backdrop { get; init; }
    public WindowIcon? Icon { get; init; }
    public WindowStartPosition StartPosition { get; init; }
}

public enum BackdropKind { Acrylic }

public sealed class BackdropChoice
{
    BackdropChoice() { }
    public static BackdropChoice Of(BackdropKind kind) => new();
}

public sealed class WindowIcon
{
    WindowIcon() { }
    public static WindowIcon FromPath(string path) => new();
}

public enum WindowStartPosition { CenterScreen }
