// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Windowing;

namespace Microsoft.UI.Reactor;

public static class ReactorApp
{
    public static event EventHandler? WindowOpened;
    public static DispatcherQueue UIDispatcher => Host.Queue;
    public static ReactorWindow? PrimaryWindow { get; internal set; }

    /// <summary>Opens the window and runs the UI on the calling thread until the window closes.</summary>
    public static void Run<TComponent>(WindowSpec window) where TComponent : Component, new() =>
        Host.Run(() => new TComponent(), window);

    /// <summary>Closes the window: Run returns.</summary>
    public static void Exit() => Host.Exit();

    internal static void RaiseWindowOpened() => WindowOpened?.Invoke(PrimaryWindow, EventArgs.Empty);
}

public sealed class ReactorWindow
{
    internal ReactorWindow(string title) => Title = title;
    internal string Title { get; }
    public AppWindow? AppWindow { get; } = new();
    public TaskbarProgress? Progress { get; } = new();
    public event EventHandler<WindowClosingEventArgs>? Closing;
    internal void RaiseClosing(WindowClosingEventArgs e) => Closing?.Invoke(this, e);

    /// <summary>A capture of the window: this host has no pixels, so it is the text screen as it is drawn now.</summary>
    public Task<string> CaptureAsync()
    {
        var screen = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Host.Post(() => screen.SetResult(Host.Capture()));
        return screen.Task;
    }
}

public sealed class WindowClosingEventArgs : EventArgs
{
    internal WindowClosingEventArgs() { }
    public bool Cancel { get; set; }
}

public enum TaskbarProgressState { Normal, Indeterminate, Error }

/// <summary>The progress on the taskbar button, shown on the first line of each screen.</summary>
public sealed class TaskbarProgress
{
    TaskbarProgressState? state;
    double value;

    internal TaskbarProgress() { }

    public TaskbarProgressState State { set => state = value; }
    public double Value { set => this.value = value; }
    public void Clear() => state = null;

    internal string Describe() => state switch
    {
        null => "none",
        TaskbarProgressState.Indeterminate => "indeterminate",
        { } s => $"{s.ToString().ToLowerInvariant()} {Host.Percent(value * 100)}%",
    };
}
