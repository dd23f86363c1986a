using VelleTia.Setup;

namespace VelleTia;

internal sealed record Commit(string Hash, string Date, string Subject);

// Until "Launcher: start, what's new, and the game's settings": the declarations their callers need.
internal sealed class RepoStatus
{
    public bool GameBuilt => throw new NotImplementedException();
    public bool BuildCurrent => throw new NotImplementedException();
    public bool UpdateAvailable => throw new NotImplementedException();
    public bool LauncherOutdated => throw new NotImplementedException();
    public bool PatchesChanged => throw new NotImplementedException();
    public IReadOnlyList<Commit> Recent => throw new NotImplementedException();
    public IReadOnlyList<Commit> Incoming => throw new NotImplementedException();
    public string? ReleaseTag => throw new NotImplementedException();
    public string Head => throw new NotImplementedException();
    public string? FetchError => throw new NotImplementedException();
    public string? FetchDetail => throw new NotImplementedException();
    public int? UpstreamAhead => throw new NotImplementedException();
    public UpdateTarget? Target => throw new NotImplementedException();
}

internal static class Repo
{
    public static Task<RepoStatus> GetStatusAsync(bool fetch) => throw new NotImplementedException();
}
