// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Input;

namespace Microsoft.UI.Reactor.Core
{
    /// <summary>A component: Render builds the element tree; the hooks keep their state by call order.</summary>
    public abstract class Component
    {
        readonly List<object> hooks = [];
        int next;

        public abstract Element Render();

        internal Element RenderWithHooks()
        {
            next = 0;
            return Render();
        }

        T Hook<T>(Func<T> create) where T : class
        {
            if (next == hooks.Count) hooks.Add(create());
            return (T)hooks[next++];
        }

        // No list of dependencies: only the first time. Otherwise when any of them changed.
        static bool Due(object?[]? before, object?[] now) => before is null || (now.Length > 0 && !before.SequenceEqual(now));

        sealed class State<T>(T value)
        {
            public T Value = value;
            public Action<T>? Set;
            public Action<Func<T, T>>? Update;
        }

        // Setters may be called from any thread: the change is applied on the UI thread, in order.
        public (T, Action<T>) UseState<T>(T initial, bool persist = false)
        {
            var state = Hook(() => new State<T>(initial));
            state.Set ??= value => Host.Post(() => Apply(state, value));
            return (state.Value, state.Set);
        }

        public (T, Action<Func<T, T>>) UseReducer<T>(T initial, bool persist = false)
        {
            var state = Hook(() => new State<T>(initial));
            state.Update ??= reduce => Host.Post(() => Apply(state, reduce(state.Value)));
            return (state.Value, state.Update);
        }

        static void Apply<T>(State<T> state, T value)
        {
            if (EqualityComparer<T>.Default.Equals(state.Value, value)) return;
            state.Value = value;
            Host.Invalidate();
        }

        public Ref<T> UseRef<T>(T initial) => Hook(() => new Ref<T>(initial));

        sealed class Memo<T>
        {
            public T Value = default!;
            public object?[]? Deps;
        }

        public T UseMemo<T>(Func<T> factory, params object?[] deps)
        {
            var memo = Hook(() => new Memo<T>());
            if (Due(memo.Deps, deps))
            {
                memo.Value = factory();
                memo.Deps = deps;
            }
            return memo.Value;
        }

        sealed class Effect
        {
            public object?[]? Deps;
            public Func<Action?>? Pending;
            public Action? Cleanup;
        }

        public void UseEffect(Action effect, params object?[] deps) => AddEffect(() => { effect(); return null; }, deps);

        public void UseEffect(Func<Action> effectReturningCleanup, params object?[] deps) => AddEffect(effectReturningCleanup, deps);

        void AddEffect(Func<Action?> effect, object?[] deps)
        {
            var hook = Hook(() => new Effect());
            if (!Due(hook.Deps, deps)) return;
            hook.Deps = deps;
            hook.Pending = effect;
        }

        /// <summary>After a render: the cleanups of the effects that run again, then those effects.</summary>
        internal void RunEffects()
        {
            var due = hooks.OfType<Effect>().Where(e => e.Pending is not null).ToList();
            foreach (var effect in due) CleanUp(effect);
            foreach (var effect in due)
            {
                var run = effect.Pending!;
                effect.Pending = null;
                Host.Safely(() => effect.Cleanup = run());
            }
        }

        internal void Unmount()
        {
            foreach (var effect in hooks.OfType<Effect>()) CleanUp(effect);
        }

        static void CleanUp(Effect effect)
        {
            var cleanup = effect.Cleanup;
            effect.Cleanup = null;
            if (cleanup is not null) Host.Safely(cleanup);
        }

        // Called from event handlers: the picker shows on the screen until the `pick` command answers it.
        public Task<PickedItem?> UseFilePickerAsync(FilePickerOptions options) =>
            Host.OpenPicker($"choose a file ({string.Join(", ", options.FileTypes)}) [{options.CommitButtonText}]");

        public Task<PickedItem?> UseFolderPickerAsync(FolderPickerOptions options) =>
            Host.OpenPicker($"choose a folder [{options.CommitButtonText}]");
    }

    public sealed class Ref<T>
    {
        internal Ref(T current) => Current = current;
        public T Current { get; set; }
    }

    internal interface IElementRef
    {
        object? Target { get; set; }
    }

    /// <summary>The control behind an element with <c>.Ref(..)</c>, while that element is on the screen.</summary>
    public sealed class ElementRef<T> : IElementRef where T : class
    {
        object? target;

        internal ElementRef() { }

        object? IElementRef.Target { get => target; set => target = value; }
        public T? Current => target as T;
    }
}

namespace Microsoft.UI.Reactor.Hooks
{
    public static class ComponentHooks
    {
        public static ElementRef<T> UseElementRef<T>(this Component component) where T : class =>
            component.UseMemo(() => new ElementRef<T>());
    }
}
