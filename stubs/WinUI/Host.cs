// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Reactor.Input;
using Windows.ApplicationModel.DataTransfer;

namespace Microsoft.UI.Reactor;

/// <summary>The one UI thread: runs the queued work, renders the root component and runs its effects, and prints
/// the screen once things have settled after each command (the commands and the screen are in TextWindow.cs).</summary>
internal static partial class Host
{
    internal static readonly DispatcherQueue Queue = new();

    static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(150);
    static readonly TimeSpan MostSettle = TimeSpan.FromSeconds(1);
    static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(5);
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    // One release per printed screen: the reader hands over the next command only after it.
    static readonly SemaphoreSlim Printed = new(0);
    // Work for after the next render, once nothing else is queued.
    static readonly Queue<Action> AfterRender = new();

    static volatile bool closing;
    static Component? root;
    static Element? tree;
    static ReactorWindow window = null!;
    static bool dirty, changed, printPending;
    static TimeSpan lastWork, commandAt, waitUntil;
    static string? waitText;
    static (string Description, TaskCompletionSource<PickedItem?> Answer)? picker;

    internal static bool Post(Action work) => Queue.Post(work);

    internal static void Invalidate() => dirty = true;

    internal static void Exit()
    {
        closing = true;
        lock (Queue.Gate) Monitor.PulseAll(Queue.Gate);
    }

    internal static void Run(Func<Component> create, WindowSpec spec)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new UiContext());
        window = new ReactorWindow(spec.Title);
        ReactorApp.PrimaryWindow = window;
        Safely(() => root = create());
        Render();
        Safely(ReactorApp.RaiseWindowOpened);
        printPending = true;
        commandAt = lastWork = Clock.Elapsed;
        new Thread(ReadCommands) { IsBackground = true, Name = "text window input" }.Start();
        Loop();
        root?.Unmount();
        Queue.Close();
        SynchronizationContext.SetSynchronizationContext(previous);
    }

    static void Loop()
    {
        while (!closing)
        {
            if (Queue.Take() is { } work)
                Did(work);
            else if (dirty)
                Did(Render);
            else if (AfterRender.TryDequeue(out var after))
                Did(after);
            else if (!PrintIfSettled())
            {
                lock (Queue.Gate)
                {
                    if (Queue.Count == 0 && !closing) Monitor.Wait(Queue.Gate, printPending || waitText is not null ? 50 : Timeout.Infinite);
                }
            }
        }
    }

    static void Did(Action work)
    {
        Safely(work);
        lastWork = Clock.Elapsed;
        changed = true;
    }

    static void Render()
    {
        dirty = false;
        if (root is null) return;
        try
        {
            tree = root.RenderWithHooks();
        }
        catch (Exception e)
        {
            Report(e);
            return;
        }
        Realize();
        root.RunEffects();
    }

    // A wait prints as soon as a screen shows its text; any other command once nothing new has happened for a
    // moment (or a second after it, when work keeps coming, such as a build's output).
    static bool PrintIfSettled()
    {
        var now = Clock.Elapsed;
        if (waitText is not null)
        {
            if (changed)
            {
                changed = false;
                if (Screen(Clipboard.Peek()).Contains(waitText, StringComparison.Ordinal)) return Print();
            }
            if (now < waitUntil) return false;
            Console.Out.Write($"wait: timed out waiting for {waitText}\n");
            return Print();
        }
        return printPending && (now - lastWork >= Settle || now - commandAt >= MostSettle) && Print();
    }

    static bool Print()
    {
        Console.Out.Write(Screen(Clipboard.Take()));
        Console.Out.Flush();
        printPending = false;
        waitText = null;
        Printed.Release();
        return true;
    }

    static void ReadCommands()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        Printed.Wait();
        while (input.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            Post(() => Command(line.TrimEnd('\r')));
            if (line.Trim() == "quit") return;
            Printed.Wait();
        }
        Post(Exit);
    }

    internal static Task<PickedItem?> OpenPicker(string description)
    {
        var answer = new TaskCompletionSource<PickedItem?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            // A picker opened while another is open cancels that one.
            picker?.Answer.TrySetResult(null);
            picker = (description, answer);
        });
        return answer.Task;
    }

    internal static void Safely(Action work)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            Report(e);
        }
    }

    // The screen gets one line; the whole exception goes to stderr.
    static void Report(Exception e)
    {
        Console.Error.WriteLine(e);
        Error($"{e.GetType().Name}: {e.Message.ReplaceLineEndings(" ")}");
    }

    static void Error(string text)
    {
        Console.Out.Write($"error: {text}\n");
        Console.Out.Flush();
    }

    internal static string Percent(double percent) =>
        Math.Round(percent, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

    /// <summary>Awaits in handlers resume on the UI thread.</summary>
    sealed class UiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => Queue.Post(() => callback(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
