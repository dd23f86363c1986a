// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using System.Globalization;
using System.Text;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Microsoft.UI.Reactor;

/// <summary>The window as text: the screen, one element a line, and the commands that act on it.</summary>
internal static partial class Host
{
    sealed class View
    {
        public readonly List<string> Lines = [];
        public readonly List<Element> Order = [];
    }

    // Each expander's open state, by header: (the program's last isExpanded, open now).
    static readonly Dictionary<string, (bool Given, bool Open)> Expanders = [];
    static HashSet<IElementRef> attached = [];

    static View Draw()
    {
        var view = new View();
        Draw(tree, 0, view);
        return view;
    }

    static void Draw(Element? e, int depth, View view)
    {
        if (e is null or EmptyElement or InfoBarElement { IsOpen: false } or ContentDialogElement { IsOpen: false }) return;
        view.Order.Add(e);
        void Line(string text, int more = 0) => view.Lines.Add(new string(' ', depth + more) + text);
        var off = e.Enabled ? "" : " (disabled)";
        switch (e)
        {
            case PanelElement panel:
                foreach (var child in panel.Children) Draw(child, depth + 2, view);
                break;
            case ScrollViewerElement scroller:
                Draw(scroller.Content, depth + 2, view);
                break;
            case TextElement text:
                foreach (var line in TextLines(text.Text)) Line(line);
                break;
            case ButtonElement button:
                Line($"[{Label(button)}]{off}");
                break;
            case DropDownButtonElement dropDown:
                Line($"[{dropDown.Text} ▾]{off}");
                // Each menu item is listed and clickable at all times, whereas a WinUI
                // DropDownButton shows its flyout items only after the flyout has been opened.
                foreach (var item in dropDown.Menu.Items) Line(item is MenuFlyoutItem menuItem ? "- " + menuItem.Text : "-", 2);
                break;
            case CheckBoxElement box:
                Line($"[{(box.IsChecked ? 'x' : ' ')}] {box.Label}{off}");
                break;
            case TextBoxElement box:
                Line($"{Name(box)}: «{box.Text}»{off}");
                break;
            case ComboBoxElement combo:
                var choice = combo.SelectedIndex >= 0 && combo.SelectedIndex < combo.Items.Count ? combo.Items[combo.SelectedIndex] : "";
                Line($"{Name(combo)}: ‹{choice}› ({combo.Items.Count} choices){off}");
                break;
            case SliderElement slider:
                Line($"{Name(slider)}: {slider.Value.ToString("0.##", CultureInfo.InvariantCulture)}{off}");
                break;
            case InfoBarElement bar:
                // A message of several lines: the lines after the first go under it.
                var message = TextLines(bar.Message);
                var first = message.Count > 0 ? message[0] : "";
                message = message.Count > 0 ? message : [""];
                message[0] = $"({bar.Level}) " + (bar.Title.Length == 0 ? first : first.Length == 0 ? bar.Title : bar.Title + ": " + first);
                message[^1] += bar.ActionButtonContent is { } action ? $" [{action}]" : "";
                for (var i = 0; i < message.Count; i++) Line(message[i], i == 0 ? 0 : 2);
                break;
            case ExpanderElement expander:
                var open = IsOpen(expander);
                Line((open ? "▾ " : "▸ ") + expander.Header);
                if (open) Draw(expander.Content, depth + 2, view);
                break;
            case ProgressElement progress:
                Line(progress.Percent is { } percent ? $"progress {Percent(percent)}%" : "progress …");
                break;
            case ContentDialogElement dialog:
                // The dialog is drawn in place among its siblings, and commands can still reach
                // every other element, whereas a WinUI ContentDialog opens as a modal overlay that
                // blocks the window behind it.
                Line("dialog: " + dialog.Title);
                Draw(dialog.Content, depth + 2, view);
                Line(dialog.CloseButtonText.Length == 0 ? $"[{dialog.PrimaryButtonText}]" : $"[{dialog.PrimaryButtonText}] [{dialog.CloseButtonText}]");
                break;
        }
    }

    internal static string Capture() => Screen([]);

    static string Screen(IReadOnlyList<string> clipboard)
    {
        var screen = new StringBuilder($"# {window.Title}  (taskbar: {window.Progress!.Describe()})\n");
        foreach (var line in Draw().Lines) screen.Append(line).Append('\n');
        if (picker is { } open) screen.Append("picker: ").Append(open.Description).Append('\n');
        foreach (var text in clipboard)
        {
            var lines = text.TrimEnd('\r', '\n').Split('\n');
            screen.Append("clipboard: ").Append(lines[0].TrimEnd('\r')).Append('\n');
            foreach (var line in lines.Skip(1)) screen.Append("  ").Append(line.TrimEnd('\r')).Append('\n');
        }
        return screen.Append("#\n").ToString();
    }

    // After each render: the controls behind element refs, and the ComboBox configure callbacks.
    static void Realize()
    {
        var seen = new HashSet<IElementRef>();
        foreach (var e in Draw().Order)
        {
            if (e.RefBox is { } elementRef && seen.Add(elementRef))
                elementRef.Target = e is ScrollViewerElement ? elementRef.Target as ScrollViewer ?? new ScrollViewer() : null;
            if (e is ComboBoxElement { Configure: { } configure }) Safely(() => configure(new ComboBox()));
        }
        foreach (var gone in attached.Except(seen)) gone.Target = null;
        attached = seen;
    }

    static bool IsOpen(ExpanderElement expander)
    {
        // A new isExpanded from the program resets what the user did.
        if (!Expanders.TryGetValue(expander.Header, out var state) || state.Given != expander.IsExpanded)
            Expanders[expander.Header] = state = (expander.IsExpanded, expander.IsExpanded);
        return state.Open;
    }

    /// <summary>
    /// Blank and whitespace-only lines are dropped, so text that a WinUI TextBlock would show with
    /// empty lines between paragraphs shows here without them.
    /// </summary>
    static List<string> TextLines(string text) =>
        [.. text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Trim().Length > 0)];

