// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.System
{
    public enum VirtualKey
    {
        End = 35, Home = 36, Left = 37, Up = 38, Right = 39, Down = 40,
        GamepadDPadLeft = 205, GamepadDPadRight = 206, GamepadLeftThumbstickRight = 213, GamepadLeftThumbstickLeft = 214,
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public sealed class DataPackage
    {
        internal string? Text { get; private set; }
        public void SetText(string value) => Text = value;
    }

    /// <summary>Keeps the text it is given; the text window reports each copy under the next screen.</summary>
    public static class Clipboard
    {
        static readonly object Gate = new();
        static readonly List<string> Unreported = [];

        public static void SetContent(DataPackage content)
        {
            lock (Gate)
            {
                if (content.Text is not null) Unreported.Add(content.Text);
            }
        }

        internal static IReadOnlyList<string> Peek()
        {
            lock (Gate) return [.. Unreported];
        }

        internal static IReadOnlyList<string> Take()
        {
            lock (Gate)
            {
                List<string> taken = [.. Unreported];
                Unreported.Clear();
                return taken;
            }
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    public static class NativeMethods
    {
        /// <summary>The Windows App SDK's runtime loader: there is nothing to load here.</summary>
        public static int WindowsAppRuntime_EnsureIsLoaded() => 0;
    }
}
