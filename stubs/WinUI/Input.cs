// Stand-in for the Windows App SDK, WinUI and the Reactor UI library: on this machine the window is text.
using Windows.Storage.Pickers;

namespace Microsoft.UI.Reactor.Input;

[Flags]
public enum DragOperations { Copy = 1, Move = 2, Link = 4 }

/// <summary>A file or folder, picked with a picker or dropped.</summary>
public sealed class PickedItem
{
    internal PickedItem(string path) => Path = path;
    public string Path { get; }
}

public sealed class DragData
{
    readonly string path;
    internal DragData(string path) => this.path = path;
    public Task<IReadOnlyList<PickedItem>> GetFilesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<PickedItem>>([new PickedItem(path)]);
}

public sealed class DragUIOverride
{
    internal DragUIOverride() { }
    public string Caption { get; set; } = "";
}

public sealed class DragOverArgs
{
    internal DragOverArgs() { }
    public DragOperations AcceptedOperation { get; set; }
    public DragUIOverride UIOverride { get; } = new();
}

public sealed class DropArgs
{
    internal DropArgs(DragData data) => Data = data;
    public DragData Data { get; }
}

public sealed record FilePickerOptions(string[] FileTypes, PickerLocationId SuggestedStartLocation, string CommitButtonText);

public sealed record FolderPickerOptions(PickerLocationId SuggestedStartLocation, string CommitButtonText);
