// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using Windows.Foundation;

namespace Microsoft.UI.Dispatching;

public delegate void DispatcherQueueHandler();

/// <summary>The work queue of the one UI thread; the host's loop takes from it.</summary>
public sealed class DispatcherQueue
{
    internal readonly object Gate = new();
    readonly Queue<Action> work = new();
    bool closed;

    internal DispatcherQueue() { }

    public bool TryEnqueue(DispatcherQueueHandler callback) => Post(() => callback());

    public DispatcherQueueTimer CreateTimer() => new(this);

    internal bool Post(Action item)
    {
        lock (Gate)
        {
            if (closed) return false;
            work.Enqueue(item);
            Monitor.PulseAll(Gate);
            return true;
        }
    }

    internal Action? Take()
    {
        lock (Gate) return work.TryDequeue(out var item) ? item : null;
    }

    internal int Count
    {
        get { lock (Gate) return work.Count; }
    }

    internal void Close()
    {
        lock (Gate)
        {
            closed = true;
            work.Clear();
        }
    }
}

/// <summary>Ticks on the UI thread.</summary>
public sealed class DispatcherQueueTimer
{
    readonly DispatcherQueue queue;
    Timer? timer;
    int generation;

    internal DispatcherQueueTimer(DispatcherQueue queue) => this.queue = queue;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public event TypedEventHandler<DispatcherQueueTimer, object>? Tick;

    public void Start()
    {
        Stop();
        var mine = generation;
        timer = new Timer(_ => queue.Post(() => Fire(mine)), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        generation++;
        timer?.Dispose();
        timer = null;
    }

    void Fire(int mine)
    {
        // A tick queued before a Stop or a new Start is dropped.
        if (mine != generation) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, null!);
    }
}