    static IEnumerable<string> Texts(Element? e) => e switch
    {
        TextElement text => TextLines(text.Text),
        PanelElement panel => panel.Children.SelectMany(Texts),
        ScrollViewerElement scroller => Texts(scroller.Content),
        _ => [],
    };

    static string Label(ButtonElement button)
    {
        var text = button.Text ?? string.Join(" ", Texts(button.Content));
        return text.Length > 0 ? text : button.Automation ?? "button";
    }

    static string Name(Element e) => e.Automation ?? e switch
    {
        TextBoxElement { Placeholder: { } placeholder } => placeholder,
        TextBoxElement => "text box",
        ComboBoxElement => "combo box",
        SliderElement => "slider",
        _ => "",
    };

    static bool Named(Element e, string name) => e.Automation == name || e switch
    {
        ButtonElement button => Label(button) == name,
        CheckBoxElement box => box.Label == name,
        TextBoxElement box => box.Placeholder == name || Name(box) == name,
        ComboBoxElement or SliderElement => Name(e) == name,
        ExpanderElement expander => expander.Header == name,
        _ => false,
    };

    static void Command(string line)
    {
        line = line.TrimStart();
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        var arg = space < 0 ? "" : line[(space + 1)..];
        printPending = true;
        commandAt = Clock.Elapsed;
        var order = Draw().Order;
        switch (verb)
        {
            case "show":
                break;
            case "quit":
                Exit();
                break;
            case "wait":
                waitText = arg;
                waitUntil = Clock.Elapsed + WaitLimit;
                break;
            case "close":
                var closingArgs = new WindowClosingEventArgs();
                Safely(() => window.RaiseClosing(closingArgs));
                if (!closingArgs.Cancel) Exit();
                break;
            case "click":
                Click(order, arg);
                break;
            case "type":
                Type(order, arg);
                break;
            case "check":
                Act(order.OfType<CheckBoxElement>().FirstOrDefault(box => Named(box, arg)), "check box " + arg, box => box.OnChanged(!box.IsChecked));
                break;
            case "choose":
                if (!SplitLast(arg, out var comboName, out var indexText) || !int.TryParse(indexText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                    Error("usage: choose NAME INDEX");
                else
                    Act(order.OfType<ComboBoxElement>().FirstOrDefault(combo => Named(combo, comboName)), "combo box " + comboName,
                        combo => combo.OnSelectionChanged(index));
                break;
            case "slide":
                if (!SplitLast(arg, out var sliderName, out var valueText) || !double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    Error("usage: slide NAME VALUE");
                else
                    Slide(order, sliderName, value);
                break;
            // The key goes straight to the named element's PreviewKeyDown handler, with no focus
            // needed and no tunnelling through its ancestors, and Handled is never read, unlike
            // WinUI's routed key events.
            case "key":
                if (!SplitLast(arg, out var keyTarget, out var keyName)) Error("usage: key NAME KEY");
                else if (!Enum.GetNames<VirtualKey>().Contains(keyName)) Error($"key {keyName} not found");
                else
                    Act(order.FirstOrDefault(e => Named(e, keyTarget)), "element " + keyTarget,
                        e => e.KeyDown?.Invoke(e, new KeyRoutedEventArgs(Enum.Parse<VirtualKey>(keyName))));
                break;
            case "expand":
                Act(order.OfType<ExpanderElement>().FirstOrDefault(expander => Named(expander, arg)), "expander " + arg, expander =>
                {
                    var open = !IsOpen(expander);
                    Expanders[expander.Header] = (expander.IsExpanded, open);
                    expander.OnExpandedChanged?.Invoke(open);
                });
                break;
            case "pick":
                if (picker is not { } open) Error("picker not found");
                else
                {
                    picker = null;
                    open.Answer.TrySetResult(arg.Length == 0 ? null : new PickedItem(arg));
                }
                break;
            // The path goes to the first element in drawing order that has a Drop handler, and
            // Drop runs whatever AcceptedOperation DragOver set, whereas WinUI delivers a drop to
            // the element under the pointer and only when DragOver accepted an operation.
            case "drop":
                if (arg.Length == 0) Error("usage: drop PATH");
                else
                    Act(order.FirstOrDefault(e => e.Drop is not null), "drop target", e =>
                    {
                        e.DragOver?.Invoke(new DragOverArgs());
                        e.Drop!(new DropArgs(new DragData(arg)));
                    });
                break;
            case "dialog":
                ContentDialogResult? result = arg switch { "primary" => ContentDialogResult.Primary, "close" => ContentDialogResult.None, _ => null };
                if (result is not { } answer) Error("usage: dialog primary|close");
                else Act(order.OfType<ContentDialogElement>().FirstOrDefault(), "dialog", dialog => dialog.OnClosed?.Invoke(answer));
                break;
            default:
                Error("unknown command");
                break;
        }
    }

    static void Act<T>(T? target, string what, Action<T> run) where T : Element
    {
        if (target is null) Error(what + " not found");
        else if (!target.Enabled) Error(what + " is disabled");
        else Safely(() => run(target));
    }

    static bool SplitLast(string text, out string head, out string last)
    {
        var space = text.LastIndexOf(' ');
        (head, last) = space > 0 ? (text[..space], text[(space + 1)..]) : ("", "");
        return space > 0 && last.Length > 0;
    }

    // A button, a menu item of a drop-down, an open info bar's action button, or an open dialog's button.
    static void Click(List<Element> order, string name)
    {
        foreach (var e in order)
        {
            Action? run = e switch
            {
                ButtonElement button when Named(button, name) => () => button.OnClick?.Invoke(),
                DropDownButtonElement dropDown => dropDown.Menu.Items.OfType<MenuFlyoutItem>().FirstOrDefault(item => item.Text == name)?.OnClick,
                InfoBarElement bar when bar.ActionButtonContent == name => () => bar.OnActionButtonClick?.Invoke(),
                ContentDialogElement dialog when dialog.PrimaryButtonText == name => () => dialog.OnClosed?.Invoke(ContentDialogResult.Primary),
                ContentDialogElement dialog when dialog.CloseButtonText == name => () => dialog.OnClosed?.Invoke(ContentDialogResult.None),
                _ => null,
            };
            if (run is null) continue;
            Act(e, "button " + name, _ => run());
            return;
        }
        Error($"button {name} not found");
    }

    // NAME is the longest name of a text box that starts the argument; the text is the rest after one space.
    static void Type(List<Element> order, string arg)
    {
        TextBoxElement? found = null;
        var name = "";
        foreach (var box in order.OfType<TextBoxElement>())
            foreach (var candidate in new[] { box.Automation, box.Placeholder, Name(box) })
                if (!string.IsNullOrEmpty(candidate) && candidate.Length > name.Length
                    && (arg == candidate || arg.StartsWith(candidate + " ", StringComparison.Ordinal)))
                    (found, name) = (box, candidate);
        var text = found is not null && arg.Length > name.Length ? arg[(name.Length + 1)..] : "";
        Act(found, "text box " + (found is null ? arg : name),
            box => box.OnTextChanged(box.MaxChars is { } most && text.Length > most ? text[..most] : text));
    }

    // The value changes, and once that has been drawn, the pointer is released.
    static void Slide(List<Element> order, string name, double value) =>
        Act(order.OfType<SliderElement>().FirstOrDefault(slider => Named(slider, name)), "slider " + name, slider =>
        {
            slider.OnValueChanged(Math.Clamp(value, slider.Minimum, slider.Maximum));
            AfterRender.Enqueue(() =>
            {
                if (Draw().Order.OfType<SliderElement>().FirstOrDefault(again => Named(again, name)) is { } released)
                    released.PointerReleased?.Invoke(released, new PointerRoutedEventArgs());
            });
        });
}
